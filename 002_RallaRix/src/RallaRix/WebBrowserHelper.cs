/*
 * Measures how a page loads in an embedded Internet Explorer WebBrowser control and appends the
 * results as '|key=value' text to a caller's string. Each Get... method starts a browser on its
 * own STA thread through RunBrowserThread or RunBrowserThreadWPT. It then polls from the calling
 * thread until the page completes, a cancel flag is set or the timeout passes. The browser
 * thread's event handlers write shared fields (ready state, completion times, errors) that the
 * polling loop reads. In the timing methods, the script-reading methods then run on the browser
 * thread through Invoke, and both message loops are ended. Helpers also clear the WinINet URL
 * cache and write or remove the IE browser-emulation registry value.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace RallaRix
{
    /// <summary>
    /// Holds the state of one browser measurement, shared between the browser thread that writes it
    /// and the polling thread that reads it.
    /// </summary>
    public class WebBrowserHelper
    {
        /// <summary>
        /// Set on the browser thread just before Navigate; it is the start point for total and main
        /// in GetPageLoadTimeIE.
        /// </summary>
        private DateTime dtStart;
        /// <summary>
        /// Set by the polling thread once waiting ends; it is the end point for the total and
        /// fullyLoaded times.
        /// </summary>
        private DateTime dtTotal;
        /// <summary>
        /// Created on the browser thread, so it stays null until that thread has run; the polling
        /// code checks for null before invoking on it.
        /// </summary>
        private WebBrowser Browser;
        /// <summary>
        /// Last ready state seen, refreshed on each DocumentCompleted; the wait loops stop early
        /// only when it is Complete.
        /// </summary>
        private WebBrowserReadyState BrowserState;
        private Version IEVersion;
        /// <summary>
        /// Filled by the script-reading methods on the browser thread and appended to the result
        /// afterwards; it is null until one of them runs.
        /// </summary>
        private string PerformanceAPIResult;
        /// <summary>
        /// dtDocument, LastDocumentCompleted and dtLastActivity use DateTime.MaxValue to mean the
        /// event has not happened yet. Only the event handlers set them and nothing here resets
        /// them, so values carry over if one instance is used for a second load.
        /// </summary>
        private DateTime dtDocument = DateTime.MaxValue;
        /// <summary>
        /// Updated on every DocumentCompleted, frames included; GetPageLoadTimeIE subtracts the
        /// time spent waiting after the last one.
        /// </summary>
        private DateTime LastDocumentCompleted = DateTime.MaxValue;
        /// <summary>
        /// Updated on each Navigating, Navigated and DocumentCompleted; the WPT wait needs a quiet
        /// spell measured from it.
        /// </summary>
        private DateTime dtLastActivity = DateTime.MaxValue;
        /// <summary>
        /// Filled by wb_NavigateError and reported by GetPerformanceAPIResultWPT, joined with '^'.
        /// </summary>
        private List<string> Errors = new List<string>();

        #region urlhistory access

        /// <summary>
        /// Both fields sit at offset 0, like a C union, so either name reads the same four bytes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct ExemptDeltaOrReserverd
        {
            [FieldOffset(0)]
            public uint dwExemptDelta;
            [FieldOffset(0)]
            public uint dwReserved;
        }

        /// <summary>
        /// Mirrors the native cache entry layout that Marshal.PtrToStructure reads from the buffer
        /// in ClearCache, so field order and sizes must match it; only lpszSourceUrlName is used
        /// here.
        /// </summary>
        public struct INTERNET_CACHE_ENTRY_INFOA
        {

            public uint dwStructSize;
            /// <summary>
            /// A pointer into native memory, not a managed string; ClearCache passes it straight to
            /// DeleteUrlCacheEntry.
            /// </summary>
            public nint lpszSourceUrlName;
            public nint lpszLocalFileName;
            public uint CacheEntryType;
            public uint dwUseCount;
            public uint dwHitRate;
            public uint dwSizeLow;
            public uint dwSizeHigh;
            public FILETIME LastModifiedTime;
            public FILETIME ExpireTime;
            public FILETIME LastAccessTime;
            public FILETIME LastSyncTime;
            public nint lpHeaderInfo;
            public uint dwHeaderInfoSize;
            public nint lpszFileExtension; // ie5+
            public ExemptDeltaOrReserverd dwExemptDeltaOrReserved; // ie6+
        }

        /// <summary>
        /// The wininet imports below enumerate and delete cache groups and entries; each Find
        /// handle they return is closed with FindCloseUrlCache.
        /// </summary>
        [DllImport(
             "wininet",
             SetLastError = true,
             CharSet = CharSet.Auto,
             EntryPoint = "FindFirstUrlCacheGroup",
             CallingConvention = CallingConvention.StdCall)]
        public static extern nint FindFirstUrlCacheGroup(
         int dwFlags,
         int dwFilter,
         nint lpSearchCondition,
         int dwSearchCondition,
         ref long lpGroupId,
         nint lpReserved);

        [DllImport(
             "wininet",
             SetLastError = true,
             CharSet = CharSet.Auto,
             EntryPoint = "FindNextUrlCacheGroup",
             CallingConvention = CallingConvention.StdCall)]
        public static extern bool FindNextUrlCacheGroup(
         nint hFind,
         ref long lpGroupId,
         nint lpReserved);

        [DllImport(
             "wininet",
             SetLastError = true,
             CharSet = CharSet.Auto,
             EntryPoint = "DeleteUrlCacheGroup",
             CallingConvention = CallingConvention.StdCall)]
        public static extern bool DeleteUrlCacheGroup(
         long GroupId,
         int dwFlags,
         nint lpReserved);

        /// <summary>
        /// ClearCache calls this twice: first with no buffer to learn the needed size through the
        /// ref argument, then with a buffer of that size.
        /// </summary>
        [DllImport(
             "wininet",
             SetLastError = true,
             CharSet = CharSet.Auto,
             EntryPoint = "FindFirstUrlCacheEntryA",
             CallingConvention = CallingConvention.StdCall)]
        public static extern nint FindFirstUrlCacheEntry(
            [MarshalAs(UnmanagedType.LPTStr)] string lpszUrlSearchPattern,
            nint lpFirstCacheEntryInfo,
            ref int lpdwFirstCacheEntryInfoBufferSize);

        [DllImport(
             "wininet",
             SetLastError = true,
             CharSet = CharSet.Auto,
             EntryPoint = "FindNextUrlCacheEntryA",
             CallingConvention = CallingConvention.StdCall)]
        public static extern bool FindNextUrlCacheEntry(
         nint hFind,
         nint lpNextCacheEntryInfo,
         ref int lpdwNextCacheEntryInfoBufferSize);

        [DllImport(
             "wininet",
             SetLastError = true,
             CharSet = CharSet.Auto,
             EntryPoint = "DeleteUrlCacheEntryA",
             CallingConvention = CallingConvention.StdCall)]
        public static extern bool DeleteUrlCacheEntry(
         nint lpszUrlName);

        [DllImport(
             "wininet",
             SetLastError = true,
             CharSet = CharSet.Auto,
             EntryPoint = "FindCloseUrlCache",
             CallingConvention = CallingConvention.StdCall)]
        public static extern bool FindCloseUrlCache(
         nint hEnumHandle);

        /// <summary>
        /// Empties the WinINet cache in two passes: first it deletes each cache group found by
        /// enumeration, then it walks the cache entries and deletes each one by its source URL.
        /// </summary>
        public void ClearCache()
        {
            long cacheGroupId = 0;
            // Returns an enumeration handle and writes the first group's id into cacheGroupId; a
            // zero handle means no groups were found, so the group pass is skipped.
            nint cacheGroupFind = FindFirstUrlCacheGroup(0
                                                           , 0
                                                           , IntPtr.Zero
                                                           , 0
                                                           , ref cacheGroupId
                                                           , IntPtr.Zero);
            if (cacheGroupFind != IntPtr.Zero)
            {
                // The do-while deletes the group already found before asking for the next one, so
                // the first id is not skipped.
                do
                {
                    DeleteUrlCacheGroup(cacheGroupId
                                         , 2
                                         , IntPtr.Zero);
                } while (FindNextUrlCacheGroup(cacheGroupFind
                                 , ref cacheGroupId
                                 , IntPtr.Zero));
                FindCloseUrlCache(cacheGroupFind);
            }

            // A call with a null buffer and size zero reports the size it needs through
            // cacheEntryInfoBufferSize.
            int cacheEntryInfoBufferSize = 0;
            FindFirstUrlCacheEntry(null
                                    , IntPtr.Zero
                                    , ref cacheEntryInfoBufferSize);
            // The entry pass runs only when that first call ends with last error 122; with any
            // other outcome nothing is allocated and no entry is deleted.
            if (Marshal.GetLastWin32Error() == 122)
            {
                // Keeps the allocated capacity, because each Find call overwrites
                // cacheEntryInfoBufferSize with the size it used or needed.
                int cacheEntryInfoBufferSizeInitial = cacheEntryInfoBufferSize;
                nint cacheEntryInfoBuffer = Marshal.AllocHGlobal(cacheEntryInfoBufferSize);
                cacheGroupFind = FindFirstUrlCacheEntry(null
                                                           , cacheEntryInfoBuffer
                        , ref cacheEntryInfoBufferSize);
                if (cacheGroupFind != IntPtr.Zero)
                {
                    bool next = false;
                    do
                    {
                        // Copies the entry header out of the buffer; the URL pointer still refers
                        // to native memory, so it is used before the next Find call refills the
                        // buffer.
                        INTERNET_CACHE_ENTRY_INFOA entry =
                            (INTERNET_CACHE_ENTRY_INFOA)Marshal.PtrToStructure(cacheEntryInfoBuffer, typeof(INTERNET_CACHE_ENTRY_INFOA));

                        // Resets the size argument to the buffer's real capacity before the next
                        // call.
                        cacheEntryInfoBufferSize = cacheEntryInfoBufferSizeInitial;
                        DeleteUrlCacheEntry(entry.lpszSourceUrlName);

                        next = FindNextUrlCacheEntry(cacheGroupFind
                                                      , cacheEntryInfoBuffer
                                                      , ref cacheEntryInfoBufferSize);
                        // When the next entry is too large, the buffer grows to the reported size
                        // and the call is retried once. Example: a 600-byte buffer meets a
                        // 900-byte entry, the call fails with 122 and writes 900, the buffer is
                        // reallocated to 900, and 900 becomes the capacity used for later resets.
                        if (!next && Marshal.GetLastWin32Error() == 122)
                        {
                            cacheEntryInfoBufferSizeInitial = cacheEntryInfoBufferSize;
                            cacheEntryInfoBuffer = Marshal.ReAllocHGlobal(cacheEntryInfoBuffer
                                                                            , (nint)cacheEntryInfoBufferSizeInitial);
                            next = FindNextUrlCacheEntry(cacheGroupFind
                                                          , cacheEntryInfoBuffer
                                                          , ref cacheEntryInfoBufferSize);
                        }
                    } while (next);
                    FindCloseUrlCache(cacheGroupFind);
                }

                // Freed after the enumeration handle is closed, and freed even when the second
                // FindFirst call returned no handle.
                Marshal.FreeHGlobal(cacheEntryInfoBuffer);
            }
        }
        #endregion
        #region IE version, features

        /// <summary>
        /// Reads the Version value under the Internet Explorer key in HKLM. It returns the text
        /// "null" when the value is absent, and an empty string when any exception occurs, after
        /// logging it.
        /// </summary>
        public static string GetIEVersion()
        {
            try {
                using (RegistryKey reg_key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Internet Explorer")) {
                    object ob = reg_key.GetValue("Version");
                    if (ob != null)
                        return ob.ToString();
                    else
                        return "null";
                }
            } catch (Exception ex) { LogHelper.LogError(ex, true); }
            return "";
        }

        /// <summary>
        /// Writes a FEATURE_BROWSER_EMULATION DWORD for RallaRixService.exe, chosen by how
        /// GetIEVersion begins: "9.11." gives 11000, "9.10." gives 10000, "9.0." gives 9000 and
        /// "8." gives 8000. It returns true after a write. It returns false for any other version,
        /// including "null" and the empty string, and on an exception, which is logged.
        /// </summary>
        public static bool CreateIEFeatureControl() {
            try {
                // GetIEVersion is read again for each check, so every test costs another registry
                // read.
                if (GetIEVersion().StartsWith("9.11.")) {
                    using (RegistryKey reg_key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_BROWSER_EMULATION", true))
                        reg_key.SetValue("RallaRixService.exe", 11000, RegistryValueKind.DWord);
                    return true;
                }

                if (GetIEVersion().StartsWith("9.10.")){
                    using (RegistryKey reg_key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_BROWSER_EMULATION", true))
                        reg_key.SetValue("RallaRixService.exe", 10000, RegistryValueKind.DWord);
                    return true;
                }

                if (GetIEVersion().StartsWith("9.0.")) {
                    using (RegistryKey reg_key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_BROWSER_EMULATION", true))
                        reg_key.SetValue("RallaRixService.exe", 9000, RegistryValueKind.DWord);
                    return true;
                }
                
                if (GetIEVersion().StartsWith("8.")) {
                    using (RegistryKey reg_key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_BROWSER_EMULATION", true))
                        reg_key.SetValue("RallaRixService.exe", 8000, RegistryValueKind.DWord);
                    return true;
                }
            } catch (Exception ex) { LogHelper.LogError(ex, false); }
            return false;
         }

        /// <summary>
        /// Removes the RallaRixService.exe value; any exception, including the one raised when the
        /// value does not exist, is logged and gives false.
        /// </summary>
        public static bool DeleteIEFeatureControl() {
            try {
                using (RegistryKey reg_key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_BROWSER_EMULATION", true))
                    reg_key.DeleteValue("RallaRixService.exe");
                return true;
            } catch (Exception ex) { LogHelper.LogError(ex, false); }
            return false;
        }
        #endregion
        /// <summary>
        /// Starts the page load on a new thread and returns at once. The caller polls the shared
        /// fields and later ends that thread's message loop by invoking Application.ExitThread on
        /// the browser.
        /// </summary>
        public void RunBrowserThread(string url, bool cache)
        {
            var th = new Thread(() =>
            {
                // Without caching, the whole WinINet cache is cleared first, and the no-cache
                // request headers below are sent as well.
                if (!cache)
                    ClearCache();

                // The control is created and used on this thread; other threads reach it through
                // Invoke and BeginInvoke.
                Browser = new WebBrowser();
                Browser.ScriptErrorsSuppressed = true;

                BrowserState = Browser.ReadyState;
                IEVersion = Browser.Version;
                PerformanceAPIResult = null;

                Browser.ScriptErrorsSuppressed = true;
                Browser.DocumentCompleted += browser_DocumentCompleted;
                
                // Taken after setup and just before Navigate, so creating the control is not
                // counted in the timings.
                dtStart = DateTime.UtcNow;

                // The fourth argument holds extra request headers: empty with caching, otherwise
                // the two no-cache headers, each ending in CRLF.
                Browser.Navigate(url, null, null, (cache ? "" : "Pragma: no-cache\r\nCache-Control: no-cache\r\n"));

                // Application.Run keeps the thread pumping messages so DocumentCompleted can fire;
                // it blocks until the caller ends the loop on this thread, and the browser is then
                // disposed.
                Application.Run();
                Browser.Dispose();
            });

            // The WebBrowser control is an ActiveX control and needs a single-threaded apartment,
            // which must be set before Start.
            th.SetApartmentState(ApartmentState.STA);
            th.Start();
        }

        /// <summary>
        /// Works like RunBrowserThread but does not clear the cache. It also hooks NavigateError,
        /// Navigating and Navigated, so errors are collected and every navigation step refreshes
        /// dtLastActivity.
        /// </summary>
        public void RunBrowserThreadWPT(string url, bool cache)
        {
            var th = new Thread(() =>
            {
                Browser = new WebBrowser();
                Browser.ScriptErrorsSuppressed = true;

                BrowserState = Browser.ReadyState;
                IEVersion = Browser.Version;
                PerformanceAPIResult = null;

                Browser.ScriptErrorsSuppressed = true;
                Browser.DocumentCompleted += browser_DocumentCompleted;
                ((SHDocVw.WebBrowser)Browser.ActiveXInstance).NavigateError += wb_NavigateError;
                Browser.Navigating += br_Navigating;
                Browser.Navigated += br_Navigated;

                dtStart = DateTime.UtcNow;
                Browser.Navigate(url, null, null, (cache ? "" : "Pragma: no-cache\r\nCache-Control: no-cache\r\n"));

                Application.Run();
                Browser.Dispose();
            });

            th.SetApartmentState(ApartmentState.STA);
            th.Start();
        }

        /// <summary>
        /// Runs on the browser thread for each failed navigation and stores the URL, a '#', then
        /// the status code.
        /// </summary>
        void wb_NavigateError(object pDisp, ref object URL, ref object Frame, ref object StatusCode, ref bool Cancel)
        {
            try {
                Errors.Add(URL + "#" + StatusCode);
            } catch (Exception ex) { LogHelper.LogError(ex, true); }
        }

        void br_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            dtLastActivity = DateTime.UtcNow;
        }

        void br_Navigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            dtLastActivity = DateTime.UtcNow;
        }

        /// <summary>
        /// Fires for each completed document, frames included. It records the ready state and sets
        /// dtDocument only when the event's URL equals the browser's current URL.
        /// LastDocumentCompleted is set in finally, so it moves on every event even if reading the
        /// browser throws.
        /// </summary>
        public void browser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            dtLastActivity = DateTime.UtcNow;
            try {
                WebBrowser wb = sender as WebBrowser;
                BrowserState = wb.ReadyState;
                if (wb.Url == e.Url)
                    dtDocument = dtLastActivity;
            } catch (Exception ex) { LogHelper.LogError(ex, true); }
            finally {
                LastDocumentCompleted = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Finds which remote endpoints gain new TCP connections while the page loads, by comparing
        /// the machine-wide active connection list against a snapshot taken before the browser
        /// starts. It appends |os, |ie and, when any were found, |ips; errors are logged and
        /// appended as |ERROR:.
        /// </summary>
        public void GetPageLoadIPsIE(ref bool cancelCommand, ref string result, string url, bool cache = false, int timeout = 60000) {
            // Timeouts above 60000 ms are cut to 60000; smaller values are kept, and zero or less
            // skips the wait loop entirely.
            if (timeout > 60000)
                timeout = 60000;

            try {
                HashSet<string> allConnectionBefore = new HashSet<string>();
                HashSet<string> allConnectionAfter = new HashSet<string>();
                HashSet<string> newConnections = new HashSet<string>();

                // open connection
                IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
                TcpConnectionInformation[] connectionsBefore = ipGlobalProperties.GetActiveTcpConnections();
                // Each connection is keyed as local address:port<->remote address:port, so a known
                // remote endpoint reached from a new local port still counts as new.
                foreach (TcpConnectionInformation connection in connectionsBefore)
                    allConnectionBefore.Add(connection.LocalEndPoint.Address + ":" + connection.LocalEndPoint.Port + "<->" + connection.RemoteEndPoint.Address + ":" + connection.RemoteEndPoint.Port);

                RunBrowserThread(url, cache);

                DateTime dt = DateTime.UtcNow;
                int i = 0;
                // Polling happens on the calling thread; DoEvents keeps this thread's own messages
                // moving while it waits.
                while ((DateTime.UtcNow - dt).TotalMilliseconds < timeout) {
                    Application.DoEvents();

                    // open connection 2
                    if (i++%5 == 0) {
                        ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();

                        TcpConnectionInformation[] connectionsAfter = ipGlobalProperties.GetActiveTcpConnections();
                        foreach (TcpConnectionInformation connection in connectionsAfter) {
                            string ret = connection.LocalEndPoint.Address + ":" + connection.LocalEndPoint.Port + "<->" + connection.RemoteEndPoint.Address + ":" + connection.RemoteEndPoint.Port;
                            // A key seen before the load, or already recorded, is ignored. The
                            // list is machine-wide, so connections opened by other processes
                            // during the wait are counted too.
                            if (allConnectionBefore.Contains(ret) == false && allConnectionAfter.Contains(ret) == false) {
                                allConnectionAfter.Add(ret);
                                // newConnections stores only remote address:port, so several local
                                // connections to one endpoint give one entry.
                                newConnections.Add(connection.RemoteEndPoint.Address + ":" + connection.RemoteEndPoint.Port);
                            }
                        }
                    }

                    // Leaves early on cancel, or once the top document has completed, some
                    // DocumentCompleted has fired and the ready state is Complete; otherwise it
                    // runs until the timeout.
                    if (cancelCommand || (dtDocument != DateTime.MaxValue && LastDocumentCompleted != DateTime.MaxValue && BrowserState == WebBrowserReadyState.Complete))
                        break;
                    Thread.Sleep(20);
                }

                // ExitThread acts on the message loop of the thread it runs on, so it is sent to
                // the browser thread started above, and called here for this thread's own.
                if (Browser != null)
                    Browser.BeginInvoke(new GetResultHandler(Application.ExitThread));
                Application.ExitThread();

                // The OS part is the version plus a shortened service pack: version 6.1.7601 with
                // "Service Pack 1" gives |os=6.1.7601-SP1, and with no service pack the suffix is
                // left off. IEVersion adds nothing if the browser thread has not set it yet.
                result += "|os=" + Environment.OSVersion.Version.ToString() + (!String.IsNullOrEmpty(Environment.OSVersion.ServicePack) ? "-" + Environment.OSVersion.ServicePack.Replace("Service Pack ", "SP") : "") + "|ie=" + IEVersion;
                // Endpoints are joined with commas; when none were found, the |ips part is left
                // out.
                if (newConnections.Count > 0)
                    result += "|ips=" + String.Join(",", newConnections.ToArray());

            } catch (Exception ex) {
                LogHelper.LogError(ex, true);
                result += "|ERROR:" + ex.Message;
            }
        }

        /// <summary>
        /// Uses the same polling as GetPageLoadIPsIE, but reads TCP tables through ManagedIpHelper
        /// with this process's id instead of comparing machine-wide snapshots. There is no snapshot
        /// before the load, so every remote endpoint in those tables during the wait is reported.
        /// </summary>
        public void GetPageLoadIPsPIDIE(ref bool cancelCommand, ref string result, string url, bool cache = false, int timeout = 60000) {
            if (timeout > 60000)
                timeout = 60000;

            try {
                // The id of the current process, which also hosts the browser thread started
                // below.
                int pid = Process.GetCurrentProcess().Id;

                HashSet<string> newConnections = new HashSet<string>();

                RunBrowserThread(url, cache);

                DateTime dt = DateTime.UtcNow;
                int i = 0;
                while ((DateTime.UtcNow - dt).TotalMilliseconds < timeout) {
                    Application.DoEvents();

                    if (i++%5 == 0) {
                        List<TcpRow> connections = ManagedIpHelper.GetExtendedTcpTable(pid, AddressFamily.InterNetwork);
                        // The IPv4 and IPv6 tables are read and their results combined;
                        // duplicates collapse in the set.
                        connections.AddRange(ManagedIpHelper.GetExtendedTcpTable(pid, AddressFamily.InterNetworkV6));
                        foreach (TcpRow connection in connections) {
                            string remoteEP = connection.RemoteEndPoint.Address + ":" + connection.RemoteEndPoint.Port;
                            if (newConnections.Contains(remoteEP) == false)
                                newConnections.Add(remoteEP);
                        }
                    }

                    if (cancelCommand || (dtDocument != DateTime.MaxValue && LastDocumentCompleted != DateTime.MaxValue && BrowserState == WebBrowserReadyState.Complete))
                        break;
                    Thread.Sleep(20);
                }

                if (Browser != null)
                    Browser.BeginInvoke(new GetResultHandler(Application.ExitThread));
                Application.ExitThread();

                result += "|os=" + Environment.OSVersion.Version.ToString() + (!String.IsNullOrEmpty(Environment.OSVersion.ServicePack) ? "-" + Environment.OSVersion.ServicePack.Replace("Service Pack ", "SP") : "") + "|ie=" + IEVersion;
                if (newConnections.Count > 0)
                    result += "|ips=" + String.Join(",", newConnections.ToArray());

            } catch (Exception ex) {
                LogHelper.LogError(ex, true);
                result += "|ERROR:" + ex.Message;
            }
        }

        /// <summary>
        /// Times a page in two steps. A direct HttpWebRequest records |code and |length, then the
        /// browser loads the page and the method adds |os, |ie, |total, |main and |api.
        /// HttpHelper.ResolveDNS runs after the try, whatever the outcome.
        /// </summary>
        public void GetPageLoadTimeIE(ref bool cancelCommand, ref string result, string url, bool full, bool cache = false, int timeout = 60000, Boolean resolveDNS = false) {
            if (timeout > 60000)
                timeout = 60000;

            try {
                // The probe request bypasses the cache. An error status makes GetResponse throw a
                // WebException, which the catch handles, so the browser is never started.
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                using (var response = (HttpWebResponse)req.GetResponse()) {
                    result += "|code=" + (int)response.StatusCode + "|length=" + response.ContentLength;
                }

                RunBrowserThread(url, cache);

                // wait for document completed event
                DateTime dt1 = DateTime.UtcNow;
                while ((DateTime.UtcNow - dt1).TotalMilliseconds < timeout) {
                    Application.DoEvents();
                    if (cancelCommand || (dtDocument != DateTime.MaxValue && LastDocumentCompleted != DateTime.MaxValue && BrowserState == WebBrowserReadyState.Complete))
                        break;
                    Thread.Sleep(20);
                }
                // time wasted waiting for complete event
                var dtWaste = DateTime.UtcNow - LastDocumentCompleted;
                dtTotal = DateTime.UtcNow;
                // The script readers touch the Document, so they run on the browser thread through
                // Invoke, which waits for them. full picks the JSON of all entries instead of the
                // last resource's end time and count.
                if (Browser != null) {
                    if (Browser.InvokeRequired) {
                        if (full)
                            Browser.Invoke(new GetResultHandler(GetPerformanceAPIResultFull));
                        else
                            Browser.Invoke(new GetResultHandler(GetPerformanceAPIResult));
                    }
                    else {
                        if (full)
                            GetPerformanceAPIResultFull();
                        else
                            GetPerformanceAPIResult();
                    }
                }

                // BeginInvoke only posts ExitThread to the browser thread and does not wait for
                // that thread to finish.
                if (Browser != null)
                    Browser.BeginInvoke(new GetResultHandler(Application.ExitThread));
                Application.ExitThread();

                if (!cancelCommand) {
                    // Example: Navigate at 0 ms, top document completed at 900 ms, last
                    // DocumentCompleted at 1200 ms and waiting ended at 1230 ms. Then dtWaste is
                    // 30, total is 1230 - 30 = 1200 and main is 900. If the top document never
                    // completed, main is 0.
                    result += "|os=" + Environment.OSVersion.Version.ToString() + (!String.IsNullOrEmpty(Environment.OSVersion.ServicePack) ? "-" + Environment.OSVersion.ServicePack.Replace("Service Pack ", "SP") : "") + "|ie=" + IEVersion + "|total=" + (LastDocumentCompleted == DateTime.MaxValue ? 0L : (long)((dtTotal - dtStart).TotalMilliseconds - dtWaste.TotalMilliseconds)) + "|main=" + (dtDocument == DateTime.MaxValue ? 0L : (long)((dtDocument - dtStart).TotalMilliseconds)) + "|api=" + PerformanceAPIResult;
                }
                else {
                    // After a cancel, only the raw time from Navigate to the end of waiting is
                    // reported, without main or api.
                    result += "|os=" + Environment.OSVersion.Version.ToString() + (!String.IsNullOrEmpty(Environment.OSVersion.ServicePack) ? "-" + Environment.OSVersion.ServicePack.Replace("Service Pack ", "SP") : "") + "|ie=" + IEVersion + "|total=" + (long)((dtTotal - dtStart).TotalMilliseconds);
                }

            } catch (Exception ex) {
                LogHelper.LogError(ex, true);
                // Only an exception of exactly type WebException that carries a response adds its
                // status code and length, with total=-1; every other failure adds |ERROR: and the
                // message.
                if (ex.GetType() == typeof(WebException) && ((WebException)ex).Response != null) {
                    result += "|code=" + (int)((HttpWebResponse)((WebException)ex).Response).StatusCode + "|length=" + ((WebException)ex).Response.ContentLength + "|os=" + Environment.OSVersion.Version.ToString() + (!String.IsNullOrEmpty(Environment.OSVersion.ServicePack) ? "-" + Environment.OSVersion.ServicePack.Replace("Service Pack ", "SP") : "") + "|ie=" + IEVersion + "|total=-1";
                    ((WebException)ex).Response.Close();
                }
                else
                    result += "|ERROR:" + ex.Message;
            }

            HttpHelper.ResolveDNS(ref result, url, resolveDNS);
        }

        /// <summary>
        /// A parameterless signature used to pass the script readers and Application.ExitThread to
        /// Invoke and BeginInvoke.
        /// </summary>
        private delegate void GetResultHandler();

        /// <summary>
        /// Waits for a "fully loaded" page: after completion it also needs more than
        /// timeoutFromLastActivity ms with no Navigating, Navigated or DocumentCompleted event. It
        /// then adds |os, |ie, |fullyLoaded and the timing pairs from GetPerformanceAPIResultWPT,
        /// followed by the output of HttpHelper.ResolveDNS.
        /// </summary>
        public void GetPageLoadTimeWPTIE(ref bool cancelCommand, ref string result, string url, bool cache = false, int timeout = 60000, int timeoutFromLastActivity = 2000, Boolean resolveDNS = false) {
            if (timeout > 60000)
                timeout = 60000;

            try {
                RunBrowserThreadWPT(url, cache);

                // dt is taken on this thread after the browser thread has started, so fullyLoaded
                // counts from here, not from dtStart.
                DateTime dt = DateTime.UtcNow;
                TimeSpan ts = TimeSpan.Zero;
                // wait for Document Completed
                while ((DateTime.UtcNow - dt).TotalMilliseconds < timeout) {
                    Application.DoEvents();
                    // ts is the quiet time since the last browser event; the value from the last
                    // pass is subtracted from the elapsed time below.
                    ts = DateTime.UtcNow - dtLastActivity;
                    if (cancelCommand || (dtDocument != DateTime.MaxValue && LastDocumentCompleted != DateTime.MaxValue && BrowserState == WebBrowserReadyState.Complete && ts.TotalMilliseconds > timeoutFromLastActivity))
                        break;
                    Thread.Sleep(20);
                }

                dtTotal = DateTime.UtcNow;
                var timeWasted = dtTotal - LastDocumentCompleted;

                if (Browser != null) {
                    if (Browser.InvokeRequired) {
                            Browser.Invoke(new GetResultHandler(GetPerformanceAPIResultWPT));
                    }
                    else {
                        GetPerformanceAPIResultWPT();
                    }
                }

                if (Browser != null)
                    Browser.BeginInvoke(new GetResultHandler(Application.ExitThread));
                Application.ExitThread();

                result += "|os=" + Environment.OSVersion.Version.ToString() + (!String.IsNullOrEmpty(Environment.OSVersion.ServicePack) ? "-" + Environment.OSVersion.ServicePack.Replace("Service Pack ", "SP") : "") + "|ie=" + IEVersion;
                // Example: waiting starts at 0, the last event comes at 3500 ms and the quiet
                // spell passes 2000 ms at 5520 ms, so ts is about 2020 and fullyLoaded about 3500.
                // PerformanceAPIResult is appended with no separator because its pairs already
                // start with '|'.
                result += "|fullyLoaded=" + (long)((dtTotal - dt).TotalMilliseconds - ts.TotalMilliseconds) + PerformanceAPIResult;
            } catch (Exception ex) {
                result += "|ERROR:" + ex.Message;
                LogHelper.LogError(ex, true);
            }

            HttpHelper.ResolveDNS(ref result, url, resolveDNS);
        }


        #region javascript api

        /// <summary>
        /// Runs a page script that takes the last resource timing entry and returns its end time
        /// (startTime + duration) and the entry count, joined by '#'. For example, an entry
        /// starting at 800 ms and lasting 150 ms, out of 12 entries, gives "950#12". Errors are
        /// appended to the result and logged.
        /// </summary>
        private void GetPerformanceAPIResult() {
            try { 
                PerformanceAPIResult = "";
                if (Browser.Document != null) {    
                    object resultRequestNo = Browser.Document.InvokeScript("eval", new object[] { "var entries = window.performance.getEntriesByType('resource'); (entries[entries.length-1].startTime + entries[entries.length-1].duration) + '#' + entries.length;" });
                    if (resultRequestNo != null)
                        PerformanceAPIResult = resultRequestNo.ToString();
                }
            } catch (Exception ex) { PerformanceAPIResult += ex.Message; LogHelper.LogError(ex, false); }
        }

        /// <summary>
        /// Stores the page's full performance entry list as a JSON string; on an exception, the
        /// message is appended instead.
        /// </summary>
        private void GetPerformanceAPIResultFull() {
            try { 
                PerformanceAPIResult = "";
                if (Browser.Document != null) {    
                    object resultJSON = Browser.Document.InvokeScript("eval", new object[] { "JSON.stringify(window.performance.getEntries());" });
                    PerformanceAPIResult = resultJSON.ToString();
                }
            } catch (Exception ex) { PerformanceAPIResult += ex.Message; LogHelper.LogError(ex, false); }
        }

        // fully loaded: documentComplete
        private void GetPerformanceAPIResultWPT() {
            // Runs a script that checks for the Performance API and returns '|name=value' pairs,
            // each added only when its timing fields are non-zero. Values are milliseconds from
            // navigationStart, except dnsLookup, initialConnection and contentDownload, which are
            // durations, and FRST, the first resource's rounded startTime. It then adds |length
            // from the document stream and |errors from the NavigateError list.
            try {
                PerformanceAPIResult = "";
                if (Browser.Document != null) {
                    // firstByte/TTFB 
                    object resultTTFB = Browser.Document.InvokeScript("eval", new object[] { @"(function(){
	if (!('performance' in window) || !('timing' in window.performance) || !('navigation' in window.performance))
		return '|ERROR:Performance API is not supported';

	var result = '';
	var timing = window.performance.timing;
	if ((timing.domainLookupStart != 0) && (timing.domainLookupEnd != 0))
		result += '|dnsLookup='+(timing.domainLookupEnd-timing.domainLookupStart);
	if ((timing.connectStart != 0) && (timing.connectEnd != 0))
		result += '|initialConnection='+(timing.connectEnd-timing.connectStart);
	if (timing.responseStart != 0)
		result += '|TTFB='+(timing.responseStart-timing.navigationStart);
	var resources = window.performance.getEntriesByType('resource');
	if (resources.length > 0)
		result += '|FRST='+Math.round(resources[0].startTime);
	if ((timing.responseStart != 0) && (timing.responseEnd != 0))
		result += '|contentDownload='+(timing.responseEnd-timing.responseStart);
	if (timing.msFirstPaint != 0)
		result += '|msFirstPaint='+(timing.msFirstPaint-timing.navigationStart);
	if (timing.domContentLoadedEventStart != 0)
		result += '|domContentLoadedStart='+(timing.domContentLoadedEventStart-timing.navigationStart);
	if (timing.domContentLoadedEventEnd != 0)
		result += '|domContentLoadedEnd='+(timing.domContentLoadedEventEnd-timing.navigationStart);
	if (timing.loadEventStart != 0)
		result += '|loadEventStart='+(timing.loadEventStart-timing.navigationStart);
	if (timing.loadEventEnd != 0)
		result += '|loadEventEnd='+(timing.loadEventEnd-timing.navigationStart);
	if (timing.domComplete != 0)
		result += '|documentComplete='+(timing.domComplete-timing.navigationStart);

	return result;
})();"
                    });
                    
                    // A null script result leaves the empty string, but length and errors are
                    // still added after it.
                    if (resultTTFB != null)
                        PerformanceAPIResult = resultTTFB.ToString();

                    //result length
                    if (Browser.DocumentStream != null) {
                        PerformanceAPIResult += "|length="+Browser.DocumentStream.Length;
                    }

                    if (Errors.Count > 0) {
                        // Entries are joined with '^' rather than '|', so all of them form a
                        // single errors field.
                        PerformanceAPIResult += "|errors=" + String.Join("^", Errors.ToArray());
                    }
                }
            } catch (Exception ex) { PerformanceAPIResult += "|ERROR:" + ex.Message; LogHelper.LogError(ex, false); }
        }
        #endregion
        #region helper methods
        /// <summary>
        /// Defines getPerformanceTiming in the page, calls it, and writes its eight '|'-separated
        /// timing differences and last-resource summary to the console, along with a separate
        /// last-resource query. It changes no fields.
        /// </summary>
        private void PrintResult() {
            string sc3 = "function getPerformanceTiming() { var result1 = window.performance.timing.loadEventEnd-window.performance.timing.navigationStart;";
            sc3 += " var result2 = window.performance.timing.domainLookupStart-window.performance.timing.fetchStart;";
            sc3 += " var result3 = window.performance.timing.domainLookupEnd-window.performance.timing.domainLookupStart;";
            sc3 += " var result4 = window.performance.timing.connectEnd-window.performance.timing.connectStart;";
            sc3 += " var result5 = window.performance.timing.responseStart-window.performance.timing.requestStart;";
            sc3 += " var result6 = window.performance.timing.responseEnd-window.performance.timing.responseStart;";
            sc3 += " var result7 = window.performance.timing.domComplete-window.performance.timing.domLoading;";
            sc3 += " var result8 = window.performance.timing.loadEventEnd-window.performance.timing.loadEventStart;";
            sc3 += @" var test = window.performance.getEntriesByType('resource'); var test1 = test[test.length-1].startTime + ' test ' + test[test.length-1].duration + ' test ' + test.length;";
            sc3 += @" return result1+'|'+result2+'|'+result3+'|'+result4+'|'+result5+'|'+result6+'|'+result7+'|'+result8+'|'+test1; }";

            if (Browser.Document != null) {
                // execScript only defines the function in the page's scope; the next line calls it
                // by name through InvokeScript.
                Browser.Document.InvokeScript("execScript", new object[] { sc3, "JavaScript" });
                object res = Browser.Document.InvokeScript("getPerformanceTiming");
                object res1 = Browser.Document.InvokeScript("eval", new object[] { @"var test = window.performance.getEntriesByType('resource'); test[test.length-1].startTime + ' test ' + test[test.length-1].duration + ' test ' + test.length" });
                Console.WriteLine("performance.timeline=" + res1);
                Type type = res.GetType();
                Console.WriteLine("performance.timing=" + res);
            }
            else
                Console.WriteLine("error document is null");
        }
        #endregion
    }
}
