// Stand-in for the WinRT pieces the media code calls: async operations (Windows.Foundation), ApiInformation
// (Windows.Foundation.Metadata), DispatcherQueue (Windows.System) and the streams of Windows.Storage.Streams.
// WinRT does not exist on this system: nothing here can be created, so every entry point reports "not available".
using System.Runtime.CompilerServices;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    /// <summary>An awaitable WinRT operation.</summary>
    public sealed class AsyncOperation<TResult>
    {
        private readonly Task<TResult> task;
        internal AsyncOperation(Task<TResult> task) => this.task = task;
        public Task<TResult> AsTask() => task;
        public TaskAwaiter<TResult> GetAwaiter() => task.GetAwaiter();
    }

    internal static class WinRT
    {
        public static PlatformNotSupportedException NotAvailable(string what) => new($"{what} is not available: this system has no Windows Runtime");
    }
}

namespace Windows.Foundation.Metadata
{
    public static class ApiInformation
    {
        public static bool IsMethodPresent(string typeName, string methodName) => false;
    }
}

namespace Windows.System
{
    public sealed class DispatcherQueue
    {
        private DispatcherQueue()
        {
        }

        /// <summary>No thread has a WinRT dispatcher here.</summary>
        public static DispatcherQueue? GetForCurrentThread() => null;

        public bool TryEnqueue(Action callback) => false;
    }
}

namespace Windows.Storage.Streams
{
    using Windows.Foundation;

    public interface IRandomAccessStream : IDisposable
    {
        IOutputStream GetOutputStreamAt(ulong position);
        void Seek(ulong position);
    }

    public interface IRandomAccessStreamWithContentType : IRandomAccessStream
    {
    }

    public interface IOutputStream : IDisposable
    {
    }

    public interface IRandomAccessStreamReference
    {
        AsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync();
    }

    public sealed class InMemoryRandomAccessStream : IRandomAccessStream
    {
        public InMemoryRandomAccessStream() => throw WinRT.NotAvailable(nameof(InMemoryRandomAccessStream));
        public IOutputStream GetOutputStreamAt(ulong position) => throw WinRT.NotAvailable(nameof(InMemoryRandomAccessStream));
        public void Seek(ulong position) => throw WinRT.NotAvailable(nameof(InMemoryRandomAccessStream));
        public void Dispose()
        {
        }
    }

    public sealed class DataWriter
    {
        public DataWriter(IOutputStream outputStream) => throw WinRT.NotAvailable(nameof(DataWriter));
        public void WriteBytes(byte[] value) => throw WinRT.NotAvailable(nameof(DataWriter));
        public AsyncOperation<uint> StoreAsync() => throw WinRT.NotAvailable(nameof(DataWriter));
    }

    public sealed class RandomAccessStreamReference : IRandomAccessStreamReference
    {
        private RandomAccessStreamReference()
        {
        }

        public static RandomAccessStreamReference CreateFromStream(IRandomAccessStream stream) => throw WinRT.NotAvailable(nameof(RandomAccessStreamReference));
        public AsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync() => throw WinRT.NotAvailable(nameof(RandomAccessStreamReference));
    }

    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStreamForRead(this IRandomAccessStreamWithContentType stream) => throw WinRT.NotAvailable("A WinRT stream");
    }
}
