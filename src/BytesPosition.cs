using System;
using System.Buffers.Binary;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// Reads or writes a byte array from front to back; numbers are little-endian.
    /// </summary>
    internal sealed class BytesPosition
    {
        public byte[] Bytes { get; }
        private int Position;

        public BytesPosition(byte[] bytes)
        {
            // The array is used as given and not copied, so writes show up in the caller's array.
            Bytes = bytes;
        }

        public BytesPosition(int length)
        {
            Bytes = new byte[length];
        }

        /// <summary>
        /// Reads and writes share one Position. Reset returns it to the start without clearing any
        /// bytes.
        /// </summary>
        public void Reset() => Position = 0;

        public byte[] ReadBytes(int count)
        {
            // Reading past the end throws before Position moves.
            var result = new byte[count];
            Buffer.BlockCopy(Bytes, Position, result, 0, count);
            Position += count;
            return result;
        }

        public int ReadInt() => BinaryPrimitives.ReadInt32LittleEndian(ReadBytes(4));

        public uint ReadUint() => BinaryPrimitives.ReadUInt32LittleEndian(ReadBytes(4));

        public ulong ReadUlong() => BinaryPrimitives.ReadUInt64LittleEndian(ReadBytes(8));

        public void Write(byte[] bytes)
        {
            Buffer.BlockCopy(bytes, 0, Bytes, Position, bytes.Length);
            Position += bytes.Length;
        }

        public void WriteInt(int value)
        {
            // Writing past the end throws, and Position does not move.
            BinaryPrimitives.WriteInt32LittleEndian(Bytes.AsSpan(Position), value);
            Position += 4;
        }

        public void WriteUint(uint value)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(Bytes.AsSpan(Position), value);
            Position += 4;
        }

        public void WriteUlong(ulong value)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(Bytes.AsSpan(Position), value);
            Position += 8;
        }
    }
}
