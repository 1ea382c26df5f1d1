// Stand-in for Windows.Foundation's async operations, System.Runtime.InteropServices.WindowsRuntime.AsyncInfo and
// the System.WindowsRuntimeSystemExtensions that await them: each operation wraps a Task.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started = 0, Completed = 1, Canceled = 2, Error = 3 }
    /// <summary>
    /// Only Status and Cancel here; Windows' IAsyncInfo also has Id, ErrorCode and Close.
    /// </summary>
    public interface IAsyncInfo { AsyncStatus Status { get; } void Cancel(); }
    public interface IAsyncAction : IAsyncInfo { }
    /// <summary>
    /// No Completed handler or GetResults here, unlike Windows; results come only through AsTask or
    /// await.
    /// </summary>
    public interface IAsyncOperation<TResult> : IAsyncInfo { }
    public interface IAsyncOperationWithProgress<TResult, TProgress> : IAsyncInfo { }
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
    /// <summary>
    /// The constructor discards width and height; Windows.Foundation.Size keeps them as Width and
    /// Height.
    /// </summary>
    public struct Size { public Size(double width, double height) { } }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class AsyncInfo
    {
        public static IAsyncAction Run(Func<CancellationToken, Task> taskProvider) =>
            new Operation<object, object>(async (token, progress) => { await taskProvider(token); return null; });
        public static IAsyncOperation<TResult> Run<TResult>(Func<CancellationToken, Task<TResult>> taskProvider) =>
            new Operation<TResult, object>((token, progress) => taskProvider(token));
        public static IAsyncOperationWithProgress<TResult, TProgress> Run<TResult, TProgress>(Func<CancellationToken, IProgress<TProgress>, Task<TResult>> taskProvider) =>
            new Operation<TResult, TProgress>(taskProvider);
    }

    internal class Operation<TResult>
    {
        protected readonly CancellationTokenSource cancel = new();
        internal Task<TResult> Task;
        public AsyncStatus Status => Task.IsCanceled ? AsyncStatus.Canceled : Task.IsFaulted ? AsyncStatus.Error : Task.IsCompleted ? AsyncStatus.Completed : AsyncStatus.Started;
        public void Cancel() => cancel.Cancel();
    }

    internal class Operation<TResult, TProgress> : Operation<TResult>, IAsyncAction, IAsyncOperation<TResult>, IAsyncOperationWithProgress<TResult, TProgress>, IProgress<TProgress>
    {
        IProgress<TProgress> progress;
        (bool, TProgress) last;
        public Operation(Func<CancellationToken, IProgress<TProgress>, Task<TResult>> taskProvider) => Task = taskProvider(cancel.Token, this);

        void IProgress<TProgress>.Report(TProgress value)
        {
            last = (true, value);
            progress?.Report(value);
        }

        // A handler set after the work reported gets the last report, as it would from a device's slower work.
        internal IProgress<TProgress> Progress
        {
            set
            {
                progress = value;
                if (last.Item1) value?.Report(last.Item2);
            }
        }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) => ((Operation<TResult>)source).Task;
        public static Task<TResult> AsTask<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source, IProgress<TProgress> progress) =>
            source.AsTask(CancellationToken.None, progress);
        public static Task<TResult> AsTask<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source, CancellationToken cancellationToken, IProgress<TProgress> progress)
        {
            var operation = (Operation<TResult, TProgress>)source;
            operation.Progress = progress;
            cancellationToken.Register(operation.Cancel);
            return operation.Task;
        }
        public static TaskAwaiter GetAwaiter(this IAsyncAction source) => ((Task)((Operation<object>)source).Task).GetAwaiter();
        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source) => source.AsTask().GetAwaiter();
    }
}
