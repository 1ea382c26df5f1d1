/*
 * Runs queued file copies and deletions one at a time, raising PropertyChanged with an empty name
 * so bound UI rereads every property. Kickoff runs the head item, keeps any exception in Messages
 * and dequeues only afterwards, so Remain includes the running item, and Total counts the items
 * queued since the queue was last empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using Windows.Storage;

namespace Utilities
{
    // A queue of file operations, worked in order by Kickoff(); a failed one leaves its exception in Messages.
    public class BackgroundFileProcessor : INotifyPropertyChanged
    {
        private readonly Queue<Func<Task>> queue = new Queue<Func<Task>>();
        private bool running = false;

        public BackgroundFileProcessor()
        {
            // Adding an exception raises PropertyChanged too, so InfoAvailable refreshes even when
            // nothing in the queue changed.
            Messages.CollectionChanged += (s, e) => Notify();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<Exception> Messages { get; } = new ObservableCollection<Exception>();
        public int Total { get; private set; }
        public int Remain => queue.Count;
        public bool InfoAvailable => Remain > 0 || Messages.Count > 0;

        // Queues the folder's files for dest, and its subfolders' for the same subfolders of dest.
        public async Task QueueCopy(StorageFolder folder, StorageFolder dest, bool replace)
        {
            foreach (var file in await folder.GetFilesAsync())
            {
                // kickoff is false, so these copies wait until some caller runs Kickoff.
                QueueCopy(file, dest, replace, false);
            }
            foreach (var sub in await folder.GetFoldersAsync())
            {
                await QueueCopy(sub, await FileHandler.GetFolderAsync(dest, sub.Name), replace);
            }
        }

        public void QueueCopy(StorageFile file, StorageFolder dest, bool replace, bool kickoff)
        {
            Queue(async () => await file.CopyAsync(dest, file.Name, replace ? NameCollisionOption.ReplaceExisting : NameCollisionOption.FailIfExists), kickoff);
        }

        // Queues the item's deletion; contentsOnly false (the only use) deletes the item itself, a folder with its contents.
        public Task Delete(IStorageItem item, bool permanent, bool contentsOnly, bool kickoff)
        {
            Queue(async () => await item.DeleteAsync(permanent ? StorageDeleteOption.PermanentDelete : StorageDeleteOption.Default), kickoff);
            return Task.CompletedTask;
        }

        public async void Kickoff()
        {
            // A call while the loop runs returns at once; anything it queued is reached by the
            // running loop's while check.
            if (running) return;
            running = true;
            while (queue.Count > 0)
            {
                try
                {
                    await queue.Peek()();
                }
                catch (Exception exc)
                {
                    Messages.Add(exc);
                }
                // Dequeuing after the await keeps the count above zero while an item runs, so
                // Queue adds to Total instead of resetting it.
                queue.Dequeue();
                Notify();
            }
            running = false;
        }

        private void Queue(Func<Task> operation, bool kickoff)
        {
            // Total restarts at each empty queue: after a batch of three finishes, the next item
            // makes Total 1, not 4.
            if (queue.Count == 0) Total = 0;
            queue.Enqueue(operation);
            Total++;
            Notify();
            if (kickoff) Kickoff();
        }

        private void Notify()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }
    }
}
