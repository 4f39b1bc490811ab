// Stand-in for the maker's server that commands the probes: logs in to the XMPP server with the
// account in ProbeController.exe.config, sends one command as an IQ to the probe, and prints the
// unzipped reply. Usage: ProbeController.exe "PING|host=localhost|count=2" [timeout seconds]
using System;
using System.Configuration;
using System.Threading;
using agsXMPP;
using agsXMPP.protocol.client;
using agsXMPP.Xml.Dom;
using RallaRix;

namespace ProbeController
{
    static class Program
    {
        static int Main(string[] args)
        {
            var settings = ConfigurationManager.AppSettings;
            int timeout = args.Length > 1 ? int.Parse(args[1]) : 120;
            var done = new ManualResetEvent(false);
            string reply = null;
            var xmpp = new XmppClientConnection
            {
                Server = settings["XmppServer"],
                Port = int.Parse(settings["XmppPort"]),
                Username = settings["XmppUser"],
                Password = settings["XmppPassword"],
                Resource = "controller",
            };
            var iq = new IQ(IqType.get, null, new Jid(settings["Probe"])) { Id = Guid.NewGuid().ToString("N") };
            iq.Query = new Element("query", args[0], "urn:rallarix:probe");
            xmpp.OnLogin += sender => xmpp.Send(iq);
            xmpp.OnIq += (sender, answer) =>
            {
                if (answer.Id != iq.Id)
                    return;
                reply = answer.Type == IqType.result ? GZipHelper.UnZip(answer.Query.Value) : "ERROR:" + answer;
                done.Set();
            };
            xmpp.OnAuthError += (sender, e) => done.Set();
            xmpp.OnError += (sender, ex) => { Console.Error.WriteLine("ERROR:" + ex.Message); done.Set(); };
            xmpp.Open();
            bool answered = done.WaitOne(timeout * 1000) && reply != null;
            xmpp.Close();
            Console.WriteLine(answered ? reply : "ERROR:no reply");
            return answered ? 0 : 1;
        }
    }
}
