/*
 * Runs a single speed test when a request has been left in the registry, or lists nearby Wi-Fi
 * networks when asked. Command-line switches are read first; then the request value and earlier
 * results under the machine-wide key are read and cleared. The switches and the open key are
 * passed to SpeedCheck.Start, and any exception is logged rather than rethrown.
 */
using Microsoft.Win32;
using RallaRix;
using System;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace RallaRixConsole
{
    class Program
    {
        static void Main(string[] args)
        {
            // Invariant culture keeps number and date formatting the same whatever the machine's
            // regional settings.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;

            bool IPv6 = false;
            bool FiveGHz = false;
            bool IgnoreCache = false;
            if (args != null && args.Length > 0)
            {
                // This switch only logs the scan results and returns, without touching the
                // registry or running a test.
                if (args.Contains("/wifiOnly"))
                {
                    WifiNetwork[] wifiNetworks = WifiHelper.ScanWifiNetworks();
                    if (wifiNetworks != null)
                    {
                        foreach (WifiNetwork wifiNetwork in wifiNetworks)
                        {
                            LogHelper.LogMessage(wifiNetwork.ToString());
                        }
                    }
                    return;
                }
                IPv6 = args.Contains("/L");
                FiveGHz = args.Contains("/S");
                // Matching is exact and case-sensitive per argument, so "/SL" alone sets neither
                // "/S" nor "/L".
                IgnoreCache = args.Contains("/SL");
            }
            try
            {
                string speedTest = "";

                // A missing key gives null, leaving speedTest empty so the test is skipped.
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Rallarix Limited\\PC Speed Up", true))
                {
                    if (rk != null)
                    {
                        speedTest = (string)rk.GetValue("SpeedTest", "");
                        // Clearing the request and old results before the run stops a stale
                        // request from repeating on the next launch; false means a missing value
                        // isn't an error.
                        rk.DeleteValue("SpeedTest", false);
                        rk.DeleteValue("ST_Server", false);
                        rk.DeleteValue("ST_AvailableServers", false);
                        rk.DeleteValue("ST_Ping", false);
                        rk.DeleteValue("ST_Download", false);
                        rk.DeleteValue("ST_Upload", false);
                        rk.DeleteValue("ST_Progress", false);
                        rk.DeleteValue("ST_Status", false);
                        rk.DeleteValue("ST_TimeStamp", false);
                    }
                    if (speedTest.StartsWith("RUN"))
                    {
                        // "RUN|abc" splits into two parts and passes "abc"; "RUN" or "RUN|a|b"
                        // pass an empty string. The key stays open until the test returns.
                        string[] parts = speedTest.Split('|');
                        LogHelper.LogMessage("Starting test...");
                        SpeedCheck.Start(IPv6, FiveGHz, IgnoreCache, parts.Length == 2 ? parts[1] : "", rk);
                        LogHelper.LogMessage("Test has finished.");
                    }
                    else
                    {
                        LogHelper.LogMessage("Test skipped.");
                    }
                }
            }
            catch (Exception ex) { LogHelper.LogError(ex, true); }
        }
    }
}
