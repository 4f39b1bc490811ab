/*
 * Runs the console program with /wifiOnly against an access-point file and checks the printed
 * network counts and one line per access point. It then checks that, without a readable file,
 * nothing is printed and the SpeedTest registry value set beforehand is still there.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace RallaRix.Tests
{
    public class ConsoleTests
    {
        [Fact]
        public void WifiOnlyPrintsOneLinePerAccessPointAndLeavesTheRegistry()
        {
            string file = Path.GetTempFileName();
            // The first line's lower-case BSSID is expected back in upper case, and only that line
            // carries the connected field, so only it prints IsConnected=True.
            File.WriteAllLines(file, new[] { "HomeNet;00:1a:2b:3c:4d:5e;-45;RSNA_PSK;CCMP;connected", "Cafe;66:77:88:99:AA:BB;-70;Open;None" });
            TestUtil.Registry("SpeedTest", "RUN|kept");
            try
            {
                Environment.SetEnvironmentVariable("MANAGEDWIFI_FILE", file);
                string[] lines = TestUtil.RunMain("RallaRixConsole", "/wifiOnly", "/L").Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(new[] { "NetworksAvailable: 2", "NetworksBSS: 2",
                    "SSID=HomeNet|BSSID=00:1A:2B:3C:4D:5E|RSSI=-45|IsConnected=True|Authentication=[RSNA_PSK][CCMP]",
                    "SSID=Cafe|BSSID=66:77:88:99:AA:BB|RSSI=-70|IsConnected=False|Authentication=[Open][None]" }, lines);

                // A path that does not exist gives the Wi-Fi stub no wireless interface at all.
                Environment.SetEnvironmentVariable("MANAGEDWIFI_FILE", file + ".missing");
                Assert.Equal("", TestUtil.RunMain("RallaRixConsole", "/wifiOnly"));
                Assert.Equal("RUN|kept", TestUtil.Registry("SpeedTest"));
            }
            finally
            {
                // Clearing the variable keeps later tests in this process from reading this file.
                Environment.SetEnvironmentVariable("MANAGEDWIFI_FILE", null);
                TestUtil.Registry("SpeedTest", "");
                File.Delete(file);
            }
        }
    }
}
