/*
 * Encodes one DNS question as bytes: the name is split on dots into length-prefixed ASCII labels
 * closed by a zero byte, then type and class follow as big-endian 16-bit values.
 */
using System.Collections.Generic;
using System.Text;

namespace Heijden.DNS
{
    public enum QType : ushort
    {
        A = 1, NS = 2, MD = 3, MF = 4, CNAME = 5, SOA = 6, MB = 7, MG = 8, MR = 9, NULL = 10,
        WKS = 11, PTR = 12, HINFO = 13, MINFO = 14, MX = 15, TXT = 16, SPF = 99, UID = 101,
        AXFR = 252, MAILB = 253, MAILA = 254, ANY = 255
    }

    /// <summary>
    /// One entry of the question section (RFC 1035, 4.1.2).
    /// </summary>
    public class Question
    {
        private readonly string m_Name;
        private readonly QType m_QType;
        private readonly QClass m_QClass;

        public Question(string name, QType qtype, QClass qclass)
        {
            m_Name = name;
            m_QType = qtype;
            m_QClass = qclass;
        }

        /// <summary>
        /// QNAME as length-prefixed labels ending in a zero byte, then QTYPE and QCLASS.
        /// </summary>
        public byte[] Data
        {
            get
            {
                var data = new List<byte>();
                // Empty pieces are dropped, so "example.com." and "example.com" both give 7
                // example 3 com 0, and a trailing dot adds no early terminator.
                foreach (string label in m_Name.Split(new[] { '.' }, System.StringSplitOptions.RemoveEmptyEntries))
                {
                    data.Add((byte)label.Length);
                    data.AddRange(Encoding.ASCII.GetBytes(label));
                }
                data.Add(0);
                // High byte first, so type A (1) becomes 00 01.
                data.AddRange(new[] { (byte)((ushort)m_QType >> 8), (byte)m_QType, (byte)((ushort)m_QClass >> 8), (byte)m_QClass });
                return data.ToArray();
            }
        }
    }
}
