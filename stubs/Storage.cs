// Stand-in for Windows.Storage and Windows.Storage.Streams: storage items over the real files and folders of the device
// folder (see Host.Device), and an in-memory stream with its reader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Storage
{
    public enum CreationCollisionOption { FailIfExists = 2, OpenIfExists = 3 }
    public enum NameCollisionOption { ReplaceExisting = 1, FailIfExists = 2 }
    public enum StorageDeleteOption { Default = 0, PermanentDelete = 1 }

    public interface IStorageItem
    {
        string Name { get; }
        string Path { get; }
        IAsyncAction DeleteAsync(StorageDeleteOption option);
    }

    public sealed class StorageFile : IStorageItem
    {
        internal StorageFile(string path) => Path = path;
        public string Name => global::System.IO.Path.GetFileName(Path);
        public string Path { get; }
        public DateTimeOffset DateCreated => File.GetCreationTime(Path);
        /// <summary>
        /// The option is ignored: the file is always deleted outright, where Windows' Default moves
        /// it to the Recycle Bin.
        /// </summary>
        public IAsyncAction DeleteAsync(StorageDeleteOption option) => AsyncInfo.Run(token => Task.Run(() => File.Delete(Path)));

        public IAsyncOperation<StorageFile> CopyAsync(StorageFolder destinationFolder, string desiredNewName, NameCollisionOption option) => StorageFolder.Run(() =>
        {
            var copy = global::System.IO.Path.Combine(destinationFolder.Path, desiredNewName);
            File.Copy(Path, copy, option == NameCollisionOption.ReplaceExisting);
            return new StorageFile(copy);
        });
    }

    public sealed class StorageFolder : IStorageItem
    {
        internal StorageFolder(string path) => Path = path;
        public string Name => global::System.IO.Path.GetFileName(Path);
        public string Path { get; }
        /// <summary>
        /// The option is ignored here too: the folder and its contents are deleted outright, never
        /// moved to the Recycle Bin.
        /// </summary>
        public IAsyncAction DeleteAsync(StorageDeleteOption option) => AsyncInfo.Run(token => Task.Run(() => Directory.Delete(Path, true)));

        internal static IAsyncOperation<T> Run<T>(Func<T> work) => AsyncInfo.Run(token => Task.Run(work, token));
        string Child(string name) => global::System.IO.Path.Combine(Path, name);

        public IAsyncOperation<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options) => Run(() =>
        {
            File.Open(Child(desiredName), options == CreationCollisionOption.FailIfExists ? FileMode.CreateNew : FileMode.OpenOrCreate).Dispose();
            return new StorageFile(Child(desiredName));
        });

        /// <summary>
        /// options is ignored, so FailIfExists opens an existing folder here instead of failing as
        /// in Windows.
        /// </summary>
        public IAsyncOperation<StorageFolder> CreateFolderAsync(string desiredName, CreationCollisionOption options) =>
            Run(() => new StorageFolder(Directory.CreateDirectory(Child(desiredName)).FullName));

        public IAsyncOperation<StorageFolder> GetFolderAsync(string name) =>
            Run(() => Directory.Exists(Child(name)) ? new StorageFolder(Child(name)) : throw new FileNotFoundException($"{Child(name)} not found."));

        public IAsyncOperation<StorageFile> GetFileAsync(string name) =>
            Run(() => File.Exists(Child(name)) ? new StorageFile(Child(name)) : throw new FileNotFoundException($"{Child(name)} not found."));

        public IAsyncOperation<IReadOnlyList<StorageFile>> GetFilesAsync() => Run(() => Files());
        public IAsyncOperation<IReadOnlyList<StorageFolder>> GetFoldersAsync() => Run(() => Folders());
        public IAsyncOperation<IReadOnlyList<IStorageItem>> GetItemsAsync() =>
            Run(() => (IReadOnlyList<IStorageItem>)Folders().Concat<IStorageItem>(Files()).ToList());

        IReadOnlyList<StorageFile> Files() => Directory.GetFiles(Path).Order().Select(file => new StorageFile(file)).ToList();
        IReadOnlyList<StorageFolder> Folders() => Directory.GetDirectories(Path).Order().Select(folder => new StorageFolder(folder)).ToList();
    }

    public static class KnownFolders
    {
        public static StorageFolder DocumentsLibrary => new(Host.Device("Documents"));
        public static StorageFolder RemovableDevices => new(Host.Device("Removable"));
    }

    public sealed class ApplicationData
    {
        public static ApplicationData Current { get; } = new();
        public StorageFolder LocalFolder => new(Host.Device("LocalState"));
        public StorageFolder TemporaryFolder => new(Host.Device("TempState"));
    }

    public static class FileIO
    {
        public static IAsyncOperation<string> ReadTextAsync(StorageFile file) => AsyncInfo.Run(token => File.ReadAllTextAsync(file.Path, token));
        public static IAsyncAction WriteTextAsync(StorageFile file, string contents) => AsyncInfo.Run(token => File.WriteAllTextAsync(file.Path, contents, token));
    }
}

namespace Windows.Storage.Streams
{
    public enum InputStreamOptions { None = 0, Partial = 1 }
    public interface IInputStream : IDisposable { }
    public interface IOutputStream : IDisposable { }

    public sealed class InMemoryRandomAccessStream : IOutputStream
    {
        readonly MemoryStream data = new();
        public ulong Size { get { lock (data) return (ulong)data.Length; } }
        public IInputStream GetInputStreamAt(ulong position) => new InputStream(this, position);
        /// <summary>
        /// Disposing does nothing here and the data stays usable; Windows' stream is closed by it.
        /// </summary>
        public void Dispose() { }

        internal void Write(byte[] buffer, int count) { lock (data) data.Write(buffer, 0, count); }

        internal sealed class InputStream(InMemoryRandomAccessStream stream, ulong position) : IInputStream
        {
            internal byte[] Read(uint count)
            {
                lock (stream.data)
                {
                    var bytes = stream.data.GetBuffer().AsSpan((int)position, (int)Math.Min(count, (ulong)stream.data.Length - position)).ToArray();
                    position += (ulong)bytes.Length;
                    return bytes;
                }
            }
            public void Dispose() { }
        }
    }

    public sealed class DataReader : IDisposable
    {
        readonly IInputStream input;
        readonly List<byte> loaded = new();
        public DataReader(IInputStream inputStream) => input = inputStream;
        public InputStreamOptions InputStreamOptions { get; set; }
        public void Dispose() { }

        public IAsyncOperation<uint> LoadAsync(uint count) => StorageFolder.Run(() =>
        {
            var bytes = ((InMemoryRandomAccessStream.InputStream)input).Read(count);
            loaded.AddRange(bytes);
            return (uint)bytes.Length;
        });

        public string ReadString(uint codeUnitCount)
        {
            var text = Encoding.UTF8.GetString(loaded.GetRange(0, (int)codeUnitCount).ToArray());
            loaded.RemoveRange(0, (int)codeUnitCount);
            return text;
        }
    }
}
