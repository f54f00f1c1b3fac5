// Stand-in for Windows.Foundation (IAsyncAction, IAsyncOperation, their progress forms, TypedEventHandler,
// Size, Rect) and for System.WindowsRuntimeSystemExtensions (AsTask, GetAwaiter): WinRT is not on this
// machine. An operation here is a plain Task; awaiting it, AsTask and progress handlers work as the
// callers use them.
using System.Runtime.CompilerServices;

namespace Windows.Foundation
{
    public interface IAsyncAction { }
    public interface IAsyncOperation<TResult> { }
    public interface IAsyncActionWithProgress<TProgress> { AsyncActionProgressHandler<TProgress>? Progress { get; set; } }
    public interface IAsyncOperationWithProgress<TResult, TProgress>
    {
        AsyncOperationProgressHandler<TResult, TProgress>? Progress { get; set; }
    }

    public delegate void AsyncActionProgressHandler<TProgress>(IAsyncActionWithProgress<TProgress> asyncInfo, TProgress progressInfo);
    public delegate void AsyncOperationProgressHandler<TResult, TProgress>(IAsyncOperationWithProgress<TResult, TProgress> asyncInfo, TProgress progressInfo);
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public struct Size
    {
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct Rect
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    interface IHasTask { Task Task { get; } }

    /// <summary>Bir Task'ı WinRT işlemi gibi sunar.</summary>
    class AsyncOp<T> : IHasTask, IAsyncAction, IAsyncOperation<T>
    {
        internal readonly Task<T> Work;
        // İptal edilen beklemede işin kendisini durduran (WinRT'de IAsyncInfo.Cancel); yoksa iş sürer.
        internal Action? OnCancel;
        internal AsyncOp(Task<T> work) => Work = work;
        public Task Task => Work;
    }

    sealed class ProgressOp<T, P> : AsyncOp<T>, IAsyncActionWithProgress<P>, IAsyncOperationWithProgress<T, P>
    {
        internal ProgressOp(Task<T> work) : base(work) { }
        AsyncActionProgressHandler<P>? action;
        AsyncOperationProgressHandler<T, P>? operation;
        AsyncActionProgressHandler<P>? IAsyncActionWithProgress<P>.Progress { get => action; set => action = value; }
        AsyncOperationProgressHandler<T, P>? IAsyncOperationWithProgress<T, P>.Progress { get => operation; set => operation = value; }
        internal void Report(P p) { action?.Invoke(this, p); operation?.Invoke(this, p); }
    }

    static class Async
    {
        internal static AsyncOp<T> Run<T>(Func<T> f) => new(Task.Run(f));
        internal static AsyncOp<bool> Run(Action f) => new(Task.Run(() => { f(); return true; }));
        internal static AsyncOp<T> Done<T>(T value) => new(Task.FromResult(value));
        internal static AsyncOp<T> Fail<T>(Exception e)
        {
            var t = new TaskCompletionSource<T>();
            t.SetException(e);
            return new(t.Task);
        }
    }
}

namespace System
{
    using global::Windows.Foundation;

    /// <summary>WinRT işlemlerini await edilebilir ve Task'a çevrilebilir yapar.</summary>
    public static class WindowsRuntimeSystemExtensions
    {
        static Task Of(object op) => ((IHasTask)op).Task;

        public static Task AsTask(this IAsyncAction op) => Of(op);
        public static Task<T> AsTask<T>(this IAsyncOperation<T> op) => (Task<T>)Of(op);
        public static Task<T> AsTask<T, P>(this IAsyncOperationWithProgress<T, P> op) => (Task<T>)Of(op);
        public static Task AsTask<P>(this IAsyncActionWithProgress<P> op, CancellationToken ct) => Cancellable(Of(op), ct, () => (op as AsyncOp<bool>)?.OnCancel?.Invoke());

        public static TaskAwaiter GetAwaiter(this IAsyncAction op) => Of(op).GetAwaiter();
        public static TaskAwaiter<T> GetAwaiter<T>(this IAsyncOperation<T> op) => op.AsTask().GetAwaiter();
        public static TaskAwaiter<T> GetAwaiter<T, P>(this IAsyncOperationWithProgress<T, P> op) => op.AsTask().GetAwaiter();
        public static TaskAwaiter GetAwaiter<P>(this IAsyncActionWithProgress<P> op) => Of(op).GetAwaiter();

        // İptal, beklemeyi OperationCanceledException ile bitirir; işlemin durdurucusu varsa işlem de durur.
        static async Task Cancellable(Task t, CancellationToken ct, Action cancel)
        {
            if (ct.CanBeCanceled)
            {
                var cancelled = new TaskCompletionSource<bool>();
                using (ct.Register(() => cancelled.TrySetResult(true)))
                    if (await Task.WhenAny(t, cancelled.Task) != t) { cancel(); throw new OperationCanceledException(ct); }
            }
            await t;
        }
    }
}
