/*
 * Runs as a Windows service that connects to an XMPP server, takes commands sent as IQs and
 * answers each one with its gzipped text result. OnIq builds the reply and queues the command
 * under a lock. A single worker thread runs the queued commands in arrival order through
 * RunCommand, which picks a helper method by command name and fills its parameters from the
 * command's keys. A timer pings the XMPP host each minute, records the sample, republishes
 * presence and reconnects when the session is down.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Net.NetworkInformation;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using agsXMPP;
using agsXMPP.protocol.client;
using agsXMPP.Xml.Dom;
using RallaRix;

namespace RallaRixService
{
    /// <summary>
    /// The probe: logs in to the XMPP server, runs the commands that arrive as IQs one at a time
    /// and answers each with its zipped result, and measures its own connection quality.
    /// </summary>
    public class SCService : ServiceBase
    {
        private readonly ProbeQualityManager ProbeQualityManager = new ProbeQualityManager();
        /// <summary>
        /// Written by the XMPP event thread and read by the worker. Every access holds its lock,
        /// and the worker also waits on it as the monitor.
        /// </summary>
        private readonly Queue<ProbeCommand> Commands = new Queue<ProbeCommand>();
        private XmppClientConnection Xmpp;
        private Thread Worker;
        private Timer QualityTimer;
        /// <summary>
        /// Set only by StopService. The worker reads it to stop waiting, and the timer reads it so
        /// it does not reconnect.
        /// </summary>
        private bool stopping;
        // Passed by reference to the running command, which stops when it is set.
        private bool cancelCommand;

        public SCService()
        {
            ServiceName = "RallaRixService";
        }

        protected override void OnStart(string[] args)
        {
            Start();
        }

        protected override void OnStop()
        {
            StopService();
        }

        public void Start()
        {
            LogHelper.LogMessage("RallaRixService v" + Program.Version + " starting");
            ProbeQualityManager.LoadData();
            stopping = false;
            // As a background thread it does not keep the process alive. Invariant culture makes
            // number and date formatting in command results the same on every machine.
            Worker = new Thread(RunCommands) { IsBackground = true, CurrentCulture = CultureInfo.InvariantCulture };
            Worker.Start();
            Login();
            // Once at start (after the first login had a moment), then once a minute.
            QualityTimer = new Timer(CheckProbeQuality, null, 5000, 60000);
        }

        public void StopService()
        {
            LogHelper.LogMessage("RallaRixService stopping");
            stopping = true;
            // This also cancels the running command, so helper loops that read the flag end and
            // the worker can reach its stop check.
            cancelCommand = true;
            QualityTimer?.Dispose();
            // Wakes the worker if it is waiting on an empty queue; because stopping is already
            // set, it returns instead of waiting again.
            lock (Commands)
                Monitor.Pulse(Commands);
            // Waits at most 10 s; a command still running after that ends with the background
            // thread when the process exits.
            Worker?.Join(10000);
            ProbeQualityManager.SaveData();
            Xmpp?.Close();
        }

        private void Login()
        {
            var settings = ConfigurationManager.AppSettings;
            // Closes any earlier connection first, so a reconnect from the timer does not leave
            // two sessions delivering IQs to this service.
            Xmpp?.Close();
            // Settings are read again on every login. A missing or non-numeric XmppPort makes
            // int.Parse throw; the timer catches and logs it, but from Start it escapes OnStart.
            Xmpp = new XmppClientConnection
            {
                Server = settings["XmppServer"],
                Port = int.Parse(settings["XmppPort"]),
                Username = settings["XmppUser"],
                Password = settings["XmppPassword"],
                Resource = settings["XmppResource"],
            };
            Xmpp.OnLogin += sender =>
            {
                LogHelper.LogMessage("XMPP: logged in as " + Xmpp.MyJID);
                SendPresence();
            };
            Xmpp.OnIq += OnIq;
            Xmpp.OnAuthError += (sender, e) => LogHelper.LogMessage("XMPP: authentication failed: " + e);
            Xmpp.OnError += (sender, ex) => LogHelper.LogError(ex, false);
            Xmpp.OnClose += sender => LogHelper.LogMessage("XMPP: connection closed");
            LogHelper.LogMessage("XMPP: connecting to " + Xmpp.Server + ":" + Xmpp.Port);
            Xmpp.Open();
        }

        private void SendPresence()
        {
            try
            {
                // ResultString is appended right after the dotnet value, with no separator added
                // here.
                Xmpp.Status = "version=" + Program.Version + "&dotnet=" + Program.DotNetVersion + ProbeQualityManager.ResultString;
                Xmpp.SendMyPresence();
                LogHelper.LogMessage("XMPP: presence " + Xmpp.Status);
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex, false);
            }
        }

        private void OnIq(object sender, IQ iq)
        {
            Element payload = iq.Query;
            // Only get and set IQs with non-empty query text are commands; results, errors and
            // empty queries are dropped without a reply.
            if ((iq.Type != IqType.get && iq.Type != IqType.set) || payload == null || string.IsNullOrEmpty(payload.Value))
                return;
            var command = new ProbeCommand
            {
                From = iq.From,
                Command = payload.Value,
                IqResult = new IQ(IqType.result, iq.To, iq.From) { Id = iq.Id },
            };
            // The reply's query copies the request's tag name and namespace; the worker fills in
            // its text later.
            command.IqResult.Query = new Element(payload.TagName, null, payload.Namespace);
            LogHelper.LogMessage("COMMAND from " + command.From + ": " + command.Command);
            lock (Commands)
            {
                Commands.Enqueue(command);
                Monitor.Pulse(Commands);
            }
        }

        private void RunCommands()
        {
            while (true)
            {
                ProbeCommand command;
                lock (Commands)
                {
                    // A while loop rather than an if, so a wake with nothing queued waits again,
                    // and only stopping ends the wait.
                    while (Commands.Count == 0 && !stopping)
                        Monitor.Wait(Commands);
                    // On stop, commands still in the queue are dropped without a reply.
                    if (stopping)
                        return;
                    command = Commands.Dequeue();
                }
                // Cleared before each command, so the flag can only cancel the command that is
                // running.
                cancelCommand = false;
                string result = RunCommand(command.Command);
                try
                {
                    // The reply is sent even when the result is an "|ERROR:" string; a failure
                    // while zipping or sending is only logged.
                    command.IqResult.Query.Value = GZipHelper.Zip(result);
                    Xmpp.Send(command.IqResult);
                }
                catch (Exception ex)
                {
                    LogHelper.LogError(ex, false);
                }
            }
        }

        /// <summary>
        /// Runs "NAME|key=value|…": each key sets the called method's parameter of that name, and
        /// a missing one takes the parameter's default.
        /// </summary>
        public string RunCommand(string command)
        {
            try
            {
                string[] parts = command.Split('|');
                string name = parts[0];
                var keys = new Dictionary<string, string>();
                foreach (string part in parts.Skip(1))
                {
                    // Splits at the first '=' only, so values may contain '='. A part with no '='
                    // maps to "", and a repeated key keeps its last value. For
                    // "PING|host=example.com", the name is PING and host maps to example.com.
                    string[] pair = part.Split(new[] { '=' }, 2);
                    keys[pair[0]] = pair.Length > 1 ? pair[1] : "";
                }
                bool ie = keys.ContainsKey("browser") && keys["browser"] == "IE";
                // bool.Parse accepts only true or false in any case; any other value throws, and
                // the command returns an ERROR string.
                bool pid = keys.ContainsKey("pid") && bool.Parse(keys["pid"]);
                switch (name)
                {
                    case "PING":
                        // The third argument picks the overload that has a parameter of that name
                        // when the type has several methods with this name.
                        return Call(null, Method(typeof(SpeedtestMT), "GetPing", "host"), keys);
                    case "TCPPING":
                        return Call(null, Method(typeof(SpeedtestMT), "GetTCPPing", "host"), keys);
                    case "ROUTERPING":
                        return Call(null, Method(typeof(SpeedtestMT), "GetRouterPing"), keys);
                    case "TRACEROUTE":
                        return Call(null, Method(typeof(SpeedtestMT), "GetTraceRoute"), keys);
                    case "TRACEROUTEHOPS":
                        return Call(null, Method(typeof(SpeedtestMT), "GetTraceRouteHops"), keys);
                    case "DNS":
                        return Call(null, Method(typeof(SpeedtestMT), "GetHostAddresses"), keys);
                    case "TCPCONNECT":
                        return Call(null, Method(typeof(Utils), "GetTCPConnectionTime", "url"), keys);
                    case "HTTPGET":
                        return Call(null, Method(typeof(HttpHelper), "SendGETRequest"), keys);
                    case "PAGELOAD":
                    case "PAGELOADFULL":
                        // Overrides any full key the sender gave, so a parameter named full gets
                        // True only for PAGELOADFULL.
                        keys["full"] = (name == "PAGELOADFULL").ToString();
                        return ie ? Call(new WebBrowserHelper(), Method(typeof(WebBrowserHelper), "GetPageLoadTimeIE"), keys)
                            : Call(null, Method(typeof(CefSharpHelper), "GetPageLoadTimeCEF"), keys);
                    case "PAGELOADWPT":
                        return ie ? Call(new WebBrowserHelper(), Method(typeof(WebBrowserHelper), "GetPageLoadTimeWPTIE"), keys)
                            : Call(null, Method(typeof(CefSharpHelper), "GetPageLoadTimeWPTCEF"), keys);
                    case "PAGELOADIPS":
                        // Page IP lookups always use the IE helper; pid=true selects the variant
                        // whose name contains PID.
                        return Call(new WebBrowserHelper(), Method(typeof(WebBrowserHelper), pid ? "GetPageLoadIPsPIDIE" : "GetPageLoadIPsIE"), keys);
                    case "WIFI":
                        WifiNetwork[] networks = WifiHelper.ScanWifiNetworks();
                        return networks == null ? "" : string.Join("\n", networks.Select(n => n.ToString()));
                    case "BSSID":
                        return WifiHelper.GetConnectedWifiNetworkBSSID() ?? "";
                    case "MONITOR":
                        return Utils.GetMonitorResolution();
                    default:
                        return "|ERROR:unknown command " + name;
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex, false);
                // Parse, conversion, lookup and call failures all become one ERROR field. A
                // helper's own exception arrives here unwrapped, because the compiled delegate is
                // called directly.
                return "|ERROR:" + ex.Message;
            }
        }

        /// <summary>
        /// The public method of that name, or the overload that has a parameter named parameterName.
        /// </summary>
        private static MethodInfo Method(Type type, string name, string parameterName = null)
        {
            // First throws when nothing matches, and RunCommand turns that into an ERROR reply;
            // among several matches, the first in GetMethods order wins.
            return type.GetMethods().First(m => m.Name == name && (parameterName == null || m.GetParameters().Any(p => p.Name == parameterName)));
        }

        /// <summary>
        /// Calls method with the service's cancelCommand flag by reference, the command's keys as
        /// arguments and a result string; gives its return value, or the result with any HARs text.
        /// </summary>
        private string Call(object target, MethodInfo method, Dictionary<string, string> keys)
        {
            // result and HARs are block-local variables bound to parameters with those names, so
            // by-ref parameters write into them.
            ParameterExpression result = Expression.Variable(typeof(string), "result");
            ParameterExpression hars = Expression.Variable(typeof(string), "HARs");
            var arguments = method.GetParameters().Select(p =>
            {
                Type type = p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType;
                // Binding the field itself, not a copy of its value, lets a by-ref parameter see
                // StopService set the flag while the method runs.
                if (p.Name == "cancelCommand")
                    return Expression.Field(Expression.Constant(this), "cancelCommand");
                if (p.Name == "result")
                    return result;
                if (p.Name == "HARs")
                    return hars;
                // Other parameters take the key of the same name, converted with invariant
                // culture, so "5000" becomes an int and "0.5" a double. Absent keys use the
                // declared default, or else zero or null.
                object value = keys.ContainsKey(p.Name) ? Convert.ChangeType(keys[p.Name], type, CultureInfo.InvariantCulture)
                    : p.HasDefaultValue ? p.DefaultValue
                    : type.IsValueType ? Activator.CreateInstance(type) : null;
                return (Expression)Expression.Constant(value, type);
            });
            Expression call = Expression.Call(target == null ? null : Expression.Constant(target), method, arguments);
            // A string-returning method gives its own value. Otherwise the result variable is
            // used, with "|" and HARs appended when HARs is not empty: "time=1200" with HARs "x"
            // gives "time=1200|x".
            Expression body = method.ReturnType == typeof(string) ? call
                : Expression.Block(call, Expression.Condition(Expression.Equal(hars, Expression.Constant("")), result,
                    Expression.Call(typeof(string).GetMethod("Concat", new[] { typeof(string), typeof(string), typeof(string) }), result, Expression.Constant("|"), hars)));
            // Both variables start as "" so the comparison and concatenation work when the method
            // never assigns them.
            body = Expression.Block(new[] { result, hars }, Expression.Assign(result, Expression.Constant("")), Expression.Assign(hars, Expression.Constant("")), body);
            // The expression is compiled again for every command, and a null return becomes "".
            return Expression.Lambda<Func<string>>(body).Compile()() ?? "";
        }

        /// <summary>
        /// Pings the XMPP server host and adds the round trip as a quality sample (-1 when the ping
        /// fails or the connection is down, and then logs in again), then saves the data and sends
        /// the presence with the new quality string.
        /// </summary>
        private void CheckProbeQuality(object state)
        {
            try
            {
                long ping = -1;
                // Pings only while the session is up, so a dropped connection is recorded as a
                // failed sample at once.
                if (Xmpp != null && Xmpp.XmppConnectionState == XmppConnectionState.SessionStarted)
                {
                    // A host name that does not resolve makes Send throw, so no sample is added;
                    // the catch below logs it.
                    PingReply reply = new Ping().Send(Xmpp.Server, 5000);
                    if (reply.Status == IPStatus.Success)
                        ping = reply.RoundtripTime;
                }
                LogHelper.LogMessage("QUALITY: ping " + ping);
                ProbeQualityManager.AddData(ping);
                ProbeQualityManager.RecalculateData();
                ProbeQualityManager.SaveData();
                // Logs in again only when the session is down, not when a live session merely
                // missed a ping, and never during shutdown; otherwise presence republishes the new
                // quality string.
                if (ping == -1 && !stopping && (Xmpp == null || Xmpp.XmppConnectionState != XmppConnectionState.SessionStarted))
                    Login();
                else
                    SendPresence();
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex, false);
            }
        }
    }
}
