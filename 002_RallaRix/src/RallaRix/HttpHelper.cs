/*
 * Runs HTTP GET measurements and reports them by appending pipe-separated fields to a result
 * string passed by reference. SendGETRequest can first resolve the host through ResolveDNS, then
 * repeats the request, timing each one until its body is drained and appending its status, time
 * and headers. Any exception ends the run with one "|ERROR:" field placed after whatever was
 * already appended.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Cache;

namespace RallaRix
{
    public static class HttpHelper
    {
        /// <summary>
        /// When resolveDNS is set, appends "|dns=" with the url host's addresses joined by ',',
        /// or the lookup's "|ERROR:" field.
        /// </summary>
        public static void ResolveDNS(ref string result, string url, bool resolveDNS)
        {
            // With the flag off nothing is appended, so result keeps its earlier content.
            if (!resolveDNS)
                return;
            try
            {
                string ips = SpeedtestMT.GetHostAddresses(new Uri(url).Host);
                result += ips.StartsWith("|ERROR:") ? ips : "|dns=" + ips.Replace('|', ',');
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex, false);
                result += "|ERROR:" + ex.Message;
            }
        }

        /// <summary>
        /// Sends count GET requests and appends "|code=", "|time=" (ms until the body is read) and
        /// "|headers=" (name:value pairs joined by '^') for each; cachePolicy names a
        /// RequestCacheLevel.
        /// </summary>
        public static void SendGETRequest(ref bool cancelCommand, ref string result, string url, int timeout = 5000, int count = 1,
            string userAgent = null, bool resolveDNS = false, bool allowAutoRedirect = true, bool keepAlive = false,
            string cachePolicy = "NoCacheNoStore")
        {
            try
            {
                ResolveDNS(ref result, url, resolveDNS);
                // The parse ignores case; a name that is not a RequestCacheLevel member throws
                // before any request is sent and becomes an ERROR field.
                var cacheLevel = (RequestCacheLevel)Enum.Parse(typeof(RequestCacheLevel), cachePolicy, true);
                // The cancel flag is checked before each request, so setting it stops the loop
                // after the current one; a count of 0 or less sends nothing.
                for (int i = 0; i < count && !cancelCommand; i++)
                {
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.Timeout = timeout;
                    request.ReadWriteTimeout = timeout;
                    request.AllowAutoRedirect = allowAutoRedirect;
                    request.KeepAlive = keepAlive;
                    request.CachePolicy = new RequestCachePolicy(cacheLevel);
                    if (userAgent != null)
                        request.UserAgent = userAgent;

                    var sw = Stopwatch.StartNew();
                    HttpWebResponse response;
                    try
                    {
                        response = (HttpWebResponse)request.GetResponse();
                    }
                    catch (WebException we) when (we.Response != null)
                    {
                        // Error statuses such as 404 arrive as a WebException that carries the
                        // response, so they are measured like a success; timeouts and refused
                        // connections carry none and go to the outer catch.
                        response = (HttpWebResponse)we.Response;
                    }
                    using (response)
                    {
                        // The clock stops only after the whole body has been read, so time covers
                        // the full download and not just the headers.
                        using (Stream body = response.GetResponseStream())
                            body.CopyTo(Stream.Null);
                        sw.Stop();
                        string headers = "";
                        foreach (string name in response.Headers.AllKeys)
                            headers += (headers == "" ? "" : "^") + name + ":" + response.Headers[name];
                        result += "|code=" + (int)response.StatusCode + "|time=" + sw.ElapsedMilliseconds + "|headers=" + headers;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex, false);
                result += "|ERROR:" + ex.Message;
            }
        }
    }
}
