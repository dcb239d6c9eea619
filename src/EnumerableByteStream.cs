/*
 * Presents an IEnumerable<byte> as a read-only Stream. Each byte read pulls one element from the
 * enumerator, so a deferred sequence is only produced as far as the reader consumes it. Seeking,
 * length and writing are not supported, and Position counts the bytes handed out.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DynamoPlayer.Workflows
{
    /// <summary>
    /// A read-only, forward-only stream over a sequence of bytes, read lazily as it is consumed.
    /// </summary>
    internal class EnumerableByteStream : Stream
    {
        private readonly IEnumerator<byte> _bytes;
        private long _position;

        public EnumerableByteStream(IEnumerable<byte> bytes)
        {
            // The enumerator is taken once here, so the stream can be read through only once; a
            // null sequence throws at once.
            _bytes = (bytes ?? throw new ArgumentNullException(nameof(bytes))).GetEnumerator();
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => _position;
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var read = 0;
            // Bytes are copied until count is reached or the sequence ends. For example, 10 bytes
            // read with count 4 give 4, 4 and 2, and then 0, which marks the end for callers.
            while (read < count && _bytes.MoveNext())
            {
                buffer[offset + read++] = _bytes.Current;
            }
            _position += read;
            return read;
        }

        public override int ReadByte()
        {
            if (!_bytes.MoveNext())
                return -1;
            _position++;
            return _bytes.Current;
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing the stream disposes the enumerator, which ends a deferred sequence's
            // iteration.
            if (disposing)
                _bytes.Dispose();
            base.Dispose(disposing);
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
