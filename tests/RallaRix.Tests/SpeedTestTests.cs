using System.Diagnostics;
using Microsoft.Win32;
using Xunit;

namespace RallaRix.Tests
{
    public class SpeedTestTests
    {
        internal static string RunConsole()
        {
            using (Process console = TestUtil.StartMono(TestUtil.Built("001_RallaRixConsole", "RallaRixConsole.exe")))
            {
                string output = console.StandardOutput.ReadToEnd();
                console.WaitForExit();
                Assert.Equal(0, console.ExitCode);
                return output;
            }
        }

        [Fact]
        public void RequestedTestRunsOnThePreferredServerAndSavesTheResult()
        {
            Process server = TestUtil.StartMono(TestUtil.Built("stubs/SpeedtestServer", "SpeedtestServer.exe"));
            try
            {
                TestUtil.WaitForLine(server, "SpeedtestServer ready");
                TestUtil.Registry("SpeedTest", "RUN|127.0.0.2");
                string output = RunConsole();

                Assert.Contains("Preferred server was found.", output);
                Assert.Equal("Done", TestUtil.Registry("ST_Status"));
                Assert.Equal("127.0.0.2", TestUtil.Registry("ST_Server"));
                Assert.Equal("100", TestUtil.Registry("ST_Progress"));
                Assert.Equal("GB;London;127.0.0.1|DE;Berlin;127.0.0.2|", TestUtil.Registry("ST_AvailableServers"));
                string download = (string)TestUtil.Registry("LastDownload");
                string upload = (string)TestUtil.Registry("LastUpload");
                Assert.True(long.Parse(download) > 0 && long.Parse(upload) > 0);
                Assert.NotNull(TestUtil.Registry("ST_TimeStamp"));
                // Preferred server: client 31; no Wi-Fi and no measured interface: type 1 (unknown).
                TestUtil.WaitForLine(server, "SaveTakenTest: server=127.0.0.2 id=2 ping=" + TestUtil.Registry("ST_Ping") +
                    " download=" + download + " upload=" + upload + " client=31 connectionType=1", 5000);
                Assert.Contains("Test skipped.", RunConsole());
            }
            finally
            {
                if (!server.HasExited)
                    server.Kill();
            }

            TestUtil.Registry("SpeedTest", "RUN");
            Assert.Contains("Test has finished.", RunConsole());
            Assert.Equal("Error", TestUtil.Registry("ST_Status"));
        }

        [Fact]
        public void SetRegistryValueWithoutAKeyWritesNothing()
        {
            SpeedCheck.SetRegistryValue(null, "ST_Status", "x", true);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\RallaRixTest"))
            {
                SpeedCheck.SetRegistryValue(key, "ST_Status", "Ping");
                Assert.Equal("Ping", key.GetValue("ST_Status"));
            }
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\RallaRixTest");
        }
    }
}
