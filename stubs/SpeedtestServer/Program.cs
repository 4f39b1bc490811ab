// Stand-in for the maker's speed-test services, all on this machine at the addresses in
// SpeedtestServer.exe.config: the server-list service (IServers, servers from servers.txt), the
// results service (ITakenTests.SaveTakenTest prints what it received) and the test server
// (GET random<N>.jpg streams N x 100 MB, POST upload.<script> reads the whole body).
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Threading;
using RallaRix.wsServers;
using RallaRix.wsTakenTests;
using Server = RallaRix.wsServers.Server;
using User = RallaRix.wsServers.User;

namespace SpeedtestServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    class ServersService : IServers
    {
        public Server[] GetServers(User userObject)
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["ServersFile"]);
            return File.ReadAllLines(file).Where(l => l.Trim() != "" && !l.StartsWith("#")).Select(l => l.Split(';')).Select(f => new Server
            {
                Id = int.Parse(f[0]), Domain = f[1], Scheme = f[2], DownloadFolderPath = f[3], UploadFolderPath = f[4], Script = f[5],
                Location = new RallaRix.wsServers.Location { CountryCode = f[6], City = f[7] }
            }).ToArray();
        }

        public Server[] GetServersForUser(User value) { return GetServers(value); }
        public Server[] GetAllServers() { return GetServers(null); }
        public Server[] ServersForUser(User value) { return GetServers(value); }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    class TakenTestsService : ITakenTests
    {
        public TakenTestSaved SaveTakenTest(TakenTest value)
        {
            Console.WriteLine("SaveTakenTest: server=" + value.Server.Domain + " id=" + value.Server.Id + " ping=" + value.Ping.time +
                " download=" + value.Download.speedInKbps + " upload=" + value.Upload.speedInKbps + " client=" + value.User.Client.Id +
                " connectionType=" + value.User.Location.Network.ConnectionTypeID);
            return new TakenTestSaved();
        }

        public TakenTest GetTakenTestTemplate() { throw new NotSupportedException(); }
        public PingTest GetPingTest(PingTest pingTest) { throw new NotSupportedException(); }
        public GetTakenTestCallback GetTakenTest(int takenTestID) { throw new NotSupportedException(); }
        public TakenTestProviderChanged UpdateProvider(TakenTest takenTest, InternetServiceProvider provider) { throw new NotSupportedException(); }
        public TakenTestFiltered Filter(TakenTestFilter filter1) { throw new NotSupportedException(); }
        public TakenTestUpdated UpdateTakenTest(TakenTest takenTest) { throw new NotSupportedException(); }
        public ResultShared ShareResult(TakenTest takenTest, string emailTo) { throw new NotSupportedException(); }
        public Stream GetReport(DateTime dateFrom, DateTime dateTo, int userID, int pin, int siteID) { throw new NotSupportedException(); }
        public TakenTestLogSent SendTakenTestLog(string log, TakenTest takenTest, string[] customRecipients, string customSubject) { throw new NotSupportedException(); }
        public DebugMessageSent SendDebugMessage(string value, string[] customRecipients, string customSubject) { throw new NotSupportedException(); }
    }

    static class Program
    {
        static void Main()
        {
            var servers = new ServiceHost(new ServersService());
            servers.AddServiceEndpoint(typeof(IServers), new BasicHttpBinding(), ConfigurationManager.AppSettings["ServersAddress"]);
            servers.Open();
            var takenTests = new ServiceHost(new TakenTestsService());
            takenTests.AddServiceEndpoint(typeof(ITakenTests), new BasicHttpBinding(), ConfigurationManager.AppSettings["TakenTestsAddress"]);
            takenTests.Open();

            var listener = new HttpListener();
            listener.Prefixes.Add(ConfigurationManager.AppSettings["TestServerPrefix"]);
            listener.Start();
            Console.WriteLine("SpeedtestServer ready");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        static void Serve(HttpListenerContext context)
        {
            try
            {
                string name = context.Request.Url.Segments.Last();
                byte[] buffer = new byte[65536];
                if (context.Request.HttpMethod == "GET" && name.StartsWith("random") && name.EndsWith(".jpg"))
                {
                    new Random().NextBytes(buffer);
                    long size = long.Parse(name.Substring(6, name.Length - 10)) * 100 * 1024 * 1024;
                    context.Response.ContentType = "image/jpeg";
                    context.Response.ContentLength64 = size;
                    for (long sent = 0; sent < size; sent += buffer.Length)
                        context.Response.OutputStream.Write(buffer, 0, (int)Math.Min(buffer.Length, size - sent));
                }
                else if (context.Request.HttpMethod == "POST" && name.StartsWith("upload."))
                {
                    long received = 0;
                    int read;
                    while ((read = context.Request.InputStream.Read(buffer, 0, buffer.Length)) > 0)
                        received += read;
                    byte[] answer = System.Text.Encoding.ASCII.GetBytes("size=" + received);
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                }
                else
                    context.Response.StatusCode = 404;
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client stops a transfer by closing its connection when its test time is over.
                context.Response.Abort();
            }
        }
    }
}
