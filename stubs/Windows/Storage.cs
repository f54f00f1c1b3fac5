// Stand-in for Windows.Storage (StorageFile, StorageFolder), Windows.Storage.Streams (InMemoryRandomAccessStream,
// DataWriter) and System.IO.WindowsRuntimeStreamExtensions: WinRT is not on this machine. Files and streams
// are the plain file system and .NET streams underneath, so reads, writes, creates and deletes really happen.
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Storage
{
    public enum CreationCollisionOption { ReplaceExisting = 1 }

    public sealed class StorageFile
    {
        StorageFile(string path) => Path = path;
        public string Path { get; }
        public string Name => global::System.IO.Path.GetFileName(Path);

        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path) => Async.Run(() =>
        {
            var full = global::System.IO.Path.GetFullPath(path);
            return File.Exists(full) ? new StorageFile(full) : throw new FileNotFoundException("Dosya yok: " + full, full);
        });

        internal static StorageFile At(string path) => new(path);

        public IAsyncAction DeleteAsync() => Async.Run(() => File.Delete(Path));
    }

    public sealed class StorageFolder
    {
        StorageFolder(string path) => Path = path;
        public string Path { get; }

        public static IAsyncOperation<StorageFolder> GetFolderFromPathAsync(string path) => Async.Run(() =>
        {
            var full = global::System.IO.Path.GetFullPath(path);
            return Directory.Exists(full) ? new StorageFolder(full) : throw new DirectoryNotFoundException("Klasör yok: " + full);
        });

        public IAsyncOperation<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options) => Async.Run(() =>
        {
            // ReplaceExisting: var olan dosya boşaltılır.
            var path = global::System.IO.Path.Combine(Path, desiredName);
            File.Create(path).Dispose();
            return StorageFile.At(path);
        });
    }
}

namespace Windows.Storage.Streams
{
    public interface IInputStream : IDisposable { }
    public interface IOutputStream : IDisposable { }
    public interface IRandomAccessStream : IInputStream, IOutputStream
    {
        void Seek(ulong position);
        IOutputStream GetOutputStreamAt(ulong position);
    }

    interface IHasStream { Stream Inner { get; } }

    /// <summary>Bir .NET akışını WinRT akışı gibi sunar; konum akışla ortaktır.</summary>
    class StreamView(Stream inner, bool owns) : IRandomAccessStream, IHasStream
    {
        public Stream Inner => inner;
        public void Seek(ulong position) => inner.Position = (long)position;
        public IOutputStream GetOutputStreamAt(ulong position) { inner.Position = (long)position; return new StreamView(inner, owns); }
        public void Dispose() { if (owns) inner.Dispose(); }
    }

    public sealed class InMemoryRandomAccessStream : IRandomAccessStream, IHasStream
    {
        readonly StreamView view = new(new MemoryStream(), true);
        Stream IHasStream.Inner => view.Inner;
        public void Seek(ulong position) => view.Seek(position);
        public IOutputStream GetOutputStreamAt(ulong position) => view.GetOutputStreamAt(position);
        public void Dispose() => view.Dispose();
    }

    /// <summary>Yazılanları biriktirir; StoreAsync onları akışa yazar.</summary>
    public sealed class DataWriter : IDisposable
    {
        IOutputStream? stream;
        readonly MemoryStream pending = new();

        public DataWriter(IOutputStream outputStream) => stream = outputStream;

        public void WriteBytes(byte[] value) => pending.Write(value, 0, value.Length);

        public IAsyncOperation<uint> StoreAsync()
        {
            var s = ((IHasStream)(stream ?? throw new ObjectDisposedException(nameof(DataWriter)))).Inner;
            var n = (uint)pending.Length;
            pending.WriteTo(s);
            pending.SetLength(0);
            return Async.Done(n);
        }

        public IOutputStream DetachStream() { var s = stream!; stream = null; return s; }

        public void Dispose() { stream?.Dispose(); stream = null; }
    }
}

namespace System.IO
{
    using global::Windows.Storage.Streams;

    public static class WindowsRuntimeStreamExtensions
    {
        public static IRandomAccessStream AsRandomAccessStream(this Stream stream) => new StreamView(stream, true);
        public static Stream AsStreamForRead(this IInputStream windowsRuntimeStream) => ((IHasStream)windowsRuntimeStream).Inner;
    }
}
