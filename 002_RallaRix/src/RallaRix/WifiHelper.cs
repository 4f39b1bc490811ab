/*
 * Reports wireless network information through the NativeWifi WlanClient.
 * GetConnectedWifiNetworkBSSID walks the interfaces and returns the BSSID of the first connected
 * one. ScanWifiNetworks builds one WifiNetwork per BSS entry on every interface. It attaches auth
 * and cipher text looked up by SSID, and it flags the entry whose BSSID matches the interface's
 * connected BSSID. Both rely on GetSSID and GetBSSID, which log any exception and fall back to "".
 * Each public call opens and disposes its own client, so no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Management;
using System.Text;
using System.Windows.Forms;
using NativeWifi;

namespace RallaRix
{
    public class WifiHelper
    {
        /// <summary>
        /// Decodes only the first SSIDLength bytes of the SSID buffer as ASCII. If decoding throws,
        /// the error is logged and "" is returned.
        /// </summary>
        private static string GetSSID(Wlan.Dot11Ssid ssid)
        {
            try
            {
                return Encoding.ASCII.GetString(ssid.SSID, 0, (int) ssid.SSIDLength);
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex);
            }
            return "";
        }

		/// <summary>
		/// Formats the bytes as uppercase hex pairs with a colon between them, for example {0x0A,
		/// 0x1B, 0xFF} gives "0A:1B:FF". An empty array gives "", and a null array throws inside
		/// the try, which also returns "".
		/// </summary>
		private static string GetBSSID(byte[] dot11Bssid)
        {
            try
            {
                string value = "";
                for(int b = 0 ; b< dot11Bssid.Length ; b++)
                {
                    // "x2" already yields two digits, so PadLeft changes nothing here. ToUpper
                    // turns 10 into "0A".
                    value += dot11Bssid[b].ToString("x2").PadLeft(2, '0').ToUpper();
                    if (b < dot11Bssid.Length - 1)
                    {
                        value += ":";
                    }
                }
                return value;
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex);
            }
            return "";
		}

		/// <summary>
		/// Returns null when there are no wireless interfaces or on an outer failure. Returns ""
		/// when no interface is connected, and otherwise the BSSID of the first connected interface
		/// in enumeration order.
		/// </summary>
		public static string GetConnectedWifiNetworkBSSID()
		{
			try
			{
				using (var client = new WlanClient())
				{
					if (client.Interfaces.Length == 0)
					{
						return null;
					}
					foreach (WlanClient.WlanInterface wlanIface in client.Interfaces)
					{
						// The per-interface try lets a failing interface be logged and skipped
						// while the rest are still checked.
						try
						{
							if (wlanIface.InterfaceState == Wlan.WlanInterfaceState.Connected)
							{
								return GetBSSID(wlanIface.CurrentConnection.wlanAssociationAttributes.dot11Bssid);
							}
						}
						catch (Exception ex)
						{
							LogHelper.LogError(ex);
						}
					}
				}
				return "";
			}
			catch (Win32Exception ex)
			{
				// Win32 errors go to standard error instead of the log.
				Console.Error.WriteLine("ERROR:GetConnectedWifiNetworkBSSID():" + ex.Message);
			}
			catch (Exception ex)
			{
				LogHelper.LogError(ex);
			}
			return null;
		}

        public static WifiNetwork[] ScanWifiNetworks()
        {
            try
            {
                var wifiNetworks = new List<WifiNetwork>();
                using (var client = new WlanClient())
                {
                    foreach (WlanClient.WlanInterface wlanIface in client.Interfaces)
                    {
                        try
                        {
                            // Stays "" when the interface isn't connected or its BSSID can't be
                            // read.
                            var connectedNetworkBSSID = "";
                            try
                            {
                                if(wlanIface.InterfaceState ==  Wlan.WlanInterfaceState.Connected)
                                {
                                    connectedNetworkBSSID = GetBSSID(wlanIface.CurrentConnection.wlanAssociationAttributes.dot11Bssid);
                                }
                            }
                            catch (Exception ex)
                            {
                                connectedNetworkBSSID = "";
                                LogHelper.LogError(ex);
                            }

                            // The available-network list supplies auth and cipher per SSID. The
                            // BSS list supplies the per-access-point entries that become output
                            // rows.
                            var availableNetworks = wlanIface.GetAvailableNetworkList(0);
                            var networksBSS = wlanIface.GetNetworkBssList();

                            LogHelper.LogMessage("NetworksAvailable: " + availableNetworks.Length);
                            var networkBssAuthTypes = new Dictionary<string, string>();
                            foreach (var availableNetwork in availableNetworks)
                            {
                                var ssid = GetSSID(availableNetwork.dot11Ssid);
                                // Only the first entry for each SSID is kept. The value looks like
                                // "[auth][cipher]".
                                if (!networkBssAuthTypes.ContainsKey(ssid))
                                {
                                    networkBssAuthTypes.Add(ssid, "[" + availableNetwork.dot11DefaultAuthAlgorithm + "]" + "[" + availableNetwork.dot11DefaultCipherAlgorithm + "]");
                                }
                            }
                            LogHelper.LogMessage("NetworksBSS: " + networksBSS.Length);
                            foreach (var network in networksBSS)
                            {
                                // Inside this try, a failing BSS entry is logged and skipped
                                // without losing the others.
                                try
                                {
                                    var ssid = GetSSID(network.dot11Ssid);
                                    var bssid = GetBSSID(network.dot11Bssid);
                                    var auth = "";

                                    // TryGetValue leaves auth null when the SSID is missing, so
                                    // the next line normalizes it to "".
                                    networkBssAuthTypes.TryGetValue(ssid, out auth);
                                    if (string.IsNullOrEmpty(auth))
                                        auth = "";

                                    // IsConnected compares formatted BSSID strings, so both sides
                                    // must come from GetBSSID.
                                    wifiNetworks.Add(new WifiNetwork
                                                         {
                                                             SSID = ssid,
                                                             BSSID = bssid,
                                                             RSSI = network.rssi,
                                                             IsConnected = (bssid == connectedNetworkBSSID),
                                                             Authentication = auth
                                                         });
                                }
                                catch (Exception ex)
                                {
                                    LogHelper.LogError(ex);
                                }
                            }
                        }
                        catch (Win32Exception winEx)
                        {
                            LogHelper.LogError(winEx, false);
                        }
                        catch (Exception ex)
                        {
                            LogHelper.LogError(ex);
                        }
                    }
                }
                // Can be an empty array when no interfaces or no BSS entries exist, unlike the
                // null returned on outer failure.
                return wifiNetworks.ToArray();
            }
            catch (Win32Exception winEx)
            {
                // Only this native error code is written to standard error. Any other Win32 error
                // is logged.
                if (winEx.NativeErrorCode == 1062)
                {
                    Console.Error.WriteLine("ERROR:ScanWifiNetworks():" + winEx.Message);
                }
                else
                {
                    LogHelper.LogError(winEx, false);
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex);
            }
            return null;
        }
    }
}
