/*
 * Gathers machine and network facts as strings: monitor resolutions through WMI, and TCP connect
 * times formatted as pipe-led fields that fit the pipe-separated result strings CefSharpHelper
 * builds.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Diagnostics;
using System.Management;

namespace RallaRix
{
    public static class Utils
    {
        /// <summary>
        /// Lists each Win32_DesktopMonitor that reports both width and height as WxH, comma-joined,
        /// e.g. 1920x1080,1280x1024. An error leaves whatever was gathered, possibly with a
        /// trailing comma.
        /// </summary>
        public static string GetMonitorResolution()
        {
            string result = "";
            try
            {
                //results are separated as desktop monitors;
                string query = "SELECT * FROM Win32_DesktopMonitor";
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementObject mo in results)
                    {
                        string sWidth = Convert.ToString(mo["ScreenWidth"]);
                        string sHeight = Convert.ToString(mo["ScreenHeight"]);
                        if (!String.IsNullOrEmpty(sWidth) && !String.IsNullOrEmpty(sHeight))
                        {
                            result += sWidth + "x" + sHeight + ",";
                        }
                    }
                }
                result = result.TrimEnd(new char[] { ',' });
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex, true);
            }
            return result;
        }

        /// <summary>
        /// Uri supplies the scheme's default port when none is given, e.g. 443 for https; a bad URL
        /// is logged and yields an empty string.
        /// </summary>
        public static string GetTCPConnectionTime(string url)
        {
            try
            {
                Uri uri = new Uri(url);
                return GetTCPConnectionTime(uri.Host, uri.Port);
            }
            catch (Exception e)
            {
                LogHelper.LogError(e, true);
            }
            return "";
        }
        
        /// <summary>
        /// The measured time includes resolving the host name, since Connect takes the name. Socket
        /// errors come back as a connectError field instead of being logged; other errors return an
        /// empty string.
        /// </summary>
        public static string GetTCPConnectionTime(string host, int port)
        {
            try
            {
                var sw = Stopwatch.StartNew();
                using (TcpClient tcpClient = new TcpClient())
                {
                    tcpClient.NoDelay = true;
                    tcpClient.Connect(host, port);
                    sw.Stop();
                    tcpClient.Close();
                }
                return "|connectTime=" + sw.ElapsedMilliseconds;
            }
            catch (SocketException se)
            {
                return "|connectError=" + se.ErrorCode + ":" + se.Message;
            }
            catch (Exception e)
            {
                LogHelper.LogError(e, true);
            }
            return "";
        }
    }
}
