using System;
using System.Globalization;
using Microsoft.Win32;

namespace RallaRix
{
    /// <summary>
    /// Runs the speed test that the console was asked for and reports its progress in the
    /// registry key that the console opened.
    /// </summary>
    public static class SpeedCheck
    {
        public static void SetRegistryValue(RegistryKey regKey, string name, string value)
        {
            SetRegistryValue(regKey, name, value, true);
        }

        public static void SetRegistryValue(RegistryKey regKey, string name, string value, bool log)
        {
            try
            {
                if (regKey == null)
                    return;
                regKey.SetValue(name, value, RegistryValueKind.String);
                if (log)
                    LogHelper.LogMessage("REG: " + name + " = " + value);
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex, false);
            }
        }

        /// <summary>
        /// IPv6, FiveGHz and IgnoreCache are the console's /L, /S and /SL switches; no test step
        /// takes them yet.
        /// </summary>
        public static void Start(bool IPv6, bool FiveGHz, bool IgnoreCache, string preferredServer, RegistryKey regKey)
        {
            string status = "Error";
            try
            {
                WifiNetwork[] wifiNetworks = WifiHelper.ScanWifiNetworks();
                int clientID = 30;
                var server = ServerHelper.GetNearestServer("", 0, 0, 3, regKey, preferredServer, ref clientID);
                if (server != null)
                {
                    SetRegistryValue(regKey, "ST_Server", server.Domain);
                    var speedTest = new SpeedtestMT();
                    if (speedTest.RunSpeedTest(server, regKey, 4, 10) &&
                        ServerHelper.SendResults(regKey, null, speedTest, server, wifiNetworks, clientID))
                        status = "Done";
                }
                else
                    LogHelper.LogMessage("ERROR: no test server was found");
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex, false);
            }
            SetRegistryValue(regKey, "ST_Status", status);
            SetRegistryValue(regKey, "ST_TimeStamp", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        }
    }
}
