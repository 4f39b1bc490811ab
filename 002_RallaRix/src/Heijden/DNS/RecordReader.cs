using System;
using System.Collections.Generic;
using System.Text;

namespace Heijden.DNS
{
    /// <summary>
    /// Reads the fields of a DNS message (RFC 1035, 4.1), big-endian, from Position on.
    /// </summary>
    public class RecordReader
    {
        private readonly byte[] m_Data;

        public RecordReader(byte[] data)
        {
            m_Data = data;
            Position = 0;
        }

        public int Position { get; set; }

        public byte ReadByte()
        {
            if (Position >= m_Data.Length)
                throw new IndexOutOfRangeException("Read past the end of the DNS message");
            return m_Data[Position++];
        }

        public ushort ReadUInt16()
        {
            return (ushort)(ReadByte() << 8 | ReadByte());
        }

        /// <summary>
        /// Reads the two bytes at Position + offset and leaves Position where it was.
        /// </summary>
        public ushort ReadUInt16(int offset)
        {
            int position = Position;
            Position += offset;
            ushort value = ReadUInt16();
            Position = position;
            return value;
        }

        public byte[] ReadBytes(int length)
        {
            var bytes = new byte[length];
            for (int i = 0; i < length; i++)
                bytes[i] = ReadByte();
            return bytes;
        }

        /// <summary>
        /// A character-string: one length byte, then that many characters.
        /// </summary>
        public string ReadString()
        {
            int length = ReadByte();
            return Encoding.ASCII.GetString(ReadBytes(length));
        }

        /// <summary>
        /// A domain name as labels ending in a zero length, where a length with the two high bits
        /// set is a pointer to the rest of the name elsewhere in the message (RFC 1035, 4.1.4).
        /// </summary>
        public string ReadDomainName()
        {
            var name = new StringBuilder();
            var visited = new HashSet<int>();
            int returnTo = -1;
            int length;
            while ((length = ReadByte()) != 0)
            {
                if ((length & 0xC0) == 0xC0)
                {
                    int pointer = (length & 0x3F) << 8 | ReadByte();
                    if (!visited.Add(pointer))
                        throw new InvalidOperationException("Compression pointer loop in domain name");
                    if (returnTo < 0)
                        returnTo = Position;
                    Position = pointer;
                    continue;
                }
                name.Append(Encoding.ASCII.GetString(ReadBytes(length))).Append('.');
            }
            if (returnTo >= 0)
                Position = returnTo;
            return name.Length == 0 ? "." : name.ToString();
        }
    }
}
