/*
 * Collects bytes into an array that grows as needed, so frames can be assembled field by field and
 * then read back by position or as a copy. Every Append overload ends in the single-byte Append,
 * which is the only place the array grows.
 */
using System;

namespace Peldevia.Helper
{
    /// <summary>
    /// A growable byte buffer. Multi-byte values are appended high byte first.
    /// </summary>
    public class ByteBuilder
    {
        private byte[] m_buffer;
        private int m_length = 0;

        public ByteBuilder()
        {
            m_buffer = new byte[256];
        }

        public ByteBuilder(byte[] data) : this()
        {
            Append(data);
        }

        public int Length
        {
            get { return m_length; }
        }

        public void Append(byte value)
        {
            // Capacity doubles when full: the 257th byte grows the array from 256 to 512.
            if (m_length == m_buffer.Length)
                Array.Resize(ref m_buffer, m_buffer.Length * 2);
            m_buffer[m_length++] = value;
        }

        public void Append(sbyte value)
        {
            Append((byte)value);
        }

        public void Append(ushort value)
        {
            // High byte first: 0x0102 appends 01, then 02.
            Append((byte)(value >> 8));
            Append((byte)value);
        }

        public void Append(byte[] data)
        {
            if (data == null) return;
            foreach (byte b in data)
                Append(b);
        }

        public byte GetAt(int index)
        {
            return m_buffer[index];
        }

        public byte[] GetByteArray()
        {
            return GetByteArray(0, m_length);
        }

        public byte[] GetByteArray(int start, int count)
        {
            byte[] result = new byte[count];
            Array.Copy(m_buffer, start, result, 0, count);
            return result;
        }

        public void Clear()
        {
            // Only the length resets. The capacity and the old bytes stay, but GetByteArray() no
            // longer returns them.
            m_length = 0;
        }
    }
}
