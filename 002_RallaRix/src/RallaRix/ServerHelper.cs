/*
 * Picks a speed-test server and reports a finished test to remote web services. GetNearestServer
 * asks the servers service for a list, records it in the registry, then starts one GetPingTime
 * thread per candidate server. Each thread writes its average round-trip time into a shared
 * dictionary under a static lock, and the caller waits for all threads before choosing the lowest
 * average. SendResults takes the server chosen there and the client ID it set, and builds the
 * result record from the speed test, location and Wi-Fi data. It stores the headline figures in
 * the registry, saves the record through the taken-tests service, and then posts a second text
 * summary over HTTP.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Microsoft.Win32;
using RallaRix.wsServers;
using Server = RallaRix.wsServers.Server;

namespace RallaRix
{
    /// <summary>
    /// Holds only static members, so all state between calls is passed in as arguments or through
    /// the shared ping dictionary.
    /// </summary>
    public class ServerHelper
    {
        /// <summary>
        /// Guards writes from ping threads into the dictionary they share. It is static, so it is
        /// shared by every call to GetNearestServer.
        /// </summary>
        private static object oLock = new object();

        /// <summary>
        /// Thread entry point that takes a boxed PingParameter. It pings the server Count times,
        /// one second apart, and stores the mean of the successful round trips in Pings. For
        /// example, replies of 20, 30 and 40 ms store 30. If no reply succeeds, nothing is written,
        /// so the entry keeps the -1 that the caller put there.
        /// </summary>
        private static void GetPingTime(object data)
        {
            try
            {
                // A null argument ends the thread without touching the dictionary.
                if (data == null)
                    return;

                var parameter = (PingParameter)data;
                Server server = parameter.Server;
                int count = parameter.Count;

                var ping = new System.Net.NetworkInformation.Ping();

                // The fallback is written onto the shared Server object itself, so later code that
                // reads this server also sees the substituted domain.
                if (string.IsNullOrEmpty(server.Domain))
                    server.Domain = "downloads.testserver.example";

                var values = new List<long>();

                for (int i = 0; i < count; i++)
                {
                    System.Net.NetworkInformation.PingReply reply = ping.Send(server.Domain);
                    if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                    {
                        values.Add(reply.RoundtripTime);
                        LogHelper.LogMessage("PING: " + server.Domain + " = " + reply.RoundtripTime);
                    }

                    // Spaces the probes one second apart. A run of Count pings therefore takes at
                    // least Count seconds, but the threads run in parallel.
                    Thread.Sleep(1000);
                }
                ping.Dispose();

                // Writes only when at least one reply succeeded, since Average throws on an empty
                // list.
                if (values.Count > 0)
                {
                    lock (oLock)
                        parameter.Pings[server] = values.Average();
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a DNS error from Send, is only logged. That server then
                // stays at -1 and is skipped during selection.
                LogHelper.LogError(ex);
            }
        }

        /// <summary>
        /// Returns the server with the lowest average ping, or the preferred server if the list
        /// contains it. It returns null if the list is empty or a call fails. clientID is changed
        /// only when the preferred server is found. Otherwise the caller's value is kept.
        /// </summary>
        public static Server GetNearestServer(
            string ipAddress, double latitude, double longitude, int pingCount, RegistryKey regKey, string preferredServer,
            ref int clientID)
        {
            try
            {

                var user = new User();

                // The client Id is 30 without a preferred server and 31 with one. The later branch
                // on 30 relies on this to know whether the list must be fetched again.
                user.Client = new Client
                {
                    Id = string.IsNullOrEmpty(preferredServer) ? 30 : 31
                };

                user.Location = new Location
                {
                    IPAddress = ipAddress,
                    Latitude = latitude,
                    Longitude = longitude
                };

                var client = new ServersClient();

                // check server response time
                string countries = "";
                var preferredServerFound = false;
                double lowestPing = -1;
                Server nearestServer = null;
                // The list comes from the servers service for this user. An empty or null result
                // skips everything and ends in the final return null.
                var servers = client.GetServers(user);

                if (servers != null && servers.Length > 0)
                {
                    for (var i = 0; i < servers.Length; i++)
                    {
                        if (servers[i].Location != null && !string.IsNullOrEmpty(servers[i].Location.CountryCode))
                        {
                            // Each server that has a country code adds an entry
                            // "code;city;domain|" to one string, which is then stored in the
                            // registry.
                            countries += servers[i].Location.CountryCode + ";" + servers[i].Location.City + ";" +
                                         servers[i].Domain + "|";
                        }
                        // If several servers share the preferred domain, the last one in the list
                        // wins. Without a preferred server, none is preferred.
                        if (!string.IsNullOrEmpty(preferredServer) && servers[i].Domain == preferredServer)
                        {
                            LogHelper.LogMessage("Preferred server was found.");
                            preferredServerFound = true;
                            nearestServer = servers[i];
                        }
                    }

                    if (!string.IsNullOrEmpty(countries))
                        SpeedCheck.SetRegistryValue(regKey, "ST_AvailableServers", countries);

                    var threads = new List<Thread>();
                    // Maps each server being pinged to its average time. It is filled with -1
                    // before each thread starts, so servers that never answer can be told apart
                    // from measured ones.
                    var pings = new Dictionary<Server, double>();

                    // When the preferred server is present, only that server is pinged. It is
                    // still returned even if the ping fails, because nearestServer was already set
                    // to it.
                    if (preferredServerFound)
                    {
                        LogHelper.LogMessage("PING:Start");
                        var thread = new Thread(GetPingTime);

                        thread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
                        thread.CurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;
                        threads.Add(thread);
                        pings.Add(nearestServer, -1);
                        clientID = user.Client.Id;
                        thread.Start(new PingParameter(pings, nearestServer, pingCount));
                    }
                    else
                    {
                        // A preferred server was requested but not found, so the list is fetched
                        // again with Id 30 and all of those servers are pinged.
                        if (user.Client.Id != 30)
                        {
                            user.Client.Id = 30;
                            servers = client.GetServers(user);
                        }

                        if (servers.Length > 0)
                        {
                            LogHelper.LogMessage("PING:Start");

                            for (var i = 0; i < servers.Length; i++)
                            {
                                var thread = new Thread(GetPingTime);
                                thread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
                                thread.CurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;
                                threads.Add(thread);
                                pings.Add(servers[i], -1);
                                thread.Start(new PingParameter(pings, servers[i], pingCount));
                            }
                        }
                    }
                    // The service client is closed before the join, while the ping threads are
                    // still running. Nothing after this point uses it.
                    client.Close();

                    // Waits for every ping thread, so the dictionary is complete before it is
                    // read.
                    for (var i = 0; i < threads.Count; i++)
                        threads[i].Join();

                    LogHelper.LogMessage("PING:End");
                    // calculate closest server by Ping
                    foreach (var ping in pings)
                    {
                        // Keeps the smallest average that is not -1. For example, with A=-1,
                        // B=35.5 and C=22.0, A is skipped, B sets 35.5 and C replaces it with
                        // 22.0. lowestPing stays -1 if nothing answered.
                        if (ping.Value != -1 && (ping.Value < lowestPing || lowestPing == -1))
                        {
                            lowestPing = ping.Value;
                            nearestServer = ping.Key;
                        }
                    }

                    pings.Clear();
                    LogHelper.LogMessage("BEST:" + nearestServer.Domain + "=" + lowestPing.ToString("f1"));

                    return nearestServer;
                }
            }
            catch (EndpointNotFoundException ex)
            {
                LogHelper.LogError(ex, false);
            }
            catch (ProtocolException ex)
            {
                LogHelper.LogError(ex, false);
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex);
            }

            return null;
        }

        /// <summary>
        /// Builds a taken-test record, writes results to the registry and log, and saves the record
        /// through the taken-tests service. It returns true once that save succeeds, even if the
        /// later HTTP report fails. It returns false on any earlier exception.
        /// </summary>
        public static bool SendResults(
            RegistryKey regKey, SkyhookLocation location, SpeedtestMT speedTest, Server server, WifiNetwork[] wifiNetworks,
            int clientID)
        {
            try
            {
                var test = new wsTakenTests.TakenTest();
                test.Ping = new wsTakenTests.PingTest {time = (int) Math.Round(speedTest.PingTime)};
                // Uses the recalculated speed when it is positive, otherwise the average measured
                // result. For example, 0 and 8423.6 gives 8424 after rounding.
                test.Download = new wsTakenTests.DownloadTest
                {
                    speedInKbps = (int)Math.Round(speedTest.DownloadBandwidth.RecalculatedSpeed > 0 ? speedTest.DownloadBandwidth.RecalculatedSpeed : speedTest.DownloadResult.Average)
                };
                test.Upload = new wsTakenTests.UploadTest
                {
                    speedInKbps = (int)Math.Round(speedTest.UploadBandwidth.RecalculatedSpeed > 0 ? speedTest.UploadBandwidth.RecalculatedSpeed : speedTest.UploadResult.Average)
                };
                // Only the domain and Id of the chosen server are copied into the service's own
                // Server type.
                test.Server = new wsTakenTests.Server {Domain = server.Domain, Id = server.Id};

                SpeedCheck.SetRegistryValue(regKey, "ST_Progress", "100", false);
                SpeedCheck.SetRegistryValue(regKey, "ST_Download", test.Download.speedInKbps.ToString(), false);
                SpeedCheck.SetRegistryValue(regKey, "LastDownload", test.Download.speedInKbps.ToString(), false);
                SpeedCheck.SetRegistryValue(regKey, "ST_Upload", test.Upload.speedInKbps.ToString(), false);
                SpeedCheck.SetRegistryValue(regKey, "LastUpload", test.Upload.speedInKbps.ToString(), false);

                LogHelper.LogMessage("RESULT: Server = " + server.Domain + (server.Location != null ? " / " + server.Location.City : ""));
                LogHelper.LogMessage("RESULT: Ping = " + test.Ping.time);
                LogHelper.LogMessage("RESULT: Download (kbit) = " + test.Download.speedInKbps);
                LogHelper.LogMessage("RESULT: Upload (kbit) = " + test.Upload.speedInKbps);

                // Byte totals are divided by 1024 to give the kilobyte fields.
                test.BandwidthMonitor = new wsTakenTests.BandwidthMonitor
                {
                    TotalDownloadedKiloBytes = speedTest.DownloadedBytes/1024,
                    TotalUploadedKiloBytes = speedTest.UploadedBytes/1024
                };

                LogHelper.LogMessage("RESULT: Bandwidth Download (kByte) = " + test.BandwidthMonitor.TotalDownloadedKiloBytes);
                LogHelper.LogMessage("RESULT: Bandwidth Upload (kByte) = " + test.BandwidthMonitor.TotalUploadedKiloBytes);

                var user = new wsTakenTests.User();
                user.Client = new wsTakenTests.Client {Id = clientID};

                // Location is always created, even with no position data, because the network
                // fields below are set on it.
                user.Location = new wsTakenTests.Location();
                if (location != null)
                {
                    user.Location.Latitude = location.Latitude;
                    user.Location.Longitude = location.Longitude;
                    user.Location.CountryCode = location.CountryCode;
                    user.Location.Accuracy = location.HPE;

                    LogHelper.LogMessage("RESULT: Latitude = " + user.Location.Latitude.ToString("f6"));
                    LogHelper.LogMessage("RESULT: Longitude = " + user.Location.Longitude.ToString("f6"));
                    LogHelper.LogMessage("RESULT: CountryCode = " + user.Location.CountryCode);
                    LogHelper.LogMessage("RESULT: HPE (Horizontal Positioning Error) = " + user.Location.Accuracy.ToString("f0"));
                }
                else LogHelper.LogMessage("RESULT: Location is null");

                if (wifiNetworks != null && wifiNetworks.Length > 0)
                {
                    // Every scanned network goes into AvailableNetworks at the same index. A
                    // connected one is also copied into Network, and if several are connected the
                    // last one wins.
                    user.Location.AvailableNetworks = new wsTakenTests.Network[wifiNetworks.Length];

                    for (var i = 0; i < wifiNetworks.Length; i++)
                    {
                        if (wifiNetworks[i].IsConnected)
                        {
                            user.Location.Network = new wsTakenTests.Network();
                            user.Location.Network.BSSID = wifiNetworks[i].BSSID;
                            user.Location.Network.SSID = wifiNetworks[i].SSID;
                            user.Location.Network.IsUserConnected = wifiNetworks[i].IsConnected;
                            user.Location.Network.SignalStrength = wifiNetworks[i].RSSI;
                            user.Location.Network.Capabilities = wifiNetworks[i].Authentication;
                            // A connected Wi-Fi entry always gets the connection type for
                            // Wireless80211.
                            user.Location.Network.ConnectionTypeID = GetNetworkType(System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211);
                        }

                        user.Location.AvailableNetworks[i] = new wsTakenTests.Network();
                        user.Location.AvailableNetworks[i].BSSID = wifiNetworks[i].BSSID;
                        user.Location.AvailableNetworks[i].SSID = wifiNetworks[i].SSID;
                        user.Location.AvailableNetworks[i].IsUserConnected = wifiNetworks[i].IsConnected;
                        user.Location.AvailableNetworks[i].SignalStrength = wifiNetworks[i].RSSI;
                        user.Location.AvailableNetworks[i].Capabilities = wifiNetworks[i].Authentication;
                    }
                }

                // Runs when no connected Wi-Fi was found. The connection type comes from the
                // interface active during both transfers. If the download and upload interfaces
                // differ, or either is missing, the type Unknown is used.
                if (user.Location.Network == null)
                {
                    user.Location.Network = new wsTakenTests.Network();

                    var nDownload = speedTest.DownloadBandwidth.GetActiveNetworkInterface(speedTest.DownloadedBytes);
                    var nUpload = speedTest.UploadBandwidth.GetActiveNetworkInterface(speedTest.UploadedBytes);

                    if (nDownload != null && nUpload != null && nDownload.Id == nUpload.Id)
                        user.Location.Network.ConnectionTypeID = GetNetworkType(nDownload.NetworkInterfaceType);
                    else user.Location.Network.ConnectionTypeID = GetNetworkType(System.Net.NetworkInformation.NetworkInterfaceType.Unknown);
                }

                test.User = user;
                var client = new wsTakenTests.TakenTestsClient();
                // Once this save succeeds, the method's result is true whatever happens in the
                // inner try.
                client.SaveTakenTest(test);
                client.Close();

                // The secondary report is best effort: errors here are logged and do not change
                // the return value.
                try
                {
                    string dataUri = "http://log.example/1/inputs/http?index=YOUR_INDEX_KEY&sourcetype=speedtest";

                    RegistryKey keyProduct = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Rallarix Limited\PC Speed Up");
                    // A missing registry key gives an empty uniqueID instead of throwing.
                    string uniqueID = keyProduct == null ? "" : (string)keyProduct.GetValue("UniqueID", "");
                    if (keyProduct != null)
                        keyProduct.Close();
                // Builds a single text body of quoted key/value pairs. The bandwidth report
                // strings are appended unchanged at the end.
                string contents = "\"uniqueID\":\"" + uniqueID + "\",\"productID\":1";
                contents += ",\"Server\":" + server.Id;
                contents += ",\"Ping\":" + test.Ping.time;
                contents += ",\"DkB\":" + speedTest.DownloadedBytes / 1024;
                contents += ",\"UkB\":" + speedTest.UploadedBytes / 1024;
                contents += ",\"DBkB\":" + speedTest.DownloadBandwidth.TotalBytes/1024;
                contents += ",\"UBkB\":" + speedTest.UploadBandwidth.TotalBytes / 1024;
                    contents += speedTest.DownloadBandwidth.ReportString;
                    contents += speedTest.UploadBandwidth.ReportString;

                using (var wr = new System.Net.WebClient())
                {
                    wr.Encoding = System.Text.Encoding.UTF8;
                    wr.Headers[System.Net.HttpRequestHeader.ContentType] = "text/plain";
                    wr.UploadString(dataUri, contents);
                }
            }
            catch (Exception ex)
            {
                    LogHelper.LogError(ex);
            }

                return true;
            }
            catch (System.TimeoutException ex)
            {
                LogHelper.LogError(ex, false);
                return false;
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Maps an interface type to the numeric connection type the service expects: Unknown
        /// becomes 1, Wireless80211 becomes 17, and every other type, Ethernet included, becomes
        /// 18.
        /// </summary>
        private static int GetNetworkType(System.Net.NetworkInformation.NetworkInterfaceType nInterface)
        {
            switch (nInterface)
            {
                case System.Net.NetworkInformation.NetworkInterfaceType.Unknown:
                    return 1;
                case System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211:
                    return 17;
                default:
                    return 18;
            }
        }
    }
}
