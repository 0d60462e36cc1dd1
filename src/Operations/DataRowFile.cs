/*
 * Keeps rows appended one at a time in a uniquely named temporary file that is removed when its
 * handle closes, and replays them as a lazy sequence. Write serializes each row through a buffered
 * BinaryWriter; Read flushes pending bytes and returns an iterator that opens its own read-only
 * stream from the start of the file. The rows can therefore be walked several times while writing
 * stays possible.
 */
using System.Text;

namespace OrchardCore.DataSources.Operations
{
    /// <summary>
    /// An append only temporary file holding rows, deleted together with its handle.
    /// </summary>
    internal sealed class DataRowFile : IDisposable
    {
        private const int BufferSize = 64 * 1024;

        private readonly FileStream _stream;
        private readonly BinaryWriter _writer;
        private bool _flushed;

        private DataRowFile(string path)
        {
            Path = path;

            // CreateNew fails on an existing path, and the share flags let ReadRows open the same
            // path while this handle still writes to it.
            _stream = new FileStream(
                path,
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.Read | FileShare.Write | FileShare.Delete,
                BufferSize,
                FileOptions.DeleteOnClose);

            _writer = new BinaryWriter(_stream, Encoding.UTF8, leaveOpen: true);
        }

        public string Path { get; }

        public long Count { get; private set; }

        public static DataRowFile Create(string directory)
        {
            Directory.CreateDirectory(directory);
            return new DataRowFile(System.IO.Path.Combine(directory, $"rows-{Guid.NewGuid():n}.tmp"));
        }

        public void Write(object[] row)
        {
            // Any write makes the next Read flush again, so bytes still held by the writer or the
            // stream buffer reach the file before it is read.
            _flushed = false;
            DataRowSerializer.Write(_writer, row);
            Count++;
        }

        public IEnumerable<object[]> Read()
        {
            if (!_flushed)
            {
                _writer.Flush();
                _stream.Flush();
                _flushed = true;
            }

            // Count is taken now, so rows written after this call are not part of the returned
            // sequence.
            return ReadRows(Path, Count);
        }

        public void Dispose()
        {
            // A merged run is disposed again by the sort's finally block; the writer only flushes
            // the stream, which fails once the stream is closed.
            if (_stream.CanWrite)
            {
                _writer.Dispose();
            }

            _stream.Dispose();
        }

        private static IEnumerable<object[]> ReadRows(string path, long count)
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, BufferSize, FileOptions.SequentialScan);
            using var reader = new BinaryReader(stream, Encoding.UTF8);

            for (var i = 0L; i < count; i++)
            {
                yield return DataRowSerializer.Read(reader);
            }
        }
    }
}
