// Stand-in for the Managed Wifi API (ManagedWifi.dll) and the Wi-Fi adapter behind it.
// The access points that the adapter "sees" come from a plain text file named by the
// environment variable MANAGEDWIFI_FILE, one a line:
//   SSID;BSSID;RSSI;auth algorithm;cipher algorithm[;connected]
// e.g. "HomeNet;00:1A:2B:3C:4D:5E;-45;RSNA_PSK;CCMP;connected". No file: no wireless interface.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace NativeWifi
{
    public static class Wlan
    {
        public enum WlanInterfaceState
        {
            NotReady = 0,
            Connected = 1,
            Disconnected = 4,
        }

        public struct Dot11Ssid
        {
            public uint SSIDLength;
            public byte[] SSID;
        }

        public struct WlanAssociationAttributes
        {
            public byte[] dot11Bssid;
        }

        public struct WlanConnectionAttributes
        {
            public WlanAssociationAttributes wlanAssociationAttributes;
        }

        public struct WlanAvailableNetwork
        {
            public Dot11Ssid dot11Ssid;
            /// <summary>
            /// The algorithms are kept here as the strings read from the file, whereas the library
            /// declares these fields with its enum types for authentication and cipher algorithms.
            /// </summary>
            public string dot11DefaultAuthAlgorithm;
            public string dot11DefaultCipherAlgorithm;
        }

        public struct WlanBssEntry
        {
            public Dot11Ssid dot11Ssid;
            public byte[] dot11Bssid;
            public int rssi;
        }
    }

    public class WlanClient : IDisposable
    {
        public class WlanInterface
        {
            private readonly string[][] accessPoints;

            internal WlanInterface(string[][] accessPoints)
            {
                this.accessPoints = accessPoints;
            }

            private string[] Connected
            {
                get { return accessPoints.FirstOrDefault(ap => ap.Length > 5 && ap[5].Trim() == "connected"); }
            }

            public Wlan.WlanInterfaceState InterfaceState
            {
                // Only Connected or Disconnected is ever reported, never the transitional states
                // that the library's enum also holds.
                get { return Connected != null ? Wlan.WlanInterfaceState.Connected : Wlan.WlanInterfaceState.Disconnected; }
            }

            public Wlan.WlanConnectionAttributes CurrentConnection
            {
                get
                {
                    if (Connected == null)
                        throw new InvalidOperationException("The interface is not connected");
                    return new Wlan.WlanConnectionAttributes { wlanAssociationAttributes = { dot11Bssid = Bssid(Connected[1]) } };
                }
            }

            /// <summary>
            /// One entry per SSID, as the adapter lists networks rather than access points.
            /// </summary>
            public Wlan.WlanAvailableNetwork[] GetAvailableNetworkList(int flags)
            {
                // The flags argument is ignored here, whereas the library passes it on to the
                // native WlanGetAvailableNetworkList call.
                return accessPoints.GroupBy(ap => ap[0]).Select(g => new Wlan.WlanAvailableNetwork
                {
                    dot11Ssid = Ssid(g.Key),
                    dot11DefaultAuthAlgorithm = g.First()[3],
                    dot11DefaultCipherAlgorithm = g.First()[4],
                }).ToArray();
            }

            public Wlan.WlanBssEntry[] GetNetworkBssList()
            {
                return accessPoints.Select(ap => new Wlan.WlanBssEntry
                {
                    dot11Ssid = Ssid(ap[0]),
                    dot11Bssid = Bssid(ap[1]),
                    rssi = int.Parse(ap[2]),
                }).ToArray();
            }

            private static Wlan.Dot11Ssid Ssid(string ssid)
            {
                var bytes = new byte[32];
                int length = Encoding.ASCII.GetBytes(ssid, 0, ssid.Length, bytes, 0);
                return new Wlan.Dot11Ssid { SSID = bytes, SSIDLength = (uint)length };
            }

            private static byte[] Bssid(string bssid)
            {
                return bssid.Split(':').Select(b => Convert.ToByte(b, 16)).ToArray();
            }
        }

        public WlanInterface[] Interfaces { get; private set; }

        public WlanClient()
        {
            string file = Environment.GetEnvironmentVariable("MANAGEDWIFI_FILE");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                Interfaces = new WlanInterface[0];
                return;
            }
            var accessPoints = new List<string[]>();
            foreach (string line in File.ReadAllLines(file))
            {
                if (line.Trim().Length > 0)
                    accessPoints.Add(line.Split(';'));
            }
            Interfaces = new[] { new WlanInterface(accessPoints.ToArray()) };
        }

        /// <summary>
        /// Releases nothing, unlike the library's Dispose, which closes the native WLAN client
        /// handle.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
