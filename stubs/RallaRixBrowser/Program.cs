// Stand-in for RallaRixBrowser.exe, the embedded-browser renderer that CefSharpHelper starts for
// page-load tests. It takes the same name=value arguments, loads the page over HTTP and the
// resources that its src attributes name, within timeout, and prints '|' fields on standard output:
// |code=…|length=…|total=<ms>, then |urls=<url><URL><url>… when getURLs=True, then |HARs=<HAR JSON>
// when the method ends in HAR. Errors go to standard error, with a non-zero exit code.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace RallaRixBrowser
{
    static class Program
    {
        static int Main(string[] args)
        {
            try
            {
                var options = args.Select(a => a.Split(new[] { '=' }, 2)).Where(a => a.Length == 2)
                    .GroupBy(a => a[0]).ToDictionary(g => g.Key, g => g.First()[1]);
                string method = options["method"];
                string url = options["url"];
                int timeout = options.ContainsKey("timeout") ? int.Parse(options["timeout"]) : 60000;
                var total = Stopwatch.StartNew();
                var entries = new List<string>();
                var urls = new List<string>();

                string page = Load(url, timeout, options, entries, out int code, out long length);
                urls.Add(url);
                // Resources are found only by src attributes in the raw HTML and fetched one at a
                // time with HttpWebRequest; no script runs and no stylesheet linked by href is
                // loaded, as a Chromium-based browser would do.
                foreach (Match src in Regex.Matches(page, "src=[\"']([^\"']+)[\"']", RegexOptions.IgnoreCase))
                {
                    string resource = new Uri(new Uri(url), src.Groups[1].Value).ToString();
                    int remaining = timeout - (int)total.ElapsedMilliseconds;
                    if (remaining <= 0)
                        throw new TimeoutException("The page did not load within " + timeout + " ms");
                    Load(resource, remaining, options, entries, out _, out _);
                    urls.Add(resource);
                }
                total.Stop();

                var output = new StringBuilder("|code=" + code + "|length=" + length + "|total=" + total.ElapsedMilliseconds);
                if (options.ContainsKey("getURLs") && options["getURLs"] == "True")
                    output.Append("|urls=" + string.Join("<URL>", urls));
                if (method.EndsWith("HAR"))
                    output.Append("|HARs={\"log\":{\"version\":\"1.2\",\"entries\":[" + string.Join(",", entries) + "]}}");
                Console.WriteLine(output);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        static string Load(string url, int timeout, Dictionary<string, string> options, List<string> entries, out int code, out long length)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = timeout;
            if (options.ContainsKey("userAgent"))
                request.UserAgent = options["userAgent"];
            if (options.ContainsKey("cache") && options["cache"] != "True")
                request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            var time = Stopwatch.StartNew();
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException we) when (we.Response != null)
            {
                response = (HttpWebResponse)we.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                string body = reader.ReadToEnd();
                code = (int)response.StatusCode;
                length = Encoding.UTF8.GetByteCount(body);
                entries.Add("{\"request\":{\"method\":\"GET\",\"url\":\"" + url.Replace("\"", "%22") + "\"},\"response\":{\"status\":" + code +
                    ",\"bodySize\":" + length + "},\"time\":" + time.ElapsedMilliseconds + "}");
                return body;
            }
        }
    }
}
