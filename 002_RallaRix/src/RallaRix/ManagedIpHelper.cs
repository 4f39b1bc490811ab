using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace RallaRix
{
    public class TcpRow
    {
        public IPEndPoint RemoteEndPoint { get; set; }
    }

    /// <summary>
    /// Reads the system TCP table through iphlpapi (Windows only).
    /// </summary>
    public static class ManagedIpHelper
    {
        private const int TCP_TABLE_OWNER_PID_ALL = 5;

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int dwOutBufLen, bool sort, int ipVersion, int tblClass, int reserved);

        /// <summary>
        /// The connections owned by process pid, for IPv4 or IPv6.
        /// </summary>
        public static List<TcpRow> GetExtendedTcpTable(int pid, AddressFamily addressFamily)
        {
            var rows = new List<TcpRow>();
            int size = 0;
            GetExtendedTcpTable(IntPtr.Zero, ref size, false, (int)addressFamily, TCP_TABLE_OWNER_PID_ALL, 0);
            IntPtr table = Marshal.AllocHGlobal(size);
            try
            {
                if (GetExtendedTcpTable(table, ref size, false, (int)addressFamily, TCP_TABLE_OWNER_PID_ALL, 0) != 0)
                    return rows;
                int count = Marshal.ReadInt32(table);
                // IPv4 row: state, local addr, local port, remote addr, remote port, pid (6 DWORDs).
                // IPv6 row: local addr[16], scope, port, remote addr[16], scope, port, state, pid.
                int rowSize = addressFamily == AddressFamily.InterNetworkV6 ? 56 : 24;
                for (int i = 0; i < count; i++)
                {
                    IntPtr row = table + 4 + i * rowSize;
                    if (Marshal.ReadInt32(row, rowSize - 4) != pid)
                        continue;
                    if (addressFamily == AddressFamily.InterNetworkV6)
                        rows.Add(new TcpRow { RemoteEndPoint = new IPEndPoint(new IPAddress(ReadBytes(row, 24, 16), Marshal.ReadInt32(row, 40)), Port(row, 44)) });
                    else
                        rows.Add(new TcpRow { RemoteEndPoint = new IPEndPoint(new IPAddress(ReadBytes(row, 12, 4)), Port(row, 16)) });
                }
            }
            finally
            {
                Marshal.FreeHGlobal(table);
            }
            return rows;
        }

        private static byte[] ReadBytes(IntPtr row, int offset, int length)
        {
            var bytes = new byte[length];
            Marshal.Copy(row + offset, bytes, 0, length);
            return bytes;
        }

        // Ports are stored in network byte order in the low 16 bits of a DWORD.
        private static int Port(IntPtr row, int offset)
        {
            return (Marshal.ReadByte(row, offset) << 8) | Marshal.ReadByte(row, offset + 1);
        }
    }
}
