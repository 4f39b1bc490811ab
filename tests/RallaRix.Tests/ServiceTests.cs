using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using RallaRixService;
using Xunit;

namespace RallaRix.Tests
{
    /// <summary>
    /// RallaRixService under mono-service, logged in to the Prosody that .ci/run starts.
    /// </summary>
    sealed class RunningService : IDisposable
    {
        static readonly string LogFile = TestUtil.Built("003_RallaRixService", "RallaRix.log");
        readonly long logStart = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
        readonly string lockFile = Path.Combine(Path.GetTempPath(), "RallaRixService-" + Guid.NewGuid().ToString("N") + ".lock");

        public RunningService(string wifiFile = null)
        {
            string exe = TestUtil.Built("003_RallaRixService", "RallaRixService.exe");
            var info = new ProcessStartInfo("mono-service", "-l:" + lockFile + " -d:" + Path.GetDirectoryName(exe) + " RallaRixService.exe") { UseShellExecute = false };
            info.EnvironmentVariables["MANAGEDWIFI_FILE"] = wifiFile ?? "";
            Process.Start(info).WaitForExit();
            WaitForLog("XMPP: presence");
        }

        public string Log
        {
            get
            {
                using (var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    stream.Position = logStart;
                    return new StreamReader(stream).ReadToEnd();
                }
            }
        }

        public string WaitForLog(string text, int timeoutMs = 30000)
        {
            for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < timeoutMs; Thread.Sleep(200))
            {
                if (File.Exists(LogFile) && Log.Contains(text))
                    return Log;
            }
            throw new TimeoutException("No '" + text + "' in the service log: " + (File.Exists(LogFile) ? Log : ""));
        }

        public static string Command(string command)
        {
            using (Process controller = TestUtil.StartMono(TestUtil.Built("stubs/ProbeController", "ProbeController.exe"), "\"" + command + "\" 60"))
            {
                string reply = controller.StandardOutput.ReadToEnd();
                controller.WaitForExit();
                return reply.TrimEnd('\n');
            }
        }

        public void Dispose()
        {
            if (File.Exists(lockFile))
                Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
            WaitForLog("RallaRixService stopping");
            for (int i = 0; i < 50 && File.Exists(lockFile); i++)
                Thread.Sleep(200);
        }
    }

    public class ServiceTests
    {
        [Fact]
        public void ServiceLogsInSendsItsPresenceAndSavesTheQualityItMeasured()
        {
            TestUtil.Registry("ProbeQuality", "");
            string log;
            using (var service = new RunningService())
            {
                log = service.WaitForLog("QUALITY: ping");
                // Mono writes registry changes to its files a few seconds after they are made.
                Thread.Sleep(4000);
                Assert.Matches(@"XMPP: presence version=1\.0\.0\.0&dotnet=[^&]*&pqt=[\d.]+\|[\d.]+\|\d+&pqw=", log);
            }
            long ping = long.Parse(log.Split(new[] { "QUALITY: ping " }, StringSplitOptions.None)[1].Split('\n')[0]);
            Assert.Matches("^" + ping + @"#\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\|$", (string)TestUtil.Registry("ProbeQuality"));
        }

        [Fact]
        public void CommandsSentOverXmppAreRunAndAnswered()
        {
            string wifiFile = Path.GetTempFileName();
            File.WriteAllText(wifiFile, "HomeNet;00:1a:2b:3c:4d:5e;-45;RSNA_PSK;CCMP;connected\n");
            var web = new HttpListener();
            web.Prefixes.Add("http://127.0.0.1:8094/");
            web.Start();
            var tcp6 = new System.Net.Sockets.TcpListener(IPAddress.IPv6Loopback, 0);
            tcp6.Start();
            new Thread(() =>
            {
                while (web.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = web.GetContext();
                        byte[] page = Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath == "/" ? "<html><img src=\"logo.png\"></html>" : "png");
                        context.Response.OutputStream.Write(page, 0, page.Length);
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
            try
            {
                using (new RunningService(wifiFile))
                {
                    Assert.Matches(@"^\|ip=127\.0\.0\.1\|hostname=localhost\|result=\d+,\d+\|packetStats=2,2,0,0\|rttStats=", RunningService.Command("PING|host=localhost|count=2|sleep=0"));
                    Assert.Matches(@"^\|ip=::1\|result=\d+\|packetStats=1,1,0,0\|", RunningService.Command("TCPPING|host=::1|count=1|port=" + ((IPEndPoint)tcp6.LocalEndpoint).Port));
                    Assert.Matches(@"^\|code=200\|length=33\|total=\d+\|urls=http://127\.0\.0\.1:8094/§http://127\.0\.0\.1:8094/logo\.png\|dns=127\.0\.0\.1\|HARs=\{""log"".*logo\.png",
                        RunningService.Command("PAGELOAD|url=http://127.0.0.1:8094/|getURLs=True|resolveDNS=True|getHAR=True"));
                    Assert.Matches(@"^(\|code=200\|time=\d+\|headers=Server:[^|]*){2}$", RunningService.Command("HTTPGET|url=http://127.0.0.1:8094/|count=2"));
                    Assert.Equal("SSID=HomeNet|BSSID=00:1A:2B:3C:4D:5E|RSSI=-45|IsConnected=True|Authentication=[RSNA_PSK][CCMP]", RunningService.Command("WIFI"));
                    Assert.Equal("|ERROR:unknown command NOPE", RunningService.Command("NOPE|host=localhost"));
                }
            }
            finally
            {
                web.Stop();
                tcp6.Stop();
                File.Delete(wifiFile);
            }
        }

        [Fact]
        public void InstallAndOtherArgumentsOnlyLog()
        {
            Assert.Contains("ERROR:System.NotImplementedException", TestUtil.RunMain("RallaRixService", "--install"));
            Assert.Contains("RallaRixService v1.0.0.0", TestUtil.RunMain("RallaRixService", "--version"));
        }
    }

    public class ServiceRuleTests
    {
        static ProbeQualityManager Manager(params (long ping, TimeSpan age)[] samples)
        {
            var manager = new ProbeQualityManager();
            var data = (System.Collections.Generic.List<ProbeQualityData>)typeof(ProbeQualityManager).GetField("Data", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);
            data.AddRange(samples.Select(s => new ProbeQualityData { Ping = s.ping, Timestamp = DateTime.UtcNow - s.age }));
            manager.RecalculateData();
            return manager;
        }

        [Fact]
        public void QualityIsAveragedPerDayWeekAndMonthAndOldSamplesArePruned()
        {
            ProbeQualityManager manager = Manager((100, TimeSpan.FromDays(40)), (30, TimeSpan.FromDays(20)), (20, TimeSpan.FromDays(3)),
                (-1, TimeSpan.FromHours(2)), (10, TimeSpan.FromHours(1)), (20, TimeSpan.FromMinutes(1)));
            // Day: 10, 20 and one -1 of 3; week: 20, 10, 20 and one -1 of 4; month: 30, 20, 10, 20 and one -1 of 5.
            Assert.Equal("&pqt=15|5|33&pqw=16.67|4.71|25&pqm=20|7.07|20", manager.ResultString);
            Assert.Equal("&pqt=0|0|0&pqw=0|0|0&pqm=0|0|0", Manager((-1, TimeSpan.Zero)).ResultString);
        }

        [Fact]
        public void CommandsTakeTheirKeysByParameterNameAndDefaultsForTheRest()
        {
            var service = new SCService();
            Assert.Equal("|ERROR:host NULL or EMPTY", service.RunCommand("PING|count=1"));
            Assert.Equal("|ERROR:unknown command FOO", service.RunCommand("FOO|host=localhost"));
            Assert.Matches(@"^\|ip=127\.0\.0\.1\|result=\d+,\d+\|packetStats=2,2,0,0", service.RunCommand("PING|host=127.0.0.1|count=2|sleep=0"));
            Assert.Equal("", service.RunCommand("DNS|host=localhost|ipv4only=true|ipv6only=true"));
            Assert.StartsWith("|ERROR:", service.RunCommand("PING|host=127.0.0.1|count=many"));
        }

        [Fact]
        public void AnUpdateIsAvailableOnlyForAHigherVersion()
        {
            MethodInfo isUpdateAvailable = typeof(SCService).Assembly.GetType("RallaRixService.Program").GetMethod("IsUpdateAvailable");
            Assert.True((bool)isUpdateAvailable.Invoke(null, new object[] { "1.0.0.1" }));
            Assert.False((bool)isUpdateAvailable.Invoke(null, new object[] { "1.0.0.0" }));
            Assert.False((bool)isUpdateAvailable.Invoke(null, new object[] { "0.9" }));
            Assert.False((bool)isUpdateAvailable.Invoke(null, new object[] { "not a version" }));
        }
    }
}
