/*
 * Provides a base stream that forwards every read, write, seek, length and flush call to an inner
 * stream fixed at construction. ReadProgressStream builds on it by raising a percentage-progress
 * event after each read, computed from the inner stream's position and length.
 */
using System;
using System.ComponentModel;
using System.IO;


namespace CommonLib.HelperCode.IO
{
    /// <summary>
    /// Inheritable wrapper for streams providing a container for another stream
    /// </summary>
    public abstract class ContainerStream : Stream
    {
        /// <summary>
        /// Rejects a null inner stream before storing it; every member below forwards to it
        /// unconditionally.
        /// </summary>
        protected ContainerStream(Stream stream)
        {
            ExceptionHelper.ThrowIfArgNull(stream, "stream");
            ContainedStream = stream;
        }

        /// <summary>
        /// Set only in the constructor, so the wrapped stream stays the same for the wrapper's
        /// lifetime.
        /// </summary>
        protected Stream ContainedStream { get; }

        public override bool CanRead
        {
            get { return ContainedStream.CanRead; }
        }

        public override bool CanSeek
        {
            get { return ContainedStream.CanSeek; }
        }

        public override bool CanWrite
        {
            get { return ContainedStream.CanWrite; }
        }

        public override void Flush()
        {
            ContainedStream.Flush();
        }

        public override long Length
        {
            get { return ContainedStream.Length; }
        }

        public override long Position
        {
            get { return ContainedStream.Position; }
            set { ContainedStream.Position = value; }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = ContainedStream.Read(buffer, offset, count);
            return read;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return ContainedStream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            ContainedStream.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            ContainedStream.Write(buffer, offset, count);
        }
    }

    /// <summary>
    /// Reports read progress as a whole percentage of the inner stream's length.
    /// </summary>
    public class ReadProgressStream : ContainerStream
    {
        public ReadProgressStream(Stream stream)
            : base(stream)
        {
            // Length must be positive because it is the divisor in Read. Reading Length on a
            // stream that doesn't support seeking throws before this check completes.
            if (stream.Length <= 0 || !stream.CanRead)
            {
                throw new ArgumentException("Stream length is " + (stream?.Length.ToString() ?? "NULL") + ", " + (stream?.CanRead == true ? "can" : "can't") + " read.", "stream");
            }
        }

        /// <summary>
        /// Last percentage handed to the progress helper, passed by reference on every read.
        /// </summary>
        private int _lastProgress;

        public event ProgressChangedEventHandler ProgressChanged;

        public override int Read(byte[] buffer, int offset, int count)
        {
            int ret = base.Read(buffer, offset, count);
            // Worked example: after reading to Position 512 of a Length of 2048, this passes
            // (int)(512 * 100.0 / 2048) = 25, with this stream as the sender.
            ProgressChanged.TryUpdateProgress((int)(Position * 100.00 / Length), ref _lastProgress, this);
            return ret;
        }
    }
}
