using System.Collections.Generic;

namespace Heijden.DNS
{
    public enum OPCode
    {
        Query = 0,
    }

    /// <summary>
    /// The 12-byte message header (RFC 1035, 4.1.1) of a query with recursion desired.
    /// </summary>
    public class Header
    {
        public OPCode OPCODE;
        public ushort QDCOUNT;

        public byte[] Data
        {
            get
            {
                var data = new List<byte>();
                // ID, then QR=0, OPCODE and RD in the flags, then the four section counts.
                ushort flags = (ushort)((int)OPCODE << 11 | 0x0100);
                foreach (ushort value in new ushort[] { 0, flags, QDCOUNT, 0, 0, 0 })
                {
                    data.Add((byte)(value >> 8));
                    data.Add((byte)value);
                }
                return data.ToArray();
            }
        }
    }
}
