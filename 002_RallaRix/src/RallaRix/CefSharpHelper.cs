/*
 * Both public methods follow the same path. They clamp the timeout, build a command line for the
 * browser executable, and start it hidden with stdout and stderr read asynchronously. They then
 * poll every 100 ms until the process exits, the caller sets cancelCommand, or the time runs out.
 * The output goes into the ref result, with the HAR part split off into HARs, followed by stderr
 * text, a nonzero exit code, DNS results and, when getGGC is set, connect times and headers for
 * video URLs. Nothing is returned; every outcome, errors included, is written into result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

namespace RallaRix
{
    /// <summary>
    /// Runs page-load tests in a separate RallaRixBrowser.exe process and appends its output, plus
    /// optional DNS, TCP and video-cache header results, to the caller's result string.
    /// </summary>
    public class CefSharpHelper
    {
        /// <summary>
        /// Resolved lazily next to the executing assembly. If that fails, the error is logged, the
        /// getter returns null and it retries on the next read.
        /// </summary>
        private static string _browserDirectory;
        public static string BrowserDirectory
        {
            get
            {
                if (string.IsNullOrEmpty(_browserDirectory))
                {
                    try
                    {
                        _browserDirectory = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "RallaRixBrowser");
                    }
                    catch (Exception ex)
                    {
                        LogHelper.LogError(ex, false);
                    }
                }
                return _browserDirectory;
            }
        }

        /// <summary>
        /// Produces a leading space plus "name=value" in quotes, so the value stays one argument
        /// under Windows command-line parsing. Backslashes are counted and held back. Before a
        /// quote they are doubled plus one to escape it; before any other char they pass unchanged.
        /// At the end they are doubled so the closing quote is not escaped. E.g. C:\dir\ becomes
        /// "url=C:\dir\\", and a"b becomes "url=a\"b".
        /// </summary>
        private static string FormatArgument(string name, string value)
        {
            string arg = name + "=" + value;
            StringBuilder sb = new StringBuilder(" \"");
            int backslashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Runs the PAGELOAD or PAGELOADFULL method in the browser process. cache and timeout are
        /// always passed; getDomains and getURLs are passed only when true.
        /// </summary>
        public static void GetPageLoadTimeCEF(ref bool cancelCommand, ref string result, ref string HARs,
          string url, bool full, bool cache = false, bool browserErrors = true, int timeout = 60000, string userAgent = null,
          string filters = null, int repeat = 0, bool getDomains = false, bool resolveDNS = false,
          bool getURLs = false, bool getGGC = false, Func<long> bandwidthCallback = null, bool getHAR = false)
        {
            // Values above 300000 ms are cut down. Small values are kept, and one under 100 gives
            // the wait loop no rounds, so the browser is killed at once.
            if (timeout > 300000)
            {
                //force a maximum timeout of 300 seconds
                timeout = 300000;
            }
            try
            {
                StringBuilder args = new StringBuilder();
                if (full)
                {
                    args.Append(" method=PAGELOADFULL");
                }
                else
                {
                    args.Append(" method=PAGELOAD");
                }
                if (getHAR)
                {
                    // HAR is appended to the method name itself, giving PAGELOADHAR or
                    // PAGELOADFULLHAR.
                    args.Append("HAR");
                }
                args.Append(FormatArgument("url", url));
                // bool.ToString writes True or False.
                args.Append(" cache=" + cache.ToString());
                args.Append(" timeout=" + timeout);
                if (userAgent != null)
                {
                    args.Append(FormatArgument("userAgent", userAgent));
                }
                if (repeat > 0)
                {
                    args.Append(" repeat=" + repeat);
                }
                if (filters != null)
                {
                    // Each non-empty line of filters becomes its own quoted filter argument; both
                    // CRLF and bare LF split lines.
                    string[] filterParams = filters.Split(new string[] { Environment.NewLine, "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var filter in filterParams)
                    {
                        args.Append(FormatArgument("filter", filter));
                    }
                }

                if (getDomains)
                {
                    args.Append(" getDomains=" + getDomains.ToString());
                }

                if (getURLs)
                {
                    args.Append(" getURLs=" + getURLs.ToString());
                }

                ProcessStartInfo processStartInfo = new ProcessStartInfo(Path.Combine(BrowserDirectory, "RallaRixBrowser.exe"), args.ToString());
                processStartInfo.CreateNoWindow = true;
                processStartInfo.RedirectStandardError = true;
                processStartInfo.RedirectStandardOutput = true;
                processStartInfo.UseShellExecute = false;
                processStartInfo.WorkingDirectory = BrowserDirectory;//needed for CefSharp to found the "locales" folder

                using (Process process = new Process())
                {
                    process.StartInfo = processStartInfo;
                    //Async for output/error
                    string subResult = "";
                    string subResultError = "";
                    // Lines are concatenated with no separator, and the final null Data at end of
                    // stream adds nothing. These handlers run on other threads while this method
                    // polls.
                    process.OutputDataReceived += (o, d) =>
                    {
                        subResult += d.Data;
                    };

                    process.ErrorDataReceived += (o, d) =>
                    {
                        subResultError += d.Data;
                    };

                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();

                    long downloadBandwidth = -1;
                    // timeout/100 rounds of 100 ms: the default 60000 gives 600 rounds, about a
                    // minute plus any callback time.
                    for (int i = 0; i < timeout / 100; i++)
                    {
                        if (process.HasExited || cancelCommand)
                        {
                            break;
                        }
                        // Rounds 0, 10, 20 and so on query the callback, keeping the largest value
                        // seen; downloadBandwidth stays -1 if no callback is given.
                        if (bandwidthCallback != null && i % 10 == 0)
                        {
                            //every second
                            long bandwidth = bandwidthCallback();
                            if (downloadBandwidth < bandwidth)
                            {
                                downloadBandwidth = bandwidth;
                            }
                        }
                        Thread.Sleep(100);
                    }
                    // On timeout or cancel the process is killed. Waiting up to 1 s lets the exit
                    // code and the remaining async output arrive before they are read. After a
                    // normal exit, WaitForExit() waits for the async readers to finish.
                    if (!process.HasExited)
                    {
                        process.Kill();
                        process.WaitForExit(1000);
                    }
                    else
                    {
                        process.WaitForExit();
                    }
                    // Empty output, e.g. from a killed or failed browser, is only printed through
                    // LogHelper, and result gains nothing from stdout.
                    if (!string.IsNullOrEmpty(subResult))
                    {
                        if (getHAR)
                        {
                            // Output before the first |HARs= marker stays in the result. The text
                            // after it, up to any second marker, goes to HARs with the prefix
                            // restored. Without a marker HARs becomes ERROR; it is left untouched
                            // when output is empty.
                            var harSplit = subResult.Split(new string[] { "|HARs=" }, StringSplitOptions.None);
                            if (harSplit.Length > 1)
                            {
                                subResult = harSplit[0];
                                HARs = "HARs=" + harSplit[1];
                            }
                            else
                            {
                                HARs = "ERROR";
                            }
                        }
                        if (getURLs)
                        {
                            // § becomes the separator that the getGGC step splits on, so that step
                            // yields separate URLs only when getURLs is set too.
                            subResult = subResult.Replace("<URL>", "§");
                        }
                        result += subResult;
                    }
                    else
                    {
                        LogHelper.PrintMessage("GetPageLoadTimeCEF:subResult is EMPTY!!!");
                    }
                    if (browserErrors && !string.IsNullOrEmpty(subResultError))
                    {
                        result += "|BrowserERRORs:" + subResultError;
                    }
                    // ExitCode is read only if the process has exited; a browser still alive after
                    // the kill wait gets no exit field.
                    if (process.HasExited && process.ExitCode != 0)
                    {
                        result += "|exit:" + process.ExitCode;
                    }

                    HttpHelper.ResolveDNS(ref result, url, resolveDNS);
                    if (getGGC)
                    {
                        result += "|MaxDownloadBandwidth=" + downloadBandwidth;
                        // The split happens after MaxDownloadBandwidth is added, and later appends
                        // do not change this array. Only the first field starting with urls= is
                        // used, because of the break.
                        string[] resultSplit = result.Split('|');
                        foreach (var res in resultSplit)
                        {
                            if (res.StartsWith("urls="))
                            {
                                // Splitting at the first = only keeps any = in URL query strings
                                // intact.
                                string urlStr = res.Split(new char[] { '=' }, 2)[1];
                                var urls = urlStr.Split(new char[] { '§' });
                                HashSet<string> hostAdded = new HashSet<string>();
                                //pre-heat nic path
                                Utils.GetTCPConnectionTime("127.0.0.1", 80);
                                foreach (var ggcUrl in urls)
                                {
                                    try
                                    {
                                        // Only video playback URLs are probed. Each gets two GET
                                        // requests that differ only in their eighth argument, and
                                        // every probe result is appended after a <CMD> marker.
                                        if (ggcUrl.Contains(".googlevideo.com/videoplayback"))
                                        {
                                            // The connect time is recorded to each video url's
                                            // host, once per distinct host.
                                            Uri uri = new Uri(ggcUrl);
                                            if (hostAdded.Add(uri.Host))
                                            {
                                                result += "<CMD>" + Utils.GetTCPConnectionTime(uri.Host, uri.Port);
                                            }
                                            string rspHeadersAsText = "";
                                            HttpHelper.SendGETRequest(ref cancelCommand, ref rspHeadersAsText, ggcUrl, 5000, 1, null, false, true, false, "NoCacheNoStore");
                                            result += "<CMD>" + rspHeadersAsText;
                                            rspHeadersAsText = "";
                                            HttpHelper.SendGETRequest(ref cancelCommand, ref rspHeadersAsText, ggcUrl, 5000, 1, null, false, false, false, "NoCacheNoStore");
                                            result += "<CMD>" + rspHeadersAsText;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A bad URL or a failed request is printed, and the loop
                                        // moves on to the next URL.
                                        LogHelper.PrintMessage("ERROR:" + ex.Message);
                                    }
                                }
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing executable, is appended as an ERROR field after
                // whatever result already holds.
                result += "|ERROR:" + ex.Message;
                LogHelper.LogError(ex, true);
            }
        }

        /// <summary>
        /// Same flow as GetPageLoadTimeCEF but with the PAGELOADWPT method, extra timing arguments
        /// and an optional script. Everything after the command line is identical, including the
        /// HAR, URL, exit-code and GGC handling.
        /// </summary>
        public static void GetPageLoadTimeWPTCEF(ref bool cancelCommand, ref string result, ref string HARs,
        string url, bool cache = false, bool browserErrors = true, int timeout = 60000,
        int afterFrameLoadTimeout = 0, int timeoutFromLastActivity = 2000,
        string userAgent = null, string filters = null, int repeat = 0,
        bool getDomains = false, bool resolveDNS = false, bool getURLs = false,
        bool getGGC = false, Func<long> bandwidthCallback = null, bool getHAR = false, string script = null)
        {
            if (timeout > 300000)
            {
                //force a maximum timeout of 300 seconds
                timeout = 300000;
            }
            try
            {
                StringBuilder args = new StringBuilder();
                args.Append(" method=PAGELOADWPT");
                if (getHAR)
                {
                    args.Append("HAR");
                }
                args.Append(FormatArgument("url", url));
                args.Append(" cache=" + cache.ToString());
                args.Append(" timeout=" + timeout);
                // subTimeout carries timeoutFromLastActivity and is always passed, unlike
                // afterFrameLoadTimeout, which is passed only when positive.
                args.Append(" subTimeout=" + timeoutFromLastActivity);
                if (userAgent != null)
                {
                    args.Append(FormatArgument("userAgent", userAgent));
                }
                if (repeat > 0)
                {
                    args.Append(" repeat=" + repeat);
                }
                if (filters != null)
                {
                    string[] filterParams = filters.Split(new string[] { Environment.NewLine, "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var filter in filterParams)
                    {
                        args.Append(FormatArgument("filter", filter));
                    }
                }

                if (getDomains)
                {
                    args.Append(" getDomains=" + getDomains.ToString());
                }

                if (getURLs)
                {
                    args.Append(" getURLs=" + getURLs.ToString());
                }

                if (afterFrameLoadTimeout > 0)
                {
                    args.Append(" afterFrameLoadTimeout=" + afterFrameLoadTimeout);
                }

                if (!string.IsNullOrEmpty(script))
                {
                    // The script goes through FormatArgument, so quotes and backslashes in it
                    // reach the browser intact as one argument.
                    args.Append(FormatArgument("script", script));
                }

                ProcessStartInfo processStartInfo = new ProcessStartInfo(Path.Combine(BrowserDirectory, "RallaRixBrowser.exe"), args.ToString());
                processStartInfo.CreateNoWindow = true;
                processStartInfo.RedirectStandardError = true;
                processStartInfo.RedirectStandardOutput = true;
                processStartInfo.UseShellExecute = false;
                processStartInfo.WorkingDirectory = BrowserDirectory;//needed for CefSharp to found the "locales" folder

                using (Process process = new Process())
                {
                    process.StartInfo = processStartInfo;
                    //Async for output/error
                    string subResult = "";
                    string subResultError = "";
                    process.OutputDataReceived += (o, d) =>
                    {
                        subResult += d.Data;
                    };

                    process.ErrorDataReceived += (o, d) =>
                    {
                        subResultError += d.Data;
                    };

                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();

                    long downloadBandwidth = -1;
                    // Only timeout bounds this loop; subTimeout and afterFrameLoadTimeout are just
                    // passed to the browser.
                    for (int i = 0; i < timeout / 100; i++)
                    {
                        if (process.HasExited || cancelCommand)
                        {
                            break;
                        }
                        if (bandwidthCallback != null && i % 10 == 0)
                        {
                            //every second
                            long bandwidth = bandwidthCallback();
                            if (downloadBandwidth < bandwidth)
                            {
                                downloadBandwidth = bandwidth;
                            }
                        }
                        Thread.Sleep(100);
                    }
                    // The process is killed after timeout or cancel, with up to 1 s for the exit
                    // code and buffered output to arrive. After a normal exit, the parameterless
                    // wait lets the async readers drain.
                    if (!process.HasExited)
                    {
                        process.Kill();
                        process.WaitForExit(1000);
                    }
                    else
                    {
                        process.WaitForExit();
                    }
                    if (!string.IsNullOrEmpty(subResult))
                    {
                        if (getHAR)
                        {
                            // HAR text after the first |HARs= marker goes to HARs; without one,
                            // HARs is set to ERROR.
                            var harSplit = subResult.Split(new string[] { "|HARs=" }, StringSplitOptions.None);
                            if (harSplit.Length > 1)
                            {
                                subResult = harSplit[0];
                                HARs = "HARs=" + harSplit[1];
                            }
                            else
                            {
                                HARs = "ERROR";
                            }
                        }
                        if (getURLs)
                        {
                            // Enables the § split in the getGGC step below.
                            subResult = subResult.Replace("<URL>", "§");
                        }
                        result += subResult;
                    }
                    else
                    {
                        LogHelper.PrintMessage("GetPageLoadTimeWPTCEF:subResult is EMPTY!!!");
                    }
                    if (browserErrors && !string.IsNullOrEmpty(subResultError))
                    {
                        result += "|BrowserERRORs:" + subResultError;
                    }
                    if (process.HasExited && process.ExitCode != 0)
                    {
                        result += "|exit:" + process.ExitCode;
                    }

                    // DNS results follow the browser output and any error or exit fields.
                    HttpHelper.ResolveDNS(ref result, url, resolveDNS);
                    if (getGGC)
                    {
                        result += "|MaxDownloadBandwidth=" + downloadBandwidth;
                        string[] resultSplit = result.Split('|');
                        foreach (var res in resultSplit)
                        {
                            if (res.StartsWith("urls="))
                            {
                                // Everything after the first = is the §-separated URL list.
                                string urlStr = res.Split(new char[] { '=' }, 2)[1];
                                var urls = urlStr.Split(new char[] { '§' });
                                HashSet<string> hostAdded = new HashSet<string>();
                                //pre-heat nic path
                                Utils.GetTCPConnectionTime("127.0.0.1", 80);
                                foreach (var ggcUrl in urls)
                                {
                                    try
                                    {
                                        if (ggcUrl.Contains(".googlevideo.com/videoplayback"))
                                        {
                                            Uri uri = new Uri(ggcUrl);
                                            // HashSet.Add returns false for a repeated host, so
                                            // each host's connect time is measured once.
                                            if (hostAdded.Add(uri.Host))
                                            {
                                                result += "<CMD>" + Utils.GetTCPConnectionTime(uri.Host, uri.Port);
                                            }
                                            string rspHeadersAsText = "";
                                            HttpHelper.SendGETRequest(ref cancelCommand, ref rspHeadersAsText, ggcUrl, 5000, 1, null, false, true, false, "NoCacheNoStore");
                                            result += "<CMD>" + rspHeadersAsText;
                                            rspHeadersAsText = "";
                                            HttpHelper.SendGETRequest(ref cancelCommand, ref rspHeadersAsText, ggcUrl, 5000, 1, null, false, false, false, "NoCacheNoStore");
                                            // Each URL's two header dumps follow its connect time,
                                            // if any, each after a <CMD> marker.
                                            result += "<CMD>" + rspHeadersAsText;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        LogHelper.PrintMessage("ERROR:" + ex.Message);
                                    }
                                }
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are appended as an ERROR field rather than thrown, so the caller sees
                // them in result.
                result += "|ERROR:" + ex.Message;
                LogHelper.LogError(ex, true);
            }
        }
    }
}
