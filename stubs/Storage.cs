// Stand-in for the Windows Runtime's Windows.Storage and Windows.Storage.Streams off Windows.
namespace Windows.Storage
{
    public class StorageFile
    {
        public string Path { get; private init; } = "";

        public static Task<StorageFile> GetFileFromPathAsync(string path) => Task.FromResult(new StorageFile { Path = path });

        public async Task<Streams.IRandomAccessStream> OpenReadAsync()
        {
            // The copy leaves the stream positioned at its end, so readers must seek to zero
            // first, whereas the Windows Runtime read stream opens at position zero.
            var stream = new Streams.InMemoryRandomAccessStream();
            stream.Write(await File.ReadAllBytesAsync(Path));
            return stream;
        }
    }
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStream : IDisposable
    {
        ulong Size { get; }
        void Seek(ulong position);
    }

    public class InMemoryRandomAccessStream : MemoryStream, IRandomAccessStream
    {
        public ulong Size => (ulong)Length;
        public void Seek(ulong position) => Position = (long)position;
    }

    public sealed class DataReader(IRandomAccessStream stream) : IDisposable
    {
        private byte[] loaded = [];

        public async Task<uint> LoadAsync(uint count)
        {
            loaded = new byte[count];
            return (uint)await ((Stream)stream).ReadAtLeastAsync(loaded, (int)count, false);
        }

        public void ReadBytes(byte[] value) => loaded.AsSpan(0, value.Length).CopyTo(value);
        public void Dispose() => stream.Dispose();
    }
}
