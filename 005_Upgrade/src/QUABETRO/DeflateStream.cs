/*
 * Wraps another stream so that data is inflated as it is read or deflated as it is written, with
 * the native zlib library doing the work through a z_stream struct. The constructor pins a
 * one-element z_stream array and a 16 KB staging buffer, then initialises zlib for one direction.
 * Read and Write drive zlib over these and the caller's array. Dispose finishes compression, ends
 * the zlib stream, releases both pins and disposes the wrapped stream unless leaveOpen was set.
 * Each instance serves one direction, and the other direction's members throw
 * NotSupportedException.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace QUABETRO
{
    internal enum CompressionMode
    {
        Compress,
        Decompress,
    }

    /// <summary>
    /// zlib 的压缩级别
    /// </summary>
    internal enum CompressionLevel
    {
        Default = -1,
    }

    /// <summary>
    /// Values are the windowBits given to inflateInit2: negative for raw deflate data.
    /// </summary>
    internal enum ZLibOpenType
    {
        Deflate = -15,
        ZLib = 15,
    }

    /// <summary>
    /// Values are the windowBits given to deflateInit2: negative for raw deflate data.
    /// </summary>
    internal enum ZLibWriteType
    {
        Deflate = -15,
        ZLib = 15,
    }

    internal enum ZLibFlush
    {
        /// <summary>
        /// These are zlib's Z_NO_FLUSH and Z_FINISH; Finish tells deflate that no more input
        /// follows, so it writes all pending output and the end of the stream.
        /// </summary>
        NoFlush = 0,
        Finish = 4,
    }

    internal static class ZLibReturnCode
    {
        public const int Ok = 0;
        public const int StreamEnd = 1;

        /// <summary>
        /// Turns a zlib return code into a message, and any code not listed, positive or negative,
        /// gives "unknown error".
        /// </summary>
        public static string GetMessage(int retCode)
        {
            switch (retCode)
            {
                case Ok: return "no error";
                case StreamEnd: return "end of stream";
                case 2: return "a preset dictionary is needed";
                case -1: return "file error";
                case -2: return "inconsistent stream state";
                case -3: return "invalid or damaged data";
                case -4: return "out of memory";
                case -5: return "no progress possible";
                case -6: return "incompatible zlib version";
                default: return "unknown error";
            }
        }
    }

    /// <summary>
    /// zlib's z_stream as the native library of a 64-bit Linux (LP64) process lays it out: uLong
    /// has the size of a pointer there. The updaters prefer 32 bits, so on Windows they load libz32,
    /// whose layout this matches.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct z_stream
    {
        public IntPtr next_in;
        public uint avail_in;
        public UIntPtr total_in;
        public IntPtr next_out;
        public uint avail_out;
        public UIntPtr total_out;
        public IntPtr msg;
        public IntPtr state;
        public IntPtr zalloc;
        public IntPtr zfree;
        public IntPtr opaque;
        public int data_type;
        public UIntPtr adler;
        public UIntPtr reserved;
    }

    /// <summary>
    /// Reads (inflates) or writes (deflates) raw deflate data over another stream through zlib.
    /// zlib keeps the address of its z_stream, so the z_stream and the input buffer stay pinned
    /// until Dispose.
    /// </summary>
    internal class DeflateStream : Stream
    {
        private readonly Stream _stream;
        private readonly CompressionMode _mode;
        private readonly bool _leaveOpen;
        /// <summary>
        /// The struct sits in a one-element array so it lives on the heap, where it can be pinned
        /// and passed by ref to zlib, which keeps its address between calls.
        /// </summary>
        private readonly z_stream[] _zs = new z_stream[1];
        private readonly byte[] _buffer = new byte[16 * 1024];
        private readonly FixedArray _zsPin;
        private readonly FixedArray _bufferPin;
        /// <summary>
        /// Set once inflate reports the end of the deflate data; after that, Read returns 0 without
        /// calling zlib or reading the wrapped stream.
        /// </summary>
        private bool _streamEnd;
        private bool _disposed;

        public DeflateStream(Stream stream, CompressionMode mode) : this(stream, mode, CompressionLevel.Default, false)
        {
        }
        public DeflateStream(Stream stream, CompressionMode mode, bool leaveOpen) : this(stream, mode, CompressionLevel.Default, leaveOpen)
        {
        }
        public DeflateStream(Stream stream, CompressionMode mode, CompressionLevel level) : this(stream, mode, level, false)
        {
        }
        public DeflateStream(Stream stream, CompressionMode mode, CompressionLevel level, bool leaveOpen)
        {
            _stream = stream;
            _mode = mode;
            _leaveOpen = leaveOpen;
            // Both pins are taken before init because zlib records the z_stream address during
            // deflateInit or inflateInit.
            _zsPin = new FixedArray(_zs);
            _bufferPin = new FixedArray(_buffer);
            int ret = mode == CompressionMode.Compress
                ? ZLib.deflateInit(ref _zs[0], level, WriteType)
                : ZLib.inflateInit(ref _zs[0], OpenType);
            // A constructor that throws gets no Dispose, so the pins are released here before
            // throwing; the wrapped stream is not disposed in this case.
            if (ret != ZLibReturnCode.Ok)
            {
                _zsPin.Dispose();
                _bufferPin.Dispose();
                throw new ZLibException(ret);
            }
        }

        /// <summary>
        /// A subclass that overrides these to ZLib (windowBits 15) reads or writes data with the
        /// zlib header and checksum instead of raw deflate.
        /// </summary>
        protected virtual ZLibOpenType OpenType
        {
            get { return ZLibOpenType.Deflate; }
        }

        protected virtual ZLibWriteType WriteType
        {
            get { return ZLibWriteType.Deflate; }
        }

        private string LastStreamError
        {
            get { return _zs[0].msg == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(_zs[0].msg); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_mode != CompressionMode.Decompress) throw new NotSupportedException();
            if (count == 0 || _streamEnd) return 0;

            using (FixedArray output = new FixedArray(buffer))
            {
                _zs[0].next_out = output[offset];
                _zs[0].avail_out = (uint)count;
                // Inflating continues until the caller's count is filled, and only the end of the
                // data stops it early. Example: with count 100 and data that ends after 60 bytes,
                // avail_out is 40 at StreamEnd, so Read returns 60 and the next Read returns 0.
                while (_zs[0].avail_out > 0)
                {
                    // Input left in _buffer by an earlier call is used first, and the next block
                    // is read from the wrapped stream only once zlib has consumed all of it.
                    if (_zs[0].avail_in == 0)
                    {
                        _zs[0].next_in = _bufferPin;
                        _zs[0].avail_in = (uint)_stream.Read(_buffer, 0, _buffer.Length);
                    }
                    // With no input left before the end of the data, inflate reports an error.
                    int ret = ZLib.inflate(ref _zs[0], ZLibFlush.NoFlush);
                    if (ret == ZLibReturnCode.StreamEnd)
                    {
                        _streamEnd = true;
                        break;
                    }
                    if (ret != ZLibReturnCode.Ok) throw new ZLibException(ret, LastStreamError);
                }
                return count - (int)_zs[0].avail_out;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (_mode != CompressionMode.Compress) throw new NotSupportedException();
            if (count == 0) return;

            // With NoFlush, deflate returns with output space left over only after it has taken
            // all the input, so once this pin is released zlib reads nothing more from the
            // caller's array.
            using (FixedArray input = new FixedArray(buffer))
            {
                _zs[0].next_in = input[offset];
                _zs[0].avail_in = (uint)count;
                deflate(ZLibFlush.NoFlush);
            }
        }

        /// <summary>
        /// Deflates until zlib leaves room in the output buffer, writing each output to the stream.
        /// </summary>
        private void deflate(ZLibFlush flush)
        {
            // Each pass offers the whole staging buffer, and a completely filled buffer means zlib
            // may hold more output. Example: a pass that fills all 16384 bytes writes them and
            // loops again, while one that produces 300 writes 300 and stops.
            do
            {
                _zs[0].next_out = _bufferPin;
                _zs[0].avail_out = (uint)_buffer.Length;
                int ret = ZLib.deflate(ref _zs[0], flush);
                if (ret != ZLibReturnCode.Ok && ret != ZLibReturnCode.StreamEnd) throw new ZLibException(ret, LastStreamError);
                _stream.Write(_buffer, 0, _buffer.Length - (int)_zs[0].avail_out);
            }
            while (_zs[0].avail_out == 0);
        }

        protected override void Dispose(bool disposing)
        {
            if (_disposed) return;
            _disposed = true;
            try
            {
                if (_mode == CompressionMode.Compress)
                {
                    // Clearing avail_in keeps Finish from reading the array of the last Write,
                    // whose pin has already been released.
                    _zs[0].avail_in = 0;
                    deflate(ZLibFlush.Finish);
                }
            }
            finally
            {
                // This runs even when the final flush throws, so zlib's native state is always
                // freed, and the end call comes before unpinning because zlib still uses the
                // z_stream address.
                if (_mode == CompressionMode.Compress)
                    ZLib.deflateEnd(ref _zs[0]);
                else
                    ZLib.inflateEnd(ref _zs[0]);
                _zsPin.Dispose();
                _bufferPin.Dispose();
                if (!_leaveOpen)
                    _stream.Dispose();
                base.Dispose(disposing);
            }
        }

        public override bool CanRead { get { return _mode == CompressionMode.Decompress; } }
        public override bool CanWrite { get { return _mode == CompressionMode.Compress; } }
        public override bool CanSeek { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }
        /// <summary>
        /// Flushes only the wrapped stream; output that zlib still holds reaches it at Dispose.
        /// </summary>
        public override void Flush()
        {
            _stream.Flush();
        }
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }
        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }
    }
}
