// Stand-in for SlimDX: core types (ComObject, Configuration, Result, DataStream, DataBox).
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SlimDX
{
    /// <summary>Base of every disposable object; Dispose may be called any number of times.</summary>
    public abstract class ComObject : IDisposable
    {
        public bool Disposed { get; private set; }

        public void Dispose()
        {
            Disposed = true;
        }
    }

    /// <summary>Global switches. ThrowOnError false makes failing loads return null instead of throwing.</summary>
    public static class Configuration
    {
        public static bool DetectDoubleDispose { get; set; }
        public static bool EnableObjectTracking { get; set; }
        public static bool ThrowOnError { get; set; } = true;
    }

    /// <summary>An HRESULT-like code: zero or above is success.</summary>
    public struct Result
    {
        readonly int code;

        internal Result(int code)
        {
            this.code = code;
        }

        public bool IsSuccess
        {
            get { return code >= 0; }
        }
    }

    /// <summary>
    /// A fixed-size stream over a byte buffer. Writing past the end throws; the buffer never grows.
    /// </summary>
    public class DataStream : Stream
    {
        readonly byte[] buffer;
        readonly int offset;
        readonly int length;
        readonly bool canRead;
        readonly bool canWrite;
        long position;
        bool closed;

        public DataStream(long sizeInBytes, bool canRead, bool canWrite)
            : this(new byte[checked((int)sizeInBytes)], 0, (int)sizeInBytes, canRead, canWrite)
        {
        }

        /// <summary>A stream over part of an existing array; writes go straight into that array.</summary>
        internal DataStream(byte[] buffer, int offset, int length, bool canRead, bool canWrite)
        {
            this.buffer = buffer;
            this.offset = offset;
            this.length = length;
            this.canRead = canRead;
            this.canWrite = canWrite;
        }

        public override bool CanRead { get { return canRead && !closed; } }
        public override bool CanSeek { get { return !closed; } }
        public override bool CanWrite { get { return canWrite && !closed; } }
        public override long Length { get { return length; } }

        public override long Position
        {
            get { return position; }
            set
            {
                position = value;
            }
        }

        /// <summary>Writes the bytes of one struct value at the current position.</summary>
        public void Write<T>(T value) where T : struct
        {
            WriteRange(new[] { value });
        }

        /// <summary>Writes the bytes of every element, one after another.</summary>
        public void WriteRange<T>(T[] data) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));
            byte[] bytes = new byte[size * data.Length];
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);

            try
            {
                IntPtr pointer = handle.AddrOfPinnedObject();
                for (int i = 0; i < data.Length; i++)
                {
                    Marshal.StructureToPtr(data[i], pointer + (i * size), false);
                }
            }
            finally
            {
                handle.Free();
            }

            Write(bytes, 0, bytes.Length);
        }

        public override void Write(byte[] source, int sourceOffset, int count)
        {
            if (position + count > length)
            {
                throw new EndOfStreamException("Writing " + count + " bytes at position " + position + " would pass the end of the " + length + "-byte stream.");
            }

            System.Buffer.BlockCopy(source, sourceOffset, buffer, offset + (int)position, count);
            position += count;
        }

        public override int Read(byte[] destination, int destinationOffset, int count)
        {
            int available = (int)Math.Max(0, Math.Min(count, length - position));
            if (available == 0)
            {
                return 0;
            }

            System.Buffer.BlockCopy(buffer, offset + (int)position, destination, destinationOffset, available);
            position += available;
            return available;
        }

        public override long Seek(long seekOffset, SeekOrigin origin)
        {
            long target = seekOffset + (origin == SeekOrigin.Begin ? 0 : origin == SeekOrigin.Current ? position : length);

            position = target;
            return position;
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException("A DataStream has a fixed size.");
        }

        public override void Flush()
        {
        }

        protected override void Dispose(bool disposing)
        {
            closed = true;
            base.Dispose(disposing);
        }

        /// <summary>Copies up to count bytes from the current position into target, without moving.</summary>
        internal void CopyInto(byte[] target, int targetOffset, int count)
        {
            int available = (int)Math.Max(0, Math.Min(Math.Min(count, target.Length - targetOffset), length - position));
            if (available > 0)
            {
                System.Buffer.BlockCopy(buffer, offset + (int)position, target, targetOffset, available);
            }
        }
    }

    /// <summary>Mapped or uploaded data: a stream with its row and slice pitches in bytes.</summary>
    public class DataBox
    {
        public DataBox(int rowPitch, int slicePitch, DataStream data)
        {
            RowPitch = rowPitch;
            SlicePitch = slicePitch;
            Data = data;
        }

        public int RowPitch { get; private set; }
        public int SlicePitch { get; private set; }
        public DataStream Data { get; private set; }
    }
}
