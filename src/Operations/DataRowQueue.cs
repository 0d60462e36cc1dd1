/*
 * Keeps a first-in first-out sequence of row chunks in one temporary file, appended at the end by
 * one stream and read from the start by another. Enqueue opens the file on first use and appends a
 * row count followed by the rows; TryDequeue opens its reader on first use and reads the next
 * chunk in the order written. Once the last pending chunk is read, both streams are closed, which
 * deletes the file, and the next Enqueue starts a fresh one.
 */
using System.Text;

namespace OrchardCore.DataSources.Operations
{
    /// <summary>
    /// A FIFO holding lists of rows, typically the chunks handled by the execution workers.
    /// Unlike a queue of buffers, it never keeps more than one chunk in memory: each one is
    /// serialized on a temporary file as soon as it is enqueued, and deserialized back when it
    /// is handed to a worker to process.
    /// </summary>
    public sealed class DataRowQueue : IDisposable
    {
        private const int BufferSize = 64 * 1024;

        private readonly string _directory;
        private string _path;
        private FileStream _writeStream;
        private BinaryWriter _writer;
        private FileStream _readStream;
        private BinaryReader _reader;

        public DataRowQueue(string temporaryDirectory)
        {
            ArgumentException.ThrowIfNullOrEmpty(temporaryDirectory);
            _directory = temporaryDirectory;
        }

        public int Count { get; private set; }

        public void Enqueue(IReadOnlyList<object[]> rows)
        {
            ArgumentNullException.ThrowIfNull(rows);

            if (_writer is null)
            {
                Directory.CreateDirectory(_directory);
                _path = Path.Combine(_directory, $"queue-{Guid.NewGuid():n}.tmp");

                _writeStream = new FileStream(
                    _path,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.Read | FileShare.Write | FileShare.Delete,
                    BufferSize,
                    FileOptions.DeleteOnClose);

                _writer = new BinaryWriter(_writeStream, Encoding.UTF8, leaveOpen: true);
            }

            // The Int32 row count tells TryDequeue how many rows make up this chunk: chunks of 3
            // and 2 rows are stored as 3, three rows, 2, two rows, and come back as a 3-row list
            // then a 2-row list.
            _writer.Write(rows.Count);

            foreach (var row in rows)
            {
                DataRowSerializer.Write(_writer, row);
            }

            // Flushing after every chunk makes its bytes visible to the separate read stream,
            // which may dequeue it right away.
            _writer.Flush();
            Count++;
        }

        public bool TryDequeue(out IReadOnlyList<object[]> rows)
        {
            if (Count == 0)
            {
                rows = null;
                return false;
            }

            if (_reader is null)
            {
                // The share flags let the write stream keep appending while this stream reads
                // earlier chunks.
                _readStream = new FileStream(
                    _path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete,
                    BufferSize);

                _reader = new BinaryReader(_readStream, Encoding.UTF8, leaveOpen: true);
            }

            var count = _reader.ReadInt32();
            var chunk = new List<object[]>(count);

            for (var i = 0; i < count; i++)
            {
                chunk.Add(DataRowSerializer.Read(_reader));
            }

            rows = chunk;
            Count--;

            // With nothing pending, the file is released; Enqueue then sees a null writer and
            // creates a new file under a new name.
            if (Count == 0)
            {
                Close();
            }

            return true;
        }

        public void Dispose()
        {
            Close();
            Count = 0;
        }

        private void Close()
        {
            _reader?.Dispose();
            _readStream?.Dispose();
            _writer?.Dispose();
            _writeStream?.Dispose();

            _reader = null;
            _readStream = null;
            _writer = null;
            _writeStream = null;
        }
    }
}
