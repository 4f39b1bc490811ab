/*
 * Measures network quality in two ways. Static helpers resolve host names and run ICMP pings, TCP
 * connect pings, router pings and trace routes, appending "|"- or "#"-separated key=value text to
 * a caller's result string. An instance runs a timed, multi-threaded HTTP download test and then
 * an upload test. During each test every worker thread records its cumulative bytes and elapsed
 * time into a shared dictionary keyed by managed thread ID, guarded by oLock. RunSpeedTest samples
 * those records at a fixed rate, publishes progress to the registry, and finally reduces the
 * samples to min, max, average and median results.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Globalization;
using System.Threading;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace RallaRix
{

	/// <summary>
	/// An instance serves one RunSpeedTest at a time: the stop flags, upload size and result fields
	/// are shared between the coordinating thread and the worker threads it starts, and
	/// RunSpeedTest resets them at its start.
	/// </summary>
	public class SpeedtestMT
	{

		/// <summary>
		/// Average round-trip time in milliseconds from GetPingTime; -1 when no ping succeeded.
		/// </summary>
		public double PingTime;

		/// <summary>
		/// Sum over the download threads of each thread's final rate, bytes*8 per millisecond,
		/// which is kilobits per second.
		/// </summary>
		public double DownloadSpeed;

		/// <summary>
		/// Sum of the final byte counts of all download threads.
		/// </summary>
		public long DownloadedBytes;

		/// <summary>
		/// Min, Max, Average and Median of the sampled total download rate, replaced by figures for
		/// the trimmed band of samples when that band is non-empty.
		/// </summary>
		public SpeedResult DownloadResult;

		public BandwidthMeter DownloadBandwidth;

		/// <summary>
		/// Per-thread download progress keyed by managed thread ID; an entry is null from thread
		/// creation until that thread's first read, then holds its latest cumulative record.
		/// </summary>
		public Dictionary<int, SpeedtestData> DownloadData;


		/// <summary>
		/// Upload counterpart of DownloadSpeed, summed the same way from the upload threads' last
		/// records.
		/// </summary>
		public double UploadSpeed;

		public long UploadedBytes;

		public BandwidthMeter UploadBandwidth;

		/// <summary>
		/// Per-thread upload progress, filled the same way as DownloadData.
		/// </summary>
		public Dictionary<int, SpeedtestData> UploadData;

		/// <summary>
		/// Upload figures, replaced by those of the fastest half of the samples when that half is
		/// non-empty.
		/// </summary>
		public SpeedResult UploadResult;


		/// <summary>
		/// Set by RunSpeedTest once sampling ends; worker loops read it after each chunk and exit.
		/// </summary>
		private bool bStopDownloadThreads = false;

		private bool bStopUploadThreads = false;

		/// <summary>
		/// Payload bytes each upload thread sends between the multipart header and footer;
		/// RunSpeedTest overwrites it with uploadTimes32kB * 32768.
		/// </summary>
		private long lUploadSize = 100 * 1024 * 1024; // 100 MB


		/// <summary>
		/// Guards the workers' writes into the Data dictionaries and the copy taken by
		/// GetCurrentSpeed.
		/// </summary>
		private object oLock = new object();



		public SpeedtestMT ()
		{

		}

		///http://stackoverflow.com/questions/4515312/checking-for-ipv6-support-with-c-sharp
		public static bool HasIPv6Connectivity(string host)
		{
			// Judged only by the DNS answer: true when any returned address is IPv6. No packet is
			// sent, and a failed lookup yields false.
			try
			{
				IPAddress[] ipAddresses = Dns.GetHostAddresses(host);

				List<string> ipv6 = new List<string>();
				foreach (IPAddress ipAddress in ipAddresses)
				{
					if (ipAddress.AddressFamily == AddressFamily.InterNetworkV6)
						ipv6.Add(ipAddress.ToString());
				}

				if (ipv6.Count > 0)
					return true;
			}
			catch (Exception) 
			{
			}

			return false;
		}


		public static string GetHostAddresses(string host, bool ipv4only = false, bool ipv6only = false)
		{
			try
			{
				// Both flags together can match no family, so the call returns "" before any
				// lookup.
				if (ipv4only)
				{
					if (ipv6only)
						return "";
				}

				IPAddress[] ipAddresses = Dns.GetHostAddresses(host);

				List<string> ip = new List<string>();
				foreach (IPAddress ipAddress in ipAddresses)
				{
					// Family filter shared with GetFirstHostIPAddress: with no flag every address
					// is kept, ipv4only keeps InterNetwork and ipv6only keeps InterNetworkV6.
					if ((!ipv4only && !ipv6only) || (ipv4only && ipAddress.AddressFamily == AddressFamily.InterNetwork) || (ipv6only && ipAddress.AddressFamily == AddressFamily.InterNetworkV6))
						ip.Add(ipAddress.ToString());
				}

				if (ip.Count > 0)
					return String.Join("|", ip.ToArray());
			}
			catch (Exception e)
			{
				// For the host name compared here the error text is still returned; only the log
				// entry is left out.
				if (host != "i-dont-exist.lookup.example")
					LogHelper.LogError(e, false);
				// The leading '|' lets callers append this text directly to a '|'-separated
				// result, and GetFirstHostIPAddress detects it by the "|ERROR:" prefix.
				return "|ERROR:" + e.Message;
			}

			return "";
		}


		/// <summary>
		/// Resolves host to one address and appends "|ip=..." to result, plus "|hostname=..." when
		/// a name is known or resolve is set, then returns true. On failure it appends "|ERROR:..."
		/// and returns false. The ping and trace methods call it first and return at once on false,
		/// so their output then holds only the error.
		/// </summary>
		public static bool GetFirstHostIPAddress(ref string result, out IPAddress ipAddress, string host, bool resolve, bool ipv4only, bool ipv6only)
		{
			ipAddress = null;

			if (String.IsNullOrEmpty(host))
			{
				result += "|ERROR:host NULL or EMPTY";
				return false;
			}

			try
			{
				//IPv4 or IPv6 only
				string hostname = "";
				if (IPAddress.TryParse(host, out ipAddress))
				{
					//IP
					if ((!ipv4only && !ipv6only) || (ipv4only && ipAddress.AddressFamily == AddressFamily.InterNetwork) || (ipv6only && ipAddress.AddressFamily == AddressFamily.InterNetworkV6))
					{
						//only if match IPv4 or IPv6 option
						if (resolve)
							hostname = SpeedtestMT.GetHostByAddress(ipAddress);
					}
					else
					{
						result += "|ERROR:ip NULL or EMPTY";
						return false;
					}
				}
				else
				{
					// For a name, hostname is the given name, so "|hostname=" is written even when
					// resolve is false.
					hostname = host;
					//HostName
					string ip = SpeedtestMT.GetHostAddresses(host, ipv4only, ipv6only);
					if (String.IsNullOrEmpty(ip))
					{
						result += "|ERROR:ip NULL or EMPTY";
						return false;
					}
					else if (ip.StartsWith("|ERROR:"))
					{
						result += ip;
						return false;
					}
					// Takes the first entry of the '|'-joined list; with no flag set, DNS order
					// decides which family is used.
					ipAddress = IPAddress.Parse(ip.Split('|')[0]);
				}

				result += "|ip=" + ipAddress.ToString();
				if (resolve || hostname != "")
					result += "|hostname=" + hostname;

				return true;
			}
			catch (Exception e)
			{
				LogHelper.LogError(e, true);
				result += "|ERROR:" + e.Message;
			}

			return false;
		}


		/// <summary>
		/// Returns the first DNS address that passes the family filter. It returns null when none
		/// does, when the lookup fails, or when both flags are set, in which case no lookup is
		/// made.
		/// </summary>
		public static IPAddress GetFirstHostIPAddress(string host, bool ipv4only = false, bool ipv6only = false)
		{
			try
			{
				if (!ipv4only || !ipv6only)
				{
					IPAddress[] ipAddresses = Dns.GetHostAddresses(host);
					foreach (IPAddress ipAddress in ipAddresses)
					{
						if ((!ipv4only && !ipv6only) || (ipv4only && ipAddress.AddressFamily == AddressFamily.InterNetwork) || (ipv6only && ipAddress.AddressFamily == AddressFamily.InterNetworkV6))
							return ipAddress;
					}
				}
			}
			catch (Exception e)
			{
				LogHelper.LogError(e, false);
			}

			return null;
		}

		/// <summary>
		/// Returns the HostName of Dns.GetHostEntry for a name or address; any error is logged and
		/// yields "".
		/// </summary>
		public static string GetHostEntry(string hostNameOrAddress)
		{
			try
			{
				IPHostEntry ipHostEntry = Dns.GetHostEntry(hostNameOrAddress);
				return ipHostEntry.HostName;
			}
			catch (Exception e)
			{
				LogHelper.LogError(e, false);
			}

			return "";
		}

		/// <summary>
		/// Reverse lookup. Errors go to standard error rather than the log and yield "", so a
		/// failed lookup shows as an empty hostname in ping output.
		/// </summary>
		public static string GetHostByAddress(IPAddress ipAddress)
		{
			try
			{
				IPHostEntry ipHostEntry = Dns.GetHostByAddress(ipAddress);
				return ipHostEntry.HostName;
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("ERROR:GetHostByAddress():" + ipAddress.ToString() + ":" + e.Message);
			}

			return "";
		}


		/// <summary>
		/// Clamps only the upper ends: count to 100, timeout and sleep to 5000 ms, and ttl to 255.
		/// A bufferSize outside 1..65500 becomes 65500, so 0 or a negative size turns into the
		/// largest payload. Zero or negative count, timeout and sleep pass through unchanged.
		/// </summary>
		public static void CheckPingParams(ref int count, ref int timeout, ref int sleep, ref int bufferSize, ref int ttl)
		{
			try
			{
				if (count > 100)
					count = 100;
				if (timeout > 5000)
					timeout = 5000;
				if (sleep > 5000)
					sleep = 5000;
				if (bufferSize < 1 || bufferSize > 65500)
					bufferSize = 65500;
				if (ttl > 255)
					ttl = 255;
			}
			catch (Exception e)
			{
				LogHelper.LogError(e, true);
			}
		}

		/// <summary>
		/// Pings an already known address and is used for trace-route hops. failedPings holds
		/// statuses already collected for the hop, e.g. "TimedOut,", and goes in front of the new
		/// replies. Output uses '#' as separator, "ip=...#hostname=...#pings=TimedOut,12,13", and
		/// the leading '#' is removed only when result began empty.
		/// </summary>
		public static void GetPing(ref bool cancelCommand,ref string result, string failedPings, IPAddress ipAddress, int count = 3, int timeout = 5000, int sleep = 1000, int bufferSize = 32, int ttl = 128, bool dontFragment = false, bool resolve = false, bool ipv4only = false, bool ipv6only = false)
		{
			try
			{
				string hostname = "";

				Func<IPAddress, string> func = null;
				IAsyncResult res = null;
				// The reverse lookup runs as an asynchronous delegate call while the pings are
				// sent; EndInvoke below blocks until it has finished.
				if (resolve)
				{
					func = new Func<IPAddress, string>(SpeedtestMT.GetHostByAddress);
					res = func.BeginInvoke(ipAddress, null, null);
				}

				CheckPingParams(ref count, ref timeout, ref sleep, ref bufferSize, ref ttl);

				// Payload of bufferSize ASCII 'a' bytes; the default of 32 gives 32 bytes.
				byte[] buffer = Encoding.ASCII.GetBytes(new string('a', bufferSize));

				PingOptions options = new PingOptions(ttl, dontFragment);

				List<long> rtts = new List<long>(count);
				int tries = 0;
				int pingsCount = 0;
				string pings = "#pings=" + failedPings;

				Ping pingSender = new Ping();
				for (int i = 0; i < count; i++)
				{
					tries++;
					PingReply reply = pingSender.Send(ipAddress, timeout, buffer, options);
					if (reply.Status == IPStatus.Success)
					{
						pingsCount++;
						pings += reply.RoundtripTime.ToString();
						rtts.Add(reply.RoundtripTime);
					}
					else
						pings += reply.Status;

					// Checked after each reply, so a cancel keeps the reply just received and
					// skips the sleep.
					if (cancelCommand)
						break;

					// No comma or sleep follows the last ping, so the list has exactly one entry
					// per ping sent.
					if (i < count - 1)
					{
						pings += ",";
						System.Threading.Thread.Sleep(sleep);
					}
				}

				if (resolve)
					hostname = func.EndInvoke(res);
                                
				result += "#ip=" + ipAddress;
				if (resolve || hostname != "")
					result += "#hostname=" + hostname;
				result += pings;

				//Clear # as first char
				if (result.StartsWith("#"))
					result = result.Substring(1);
			}
			catch (ArgumentException e)
			{
				LogHelper.LogError(e, false);
				result += "#ERROR:" + e.Message;
			}
			catch (Exception e)
			{
				LogHelper.LogError(e, true);
				result += "#ERROR:" + e.Message;
			}
		}

		/// <summary>
		/// Pings a host name or address and appends "|result=" with one round-trip time or IPStatus
		/// name per try, then packet and RTT statistics. Example: three tries with replies of 10
		/// and 30 ms and one timeout give "|result=10,TimedOut,30|packetStats=3,2,1,33". rttStats
		/// is then 10, 20 and 30, the rounded deviation, and (30-10)*100/30 = 66.
		/// </summary>
		public static void GetPing(ref bool cancelCommand, ref string result, string host, int count = 3, int timeout = 5000, int sleep = 1000, int bufferSize = 32, int ttl = 128, bool dontFragment = false, bool resolve = false, bool ipv4only = false, bool ipv6only = false)
		{
			try
			{
				IPAddress ipAddress;
				if (!GetFirstHostIPAddress(ref result, out ipAddress, host, resolve, ipv4only, ipv6only))
					return;

				CheckPingParams(ref count, ref timeout, ref sleep, ref bufferSize, ref ttl);

				byte[] buffer = Encoding.ASCII.GetBytes(new string('a', bufferSize));

				PingOptions options = new PingOptions(ttl, dontFragment);

				List<long> rtts = new List<long>(count);
				int tries = 0;
				int pingsCount = 0;
				result += "|result=";

				Ping pingSender = new Ping();
				for (int i = 0; i < count; i++)
				{
					tries++;
					PingReply reply = pingSender.Send(ipAddress, timeout, buffer, options);
					if (reply.Status == IPStatus.Success)
					{
						pingsCount++;
						result += reply.RoundtripTime.ToString();
						rtts.Add(reply.RoundtripTime);
					}
					else
						result += reply.Status;

					if (cancelCommand)
						break;

					if (i < count - 1)
					{
						result += ",";
						System.Threading.Thread.Sleep(sleep);
					}
				}

				// packetStats holds sent, received, lost and the integer loss percentage; tries is
				// 0 only when count was 0 or negative.
				if(tries > 0)
					result += string.Format("|packetStats={0},{1},{2},{3}", tries, pingsCount, tries - pingsCount, ((tries - pingsCount) * 100) / tries);
				else
					result += "|packetStats=-,-,-,-";
				// rttStats holds min, rounded mean, max, rounded standard deviation, and the
				// spread (max-min)*100/max as an integer percentage. The spread is 0 when max is
				// 0, which keeps the division from running on zero.
				if(rtts.Count > 0)
					result += string.Format("|rttStats={0},{1},{2},{3},{4}", rtts.Min(), Math.Round(rtts.Average()).ToString("f0"), rtts.Max(), Math.Round(MathHelper.StandardDeviation(rtts)).ToString("f0"), rtts.Max() != 0 ? ((rtts.Max() - rtts.Min()) * 100) / rtts.Max() : 0);
				else
					result += "|rttStats=-,-,-,-,-";
			}
			catch (ArgumentException e)
			{
				LogHelper.LogError(e, false);
				result += "|ERROR:" + e.Message;
			}
			catch (Exception e)
			{
				LogHelper.LogError(e, true);
				result += "|ERROR:" + e.Message;
			}
		}

		/// <summary>
		/// Times one TCP connect to ipAddress:port and returns the milliseconds as text. It returns
		/// "TimedOut" when no outcome arrives within timeout, or "ERROR:" plus the message when
		/// socket setup throws.
		/// </summary>
		public static string GetTCPPing(IPAddress ipAddress, int port, int timeout, int ttl)
		{
			try
			{
				// The socket takes the address's family, so IPv4 and IPv6 addresses both connect.
				using (Socket s = new Socket(ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
				{
					s.Blocking = true;

					// Disable Nagle’s Algorithm for this tcp socket.
					s.NoDelay = true;

					// The Int16 cast holds for the callers here because CheckPingParams caps ttl
					// at 255 before this is reached.
					s.Ttl = (Int16)ttl;           
					s.SendTimeout = timeout;
					s.ReceiveTimeout = timeout;

					Stopwatch sw = new Stopwatch();
					sw.Start();
					// The callback runs only once the connect attempt completes, success or
					// refusal alike. A refused connect therefore also counts as a measured time.
					// TimedOut is true when the wait runs out first. It comes from the wait alone,
					// since closing the socket after a timeout runs the callback too.
					IAsyncResult ar = s.BeginConnect(ipAddress, port,
						delegate(IAsyncResult o)
						{
							sw.Stop();
						}, null);

					bool TimedOut = !ar.AsyncWaitHandle.WaitOne(timeout, true);
					// Stopping here too covers the timed-out case. Stop on an already stopped
					// watch does nothing, so whichever of the two calls comes first fixes the
					// time.
					sw.Stop();
					s.Close();
					if (TimedOut)
						return "TimedOut";
					return sw.ElapsedMilliseconds.ToString();
				}
            }
            catch (Exception e)
            {
                LogHelper.LogError(e, true);
                return "ERROR:" + e.Message;
			}
		}



		/// <summary>
		/// Repeats TCP connect timing count times, with the same output layout as the ICMP GetPing
		/// overload; failed entries appear as "TimedOut" or the "ERROR:..." text. A port above
		/// 65535 is capped.
		/// </summary>
		public static void GetTCPPing(ref bool cancelCommand, ref string result, string host, int port = 80, int count = 3, int timeout = 5000, int sleep = 1000, int ttl = 128, bool resolve = false, bool ipv4only = false, bool ipv6only = false)
		{
            try
			{
				if (port > 0xFFFF)
					port = 0xFFFF;

				IPAddress ipAddress;
				if (!GetFirstHostIPAddress(ref result, out ipAddress, host, resolve, ipv4only, ipv6only))
					return;
				
				// Buffer size exists only to fill CheckPingParams' signature; a connect sends no
				// payload.
				int bufferSize = 0x20; //for CheckPingParams
				
				CheckPingParams(ref count, ref timeout, ref sleep, ref bufferSize, ref ttl);

				List<long> rtts = new List<long>(count);
				int tries = 0;
				int pingsCount = 0;
				result += "|result=";

				for (int i = 0; i < count; i++)
				{
					tries++;
					string rtt = GetTCPPing(ipAddress, port, timeout, ttl);
					// Only numeric results count as received, so only they reach long.Parse and
					// rtts.
					if (rtt != "TimedOut" && !rtt.StartsWith("ERROR:"))
					{
						pingsCount++;
						result += rtt;
						rtts.Add(long.Parse(rtt));
					}
					else
						result += rtt;

					if (cancelCommand)
						break;

					if (i < count - 1)
					{
						result += ",";
						System.Threading.Thread.Sleep(sleep);
					}
				}

				if (tries > 0)
					result += string.Format("|packetStats={0},{1},{2},{3}", tries, pingsCount, tries - pingsCount, ((tries - pingsCount) * 100) / tries);
				else
					result += "|packetStats=-,-,-,-";
				if (rtts.Count > 0)
					result += string.Format("|rttStats={0},{1},{2},{3},{4}", rtts.Min(), Math.Round(rtts.Average()).ToString("f0"), rtts.Max(), Math.Round(MathHelper.StandardDeviation(rtts)).ToString("f0"), rtts.Max() != 0 ? ((rtts.Max() - rtts.Min()) * 100) / rtts.Max() : 0);
				else
					result += "|rttStats=-,-,-,-,-";
			}
			catch (Exception e)
			{
				LogHelper.LogError(e, true);
				result += "|ERROR:" + e.Message;
			}
		}
		/// <summary>
		/// Each round first measures the nearest router, then the target. A TTL-1 echo to the
		/// target expires at the first hop, whose address is then pinged directly with TTL 1.
		/// Entries read "routerRtt:targetRtt", e.g. "1:14,2:15", and statistics come twice:
		/// packetRStats/rttRStats for the router, packetStats/rttStats for the target.
		/// </summary>
		public static void GetRouterPing(ref bool cancelCommand, ref string result, string host, int count = 3, int timeout = 5000, int sleep = 1000, int bufferSize = 32, int ttl = 128, bool dontFragment = false, bool resolve = false, bool ipv4only = false, bool ipv6only = false)
		{
			try
			{
				IPAddress ipAddress;
				if (!GetFirstHostIPAddress(ref result, out ipAddress, host, resolve, ipv4only, ipv6only))
					return;

				CheckPingParams(ref count, ref timeout, ref sleep, ref bufferSize, ref ttl);

				byte[] buffer = Encoding.ASCII.GetBytes(new string('a', bufferSize));

				PingOptions optionsTTL1 = new PingOptions(1, dontFragment);
				PingOptions optionsTTLX = new PingOptions(ttl, dontFragment);

				List<long> rttsR = new List<long>(count);
				List<long> rtts = new List<long>(count);
				int tries = 0;
				int pingsCount = 0;
				int triesR = 0;
				int pingsCountR = 0;
				result += "|result=";

				Ping pingSender = new Ping();
				for (int i = 0; i < count; i++)
				{
					tries++;
					PingReply reply = pingSender.Send(ipAddress, timeout, buffer, optionsTTL1);
					// When the first reply is not TtlExpired, for example when the target itself
					// answers at TTL 1, that reply stands as the router value.
					if (reply.Status == IPStatus.TtlExpired)
						reply = pingSender.Send(reply.Address, timeout, buffer, optionsTTL1);

					// A cancel here drops the round before any of it is written.
					if (cancelCommand)
						break;

					if (reply.Status == IPStatus.Success)
					{
						pingsCountR++;
						result += reply.RoundtripTime.ToString();
						rttsR.Add(reply.RoundtripTime);
					}
					else
						result += reply.Status;
					result += ":";

					triesR++;
					// The target probe uses the caller's ttl, so it can reach past the first hop.
					reply = pingSender.Send(ipAddress, timeout, buffer, optionsTTLX);
					if (reply.Status == IPStatus.Success)
					{
						pingsCount++;
						result += reply.RoundtripTime.ToString();
						rtts.Add(reply.RoundtripTime);
					}
					else
						result += reply.Status;

					if (cancelCommand)
						break;

					if (i < count - 1)
					{
						result += ",";
						System.Threading.Thread.Sleep(sleep);
					}
				}

				if (triesR > 0)
					result += string.Format("|packetRStats={0},{1},{2},{3}", tries, pingsCountR, tries - pingsCountR, ((tries - pingsCountR) * 100) / tries);
				else
					result += "|packetRStats=-,-,-,-";
				if (rttsR.Count > 0)
					result += string.Format("|rttRStats={0},{1},{2},{3},{4}", rttsR.Min(), Math.Round(rttsR.Average()).ToString("f0"), rttsR.Max(), Math.Round(MathHelper.StandardDeviation(rttsR)).ToString("f0"), rttsR.Max() != 0 ? ((rttsR.Max() - rttsR.Min()) * 100) / rttsR.Max() : 0);
				else
					result += "|rttRStats=-,-,-,-,-";

				if (triesR > 0)
					result += string.Format("|packetStats={0},{1},{2},{3}", triesR, pingsCount, triesR - pingsCount, ((triesR - pingsCount) * 100) / triesR);
				else
					result += "|packetStats=-,-,-,-";
				if (rtts.Count > 0)
					result += string.Format("|rttStats={0},{1},{2},{3},{4}", rtts.Min(), Math.Round(rtts.Average()).ToString("f0"), rtts.Max(), Math.Round(MathHelper.StandardDeviation(rtts)).ToString("f0"), rtts.Max() != 0 ? ((rtts.Max() - rtts.Min()) * 100) / rtts.Max() : 0);
				else
					result += "|rttStats=-,-,-,-,-";
			}
			catch (Exception e)
			{
				LogHelper.LogError(e, true);
				result += "|ERROR:" + e.Message;
			}
		}

		/// <summary>
		/// Walks the route by raising the TTL from ttlStart. Each hop that answers TtlExpired is
		/// pinged through the first GetPing overload and added as "|ip=...#hostname=...#pings=...",
		/// and an answer from the target ends the walk. A TTL with no reply after count tries is
		/// added with empty ip, e.g. "|ip=#hostname=#pings=TimedOut,TimedOut,TimedOut".
		/// </summary>
		public static void GetTraceRoute(ref bool cancelCommand, ref string result, string host, int ttl = 128, int ttlStart = 1, int count = 3, int timeout = 5000, int maxErrors = 0, int sleep = 300, int bufferSize = 32, bool dontFragment = false, bool resolve = true, bool ipv4only = false, bool ipv6only = false)
		{
			try
			{
				if (ttlStart > 255)
					ttlStart = 255;

				if (maxErrors > 255)
					maxErrors = 255;

				IPAddress ipAddress;
				if (!GetFirstHostIPAddress(ref result, out ipAddress, host, resolve, ipv4only, ipv6only))
					return;

				CheckPingParams(ref count, ref timeout, ref sleep, ref bufferSize, ref ttl);

				byte[] buffer = Encoding.ASCII.GetBytes(new string('a', bufferSize));

				int actualErrors = 0;
				int actualTries = 0;
				string actualPings = "";

				Ping pingSender = new Ping();
				for (int i = ttlStart; i <= ttl; i++)
				{
					PingOptions options = new PingOptions(i, dontFragment);

					PingReply reply = pingSender.Send(ipAddress, timeout, buffer, options);

					string p = "";
					// The hop address comes from the expiry reply. Its ping gets only the tries
					// left for this TTL, and earlier failures for it lead the list: count 3 and
					// one TimedOut before the expiry give GetPing count 2 and
					// "#pings=TimedOut,12,13".
					if (reply.Status == IPStatus.TtlExpired)
					{
						GetPing(ref cancelCommand, ref p, actualPings, reply.Address, count - actualTries, timeout, sleep, bufferSize, ttl, dontFragment, resolve, ipv4only, ipv6only);
						result += "|" + p;
						actualErrors = 0;
						actualTries = 0;
						actualPings = "";
						if (cancelCommand)
							break;
					}
					else if (reply.Status == IPStatus.Success)
					{
						// Success means the target answered at this TTL; it is pinged like a hop
						// and the walk stops.
						GetPing(ref cancelCommand, ref p, actualPings, reply.Address, count - actualTries, timeout, sleep, bufferSize, ttl, dontFragment, resolve, ipv4only, ipv6only);
						result += "|" + p;
						break;
					}
					else
					{
						// Any other status repeats the same TTL through i--, until count tries are
						// used up.
						actualTries++;
						if (actualTries < count)
						{
							actualPings += reply.Status.ToString() + ",";
							i--;
							if (cancelCommand)
								break;
						}
						else
						{
							actualPings += reply.Status.ToString();
							// With resolve set the line still holds an empty "#hostname=",
							// matching the shape of resolved hops.
							result += "|ip=" + (resolve ? "#hostname=" : "") + "#pings=" + actualPings;
							actualTries = 0;
							actualPings = "";
							actualErrors++;
							// actualErrors counts consecutive TTLs with no answer and is reset by
							// any expiry reply. With maxErrors 0 it never equals the limit, so
							// unanswered hops never end the walk.
							if (actualErrors == maxErrors)
							{
								result += "|ERROR:maxErrors";
								break;
							}
						}
					}

					if (cancelCommand)
						break;
				}
			}
			catch (Exception e)
			{
				LogHelper.LogError(e, true);
				result += "|ERROR:" + e.Message;
			}
		}



		/// <summary>
		/// Finds the hop count only. It sends echoes with rising TTL and appends "|result=" with
		/// the first TTL at which the target answers. Every other status, TtlExpired included,
		/// counts as an error, so a nonzero maxErrors limits how many TTLs are tried; 0 sets no
		/// limit.
		/// </summary>
		public static void GetTraceRouteHops(ref bool cancelCommand, ref string result, string host, int ttl = 128, int ttlStart = 1, int timeout = 5000, int maxErrors = 0, int bufferSize = 32, bool dontFragment = false, bool resolve = true, bool ipv4only = false, bool ipv6only = false)
		{
			try
			{
				if (ttlStart > 255)
					ttlStart = 255;

				if (maxErrors > 255)
					maxErrors = 255;

				IPAddress ipAddress;
				if (!GetFirstHostIPAddress(ref result, out ipAddress, host, resolve, ipv4only, ipv6only))
					return;

				// count and sleep exist only for CheckPingParams; with sleep 0 the Thread.Sleep
				// below just yields the thread.
				int count = 0;
				int sleep = 0;
				CheckPingParams(ref count, ref timeout, ref sleep, ref bufferSize, ref ttl);

				byte[] buffer = Encoding.ASCII.GetBytes(new string('a', bufferSize));

				int errors = 0;

				Ping pingSender = new Ping();
				for (int i = ttlStart; i <= ttl; i++)
				{
					PingOptions options = new PingOptions(i, dontFragment);

					// This sends to the host string, which Ping resolves on its own, rather than
					// to the address found above.
					PingReply reply = pingSender.Send(host, timeout, buffer, options);
					if (reply.Status == IPStatus.Success)
					{
						result += "|result=" + i;
						break;
					}
					else
					{
						errors++;
						if (errors == maxErrors)
						{
							result += "|ERROR:maxErrors";
							break;
						}
					}
					Thread.Sleep(sleep);
				}
			}
			catch (Exception e)
			{
				LogHelper.LogError(e, true);
				result += "|ERROR:" + e.Message;
			}
		}



		/// <summary>
		/// Sends count echoes to the server's domain, waiting one second after each, and returns
		/// the mean of the successful round trips in ms. It returns -1 if none succeeded or an
		/// error occurred. Example: count 3 with replies of 20 and 24 ms and one timeout returns
		/// 22.
		/// </summary>
		public double GetPingTime(RallaRix.wsServers.Server server, int count)
		{
			try
			{
				Ping png = new Ping();

				// The default domain is written back into the server object, so later
				// GetDownloadURL and GetUploadURL calls see a non-empty Domain and take their
				// named-domain branches.
				if (String.IsNullOrEmpty(server.Domain))
				{
					//Default server
					server.Domain = "downloads.testserver.example";
				}

				List<Int64> Pings = new List<Int64>();
				for (int i = 0; i < count; i++)
				{
					PingReply reply = png.Send(server.Domain);
					if (reply.Status == IPStatus.Success)
						Pings.Add(reply.RoundtripTime);
					System.Threading.Thread.Sleep(1000);
				}

				if (Pings.Count > 0)
					return Pings.Average();
			}
			catch (Exception e)
			{
				LogHelper.LogError(e, true);
			}

			return -1;
		}

		/// <summary>
		/// Builds the payload URL as "random{payloadID}.jpg?guid=..." with a fresh GUID, e.g.
		/// "random10.jpg?guid=...". A folder path is inserted as given, so it needs its own leading
		/// and trailing slashes; "/" is used when it is empty. Returns null for a null server.
		/// </summary>
		public string GetDownloadURL(RallaRix.wsServers.Server server, int payloadID)
		{
			if (server != null)
			{
				string url = "random" + payloadID + ".jpg?guid=" + System.Guid.NewGuid();

				if (String.IsNullOrEmpty(server.Domain))
				{
					//Default server
					url = "http://downloads.testserver.example/" + url;
				}
				else
				{
					//Custom server
					url = "http://" + server.Domain + (String.IsNullOrEmpty(server.DownloadFolderPath) ? "/" : server.DownloadFolderPath) + url;
				}

				return url;
			}

			return null;
		}

		/// <summary>
		/// Thread body for one download connection. It streams the response in 32 KB reads and
		/// after each read replaces this thread's entry in param.Data with the elapsed ms and
		/// cumulative bytes. It stops after param.Timeout seconds, when bStopDownloadThreads is
		/// set, or at the end of the stream.
		/// </summary>
		public void GetDownloadSpeed(object parameter)
		{
			try
			{
				if (parameter == null)
					return;

				SpeedtestParameter param = (SpeedtestParameter)parameter;

				// The thread ID and current ticks after the GUID make every thread's URL distinct;
				// "&" fits because the URL already carries a query.
				HttpWebRequest http = (HttpWebRequest)WebRequest.Create(param.Url + "&ticks=" + Thread.CurrentThread.ManagedThreadId + "T" + DateTime.UtcNow.Ticks);

				// NoCacheNoStore keeps local caches out of the measured transfer.
				http.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);

				using (HttpWebResponse httpres = (HttpWebResponse)http.GetResponse())
				{
					using (Stream data = httpres.GetResponseStream())
					{
                        byte[] buffer = new byte[32768];
						int bytesRead = 0;
						long bytesReadTotal = 0;
						DateTime start = DateTime.UtcNow;
						DateTime now = start;

						do
						{
							bytesRead = data.Read(buffer, 0, buffer.Length);
							now = DateTime.UtcNow;
							bytesReadTotal += bytesRead;

							// A record is written after every read, including the final zero-byte
							// one, so the last entry holds the thread's total.
							SpeedtestData dataItem = new SpeedtestData((now - start).TotalMilliseconds, bytesReadTotal);
							lock (oLock)
							{
								param.Data[Thread.CurrentThread.ManagedThreadId] = dataItem;
							}                                                          
						}
						while ((now - start).TotalSeconds < param.Timeout && bStopDownloadThreads == false && bytesRead !=0);
					}
				}                                        
			}
			catch (WebException e)
			{
				// Ignore exceptions as we can have them due to forced connection close after test time passed.
				LogHelper.LogMessage("INFO: Caught WebException: " + e.Message);
			}
			catch (Exception e)
			{
				LogHelper.LogError(e, true);
			}
            LogHelper.LogMessage(Thread.CurrentThread.ManagedThreadId+": Thread finished");
		}


		public string GetUploadURL(RallaRix.wsServers.Server server)
		{
			if (server != null)
			{
				string url = "http://www.testserver.example/";

				if (!String.IsNullOrEmpty(server.Domain))
				{
					if (server.Domain == "downloads.testserver.example")
						url = "http://www.testserver.example/upload." + server.Script;
					else
						url = server.Scheme + "://" + server.Domain + server.UploadFolderPath + "upload." + server.Script;
				}
				else
					url += "upload.aspx"; //Default server

				return url;
			}

			return null;
		}

		/// <summary>
		/// Thread body for one upload connection: a multipart POST of a header, lUploadSize bytes
		/// of 'a' and the closing boundary, streamed with a fixed Content-Length. After each write
		/// it records elapsed ms and bytes sent in param.Data, and it stops early on param.Timeout
		/// or bStopUploadThreads.
		/// </summary>
		public void GetUploadSpeed(object parameter)
		{
            try
            {
                if (parameter == null)
                    return;

                SpeedtestParameter param = (SpeedtestParameter)parameter;

                // The hexadecimal tick count serves as the multipart boundary.
                string boundary = DateTime.Now.Ticks.ToString("x");
                
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("--" + boundary);
                sb.AppendLine("Content-Disposition: form-data; name=\"data\"");
                sb.AppendLine();
                
                byte[] bufferStart = Encoding.ASCII.GetBytes(sb.ToString());
                byte[] bufferData = (new byte[32768]).Select(p => (byte)97).ToArray();
                byte[] bufferEnd = Encoding.ASCII.GetBytes("--" + boundary + "--");
                long lDataSize = lUploadSize;
                // Content-Length must equal everything written: uploadTimes32kB 3200 gives
                // 104,857,600 data bytes plus the header and footer lengths.
                long lRequestSize = bufferStart.Length + lDataSize + bufferEnd.Length;
                
                HttpWebRequest http = (HttpWebRequest)HttpWebRequest.Create(param.Url);
                http.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                http.ContentType = "multipart/form-data; boundary=" + boundary;
                http.Method = "POST";
                http.KeepAlive = false;
                // With write buffering off and a fixed length, bytes go out as they are written,
                // so the recorded counts track what was sent rather than what was queued in
                // memory.
                http.AllowWriteStreamBuffering = false;
                http.ContentLength = lRequestSize;
                
                using (Stream data = http.GetRequestStream())
                {
                    long lRequestSizeSent = 0;

                    var start = DateTime.UtcNow;
                    var now = start;
                    // The first pass writes the header and each later pass one 32 KB chunk. The
                    // loop ends when another chunk would reach the total; the footer is shorter
                    // than a chunk, so a full run leaves exactly the footer outstanding.
                    while (lRequestSizeSent + bufferData.Length < lRequestSize)
                    {
                        // Write buffers
                        if (lRequestSizeSent <= 0)
                        {
                            data.Write(bufferStart, 0, bufferStart.Length);
                            lRequestSizeSent += bufferStart.Length;
                        }
                        else
                        {
                            data.Write(bufferData, 0, bufferData.Length);
                            lRequestSizeSent += bufferData.Length;
                        }

                        data.Flush();

                        now = DateTime.UtcNow;
                        SpeedtestData dataUpload = new SpeedtestData((now - start).TotalMilliseconds, lRequestSizeSent);
                        lock (oLock)
                        {
                            param.Data[System.Threading.Thread.CurrentThread.ManagedThreadId] = dataUpload;
                        }
                        
                        if ((now - start).TotalSeconds > param.Timeout || bStopUploadThreads)
                            break;
                    }

                    // True only when every data chunk went out; after an early stop the footer is
                    // not sent.
                    if (lRequestSizeSent + bufferEnd.Length == lRequestSize)
                    {
                        data.Write(bufferEnd, 0, bufferEnd.Length);
                        lRequestSizeSent += bufferEnd.Length;
                        data.Flush();

                        now = DateTime.UtcNow;
                        SpeedtestData dataUpload = new SpeedtestData((now - start).TotalMilliseconds, lRequestSizeSent);
                        lock (oLock)
                        {
                            param.Data[System.Threading.Thread.CurrentThread.ManagedThreadId] = dataUpload;
                        }
                    }
                }
                // The server's answer is taken and closed, so that the connection is released.
                http.GetResponse().Close();
            }
            catch (System.IO.IOException e)
            {
                // Ignore exceptions as we can have them due to forced connection close after test time passed.
                LogHelper.LogMessage("INFO: Caught IOException: " + e.Message);
            }
            catch (WebException e)
            {
                // Ignore exceptions as we can have them due to forced connection close after test time passed.
                LogHelper.LogMessage("INFO: Caught WebException: " + e.Message);
            }
            catch (Exception e)
            {
                LogHelper.LogMessage("ExceptionType: " + e.GetType());
                LogHelper.LogError(e, true);
            }

            LogHelper.LogMessage(Thread.CurrentThread.ManagedThreadId+": Thread finished");
        }




        /// <summary>
        /// Adds one sample of the combined rate across threads to list and returns true. It returns
        /// false without adding anything while no thread has recorded bytes. Rates are bytes*8 per
        /// millisecond, i.e. kilobits per second.
        /// </summary>
        public bool GetCurrentSpeed(List<CurrentSpeedData> list, Dictionary<int, SpeedtestData> data)
        {
            Dictionary<int, SpeedtestData> dataCopy;
            lock (oLock)
            {
                // The copy is taken under the lock so workers can keep writing while it is read.
                dataCopy = new Dictionary<int, SpeedtestData>(data);
            }

            long currentBytes = 0;
            double currentSpeed = 0;
            foreach (var speedData in dataCopy)
            {
                if (speedData.Value != null)
                {
                    // Null entries (threads not yet reading) and records with zero bytes or zero
                    // time are skipped.
                    if ((speedData.Value.Bytes > 0) && (speedData.Value.Miliseconds > 0))
                    {
                        currentBytes += speedData.Value.Bytes;
                        // For the first sample, the rate is the sum of each thread's average since
                        // its start.
                        currentSpeed += (speedData.Value.Bytes * 8) / speedData.Value.Miliseconds;
                    }
                }
            }

            if (currentBytes != 0)
            {
                if (list.Count > 0)
                {
                    DateTime dtCurrTime = DateTime.UtcNow;
                    // Later samples use the change since the previous sample: 1,000,000 to
                    // 1,250,000 bytes over 100 ms gives 250,000*8/100 = 20,000 kbit/s.
                    currentSpeed = ((double)(currentBytes - list.Last().Bytes) * 8) / (dtCurrTime - list.Last().DateTime).TotalMilliseconds;
                    list.Add(new CurrentSpeedData(DateTime.UtcNow, currentSpeed, currentBytes));
                }
                else
                {
                    list.Add(new CurrentSpeedData(DateTime.UtcNow, currentSpeed, currentBytes));
                }

                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Runs ping, then download, then upload, writing status, progress and live rates to
        /// regKey. Each phase starts threadCount workers, samples them testTime*samplesPerSecond
        /// times, then sets the stop flag and joins them before computing results. Returns true
        /// when both phases complete; it returns false for a null server or after an exception,
        /// leaving the fields as far as they got.
        /// </summary>
        public bool RunSpeedTest(RallaRix.wsServers.Server server, Microsoft.Win32.RegistryKey regKey, int threadCount, int testTime, int samplesPerSecond = 10, int downloadPayloadID = 10, int uploadTimes32kB = 3200)
        {
            try
            {
                // Reset so a second run on the same instance starts with running workers and empty
                // results.
                bStopDownloadThreads = false;
                bStopUploadThreads = false;

                PingTime = 0;

                DownloadSpeed = 0;
                DownloadedBytes = 0;
                DownloadBandwidth = null;
                DownloadData = null;
                DownloadResult = null;


                UploadSpeed = 0;
                UploadedBytes = 0;
                UploadBandwidth = null;
                UploadData = null;
                UploadResult = null;

                if (server != null)
                {
                    SpeedCheck.SetRegistryValue(regKey, "ST_Status", "Ping", true);
                    // Example: uploadTimes32kB 3200 gives 3200 * 32768 = 104,857,600 bytes per
                    // upload thread.
                    lUploadSize = uploadTimes32kB * 32768;

                    LogHelper.LogMessage("Starting ping...");
                    PingTime = GetPingTime(server, 3);
                    LogHelper.LogMessage("PingTime: " + PingTime.ToString("f1"));
                    SpeedCheck.SetRegistryValue(regKey, "ST_Ping", PingTime.ToString("f0"), true);


                    // Raised so all threadCount requests to the same host can be open at once
                    // instead of waiting on the per-host connection limit.
                    if (threadCount > ServicePointManager.DefaultConnectionLimit)
                        ServicePointManager.DefaultConnectionLimit = threadCount;

                    // Replaces the process-wide callback: a server certificate passes only when
                    // SslPolicyErrors is None.
                    ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(
                        (sender, certificate, chain, errors) => {
                        return errors == SslPolicyErrors.None;
                    });

                    LogHelper.LogMessage("Starting parallel download...");
                    string strURL = GetDownloadURL(server, downloadPayloadID);
                    SpeedCheck.SetRegistryValue(regKey, "ST_Status", "Download", true);

                    List<Thread> threadsDownload = new List<Thread>(threadCount);
                    DownloadData = new Dictionary<int, SpeedtestData>();
                    DownloadBandwidth = new BandwidthMeter();
                    DownloadBandwidth.SaveStatistics(BandwidthDataType.Download);


                    for (int i = 0; i < threadCount; i++)
                    {
                        System.Threading.Thread oThread = new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(GetDownloadSpeed));
                        // Invariant culture on the workers makes their number formatting
                        // independent of user settings.
                        oThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
                        oThread.CurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;

                        threadsDownload.Add(oThread);
                        // The entry is added before Start under the Thread object's ID, which is
                        // the ID the worker reads from Thread.CurrentThread, so the worker only
                        // replaces an existing key.
                        DownloadData.Add(oThread.ManagedThreadId, null);

                        // Workers get testTime + 10 seconds, so they normally outlast sampling and
                        // are ended by the stop flag rather than by their own timeout.
                        oThread.Start(new SpeedtestParameter(strURL, testTime + 10, DownloadData));
                    }

                    List<CurrentSpeedData> currentSpeedsDownload = new List<CurrentSpeedData>();

                    // Example: testTime 10 at 10 samples per second gives 100 samples about 100 ms
                    // apart; progress is the stored sample count as a percentage of that, so 40
                    // samples show 40.
                    int sampleCount = testTime * samplesPerSecond;
                    for (int i = 0; i < sampleCount; i++)
                    {
                        DownloadBandwidth.SaveStatistics(BandwidthDataType.Download);

                        if (GetCurrentSpeed(currentSpeedsDownload, DownloadData))
                        {
                            SpeedCheck.SetRegistryValue(regKey, "ST_Progress", ((currentSpeedsDownload.Count * 100) / sampleCount).ToString(), false);
                            SpeedCheck.SetRegistryValue(regKey, "ST_Download", currentSpeedsDownload.Last().Speed.ToString("f3", CultureInfo.InvariantCulture), true);
                        }

                        Thread.Sleep(1000 / samplesPerSecond);
                    }

                    // One more sample after the loop, taken before the stop flag is set.
                    GetCurrentSpeed(currentSpeedsDownload, DownloadData);
                    DownloadBandwidth.SaveStatistics(BandwidthDataType.Download);

                    // Workers see the flag after their current read. Join waits for each to
                    // finish, so DownloadData is no longer written below.
                    bStopDownloadThreads = true;
                    for (int i = 0; i < threadsDownload.Count; i++)
                        threadsDownload[i].Join();

                    DownloadBandwidth.SaveStatistics(BandwidthDataType.Download);

                    LogHelper.LogMessage("All threads have finished download.");

                    //Show speed data
                    List<double> speeds = new List<double>();
                    foreach (var speedDataItem in currentSpeedsDownload)
                    {
                        speeds.Add(speedDataItem.Speed);
                        LogHelper.LogMessage(speedDataItem.DateTime.ToString("yyyy-MM-dd HH:mm:ss.fff") + ": Total Download Speed: " + speedDataItem.Speed.ToString("f3") + "; Total Bytes: " + speedDataItem.Bytes);
                    }

                    // First-pass figures over all samples. For an even count the median is the
                    // upper middle, e.g. index 50 of 100.
                    DownloadResult = new SpeedResult();
                    DownloadResult.Min = speeds.Min();
                    DownloadResult.Max = speeds.Max();
                    DownloadResult.Average = speeds.Average();
                    speeds.Sort();
                    DownloadResult.Median = speeds[speeds.Count / 2];

                    LogHelper.LogMessage("TOTAL Min speed = " + DownloadResult.Min.ToString("f3"));
                    LogHelper.LogMessage("TOTAL Average speed = " + DownloadResult.Average.ToString("f3"));
                    LogHelper.LogMessage("TOTAL Max speed = " + DownloadResult.Max.ToString("f3"));
                    LogHelper.LogMessage("TOTAL Median speed = " + DownloadResult.Median.ToString("f3"));

                    LogHelper.LogMessage("Recalculating Download Speed...");
                    // Descending order, so the range taken below starts among the fastest samples.
                    speeds.Reverse();

                    int rangeStart = speeds.Count / 10;
                    int rangeCount = speeds.Count * 6 / 10;

                    // This keeps speeds.Count*6/10 samples beginning at the 10% mark of the
                    // descending list. Example: 50 samples gives rangeStart 5 and rangeCount 30,
                    // i.e. the 6th to 35th fastest. With fewer than 2 samples the range is empty
                    // and the first-pass figures stay in place.
                    List<double> recalculatedSpeeds = speeds.GetRange(rangeStart, rangeCount);
                    if (recalculatedSpeeds != null && recalculatedSpeeds.Count > 0)
                    {
                        DownloadResult.Min = recalculatedSpeeds.Min();
                        DownloadResult.Max = recalculatedSpeeds.Max();
                        DownloadResult.Average = recalculatedSpeeds.Average();
                        recalculatedSpeeds.Sort();
                        DownloadResult.Median = recalculatedSpeeds[recalculatedSpeeds.Count / 2];

                        LogHelper.LogMessage("TOTAL2 Min speed = " + DownloadResult.Min.ToString("f3"));
                        LogHelper.LogMessage("TOTAL2 Average speed = " + DownloadResult.Average.ToString("f3"));
                        LogHelper.LogMessage("TOTAL2 Max speed = " + DownloadResult.Max.ToString("f3"));
                        LogHelper.LogMessage("TOTAL2 Median speed = " + DownloadResult.Median.ToString("f3"));
                    }

                    // Each thread's final rate comes from its last record and is summed into
                    // DownloadSpeed: 12,500,000 bytes in 10,000 ms gives 12,500,000*8/10,000 =
                    // 10,000 kbit/s.
                    foreach (var downloadData in DownloadData)
                    {
                        if (downloadData.Value != null)
                        {
                            double speed = (double)(downloadData.Value.Bytes * 8) / downloadData.Value.Miliseconds;
                            DownloadSpeed += speed;
                            DownloadedBytes += downloadData.Value.Bytes;
                            LogHelper.LogMessage(downloadData.Key + ": Download speed: " + speed.ToString("f3") + "; Seconds: " + (downloadData.Value.Miliseconds / 1000.0).ToString("f3") + "; Bytes: " + downloadData.Value.Bytes);
                        }
                        else
                            LogHelper.LogMessage(downloadData.Key + ": no data");
                    }

                    LogHelper.LogMessage("TOTAL3 Download Speed: " + DownloadSpeed.ToString("f3") + "; Total Bytes: " + DownloadedBytes);


                    // The measured byte total goes to the BandwidthMeter, together with the
                    // statistics it saved during this phase.
                    var download_ni = DownloadBandwidth.GetActiveNetworkInterface(DownloadedBytes);
                    DownloadBandwidth.GetStatistics(download_ni, BandwidthDataType.Download);                    


                    LogHelper.LogMessage("Starting parallel upload...");

                    string strUploadURL = GetUploadURL(server);

                    SpeedCheck.SetRegistryValue(regKey, "ST_Status", "Upload", true);

                    // The upload phase repeats the download sequence: start workers, sample, stop,
                    // join, then reduce.
                    List<Thread> threadsUpload = new List<Thread>(threadCount);

                    UploadData = new Dictionary<int, SpeedtestData>();
                    UploadBandwidth = new BandwidthMeter();
                    UploadBandwidth.SaveStatistics(BandwidthDataType.Upload);

                    for (int i = 0; i < threadCount; i++)
                    {
                        System.Threading.Thread oThread = new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(GetUploadSpeed));
                        oThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
                        oThread.CurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;

                        threadsUpload.Add(oThread);
                        UploadData.Add(oThread.ManagedThreadId, null);

                        oThread.Start(new SpeedtestParameter(strUploadURL, testTime + 10, UploadData));
                    }

                    List<CurrentSpeedData> currentSpeedsUpload = new List<CurrentSpeedData>();

                    sampleCount = testTime * samplesPerSecond;
                    for (int i = 0; i < sampleCount; i++)
                    {
                        UploadBandwidth.SaveStatistics(BandwidthDataType.Upload);

                        if (GetCurrentSpeed(currentSpeedsUpload, UploadData))
                        {
                            SpeedCheck.SetRegistryValue(regKey, "ST_Progress", ((currentSpeedsUpload.Count * 100) / sampleCount).ToString(), false);
                            SpeedCheck.SetRegistryValue(regKey, "ST_Upload", currentSpeedsUpload.Last().Speed.ToString("f3", CultureInfo.InvariantCulture), true);
                        }

                        Thread.Sleep(1000 / samplesPerSecond);
                    }

                    GetCurrentSpeed(currentSpeedsUpload, UploadData);
                    UploadBandwidth.SaveStatistics(BandwidthDataType.Upload);

                    bStopUploadThreads = true;
                    for (int i = 0; i < threadsUpload.Count; i++)
                        threadsUpload[i].Join();

                    UploadBandwidth.SaveStatistics(BandwidthDataType.Upload);
                    //Show speed data
                    speeds = new List<double>();
                    foreach (var speedDataItem in currentSpeedsUpload)
                    {
                        speeds.Add(speedDataItem.Speed);
                        LogHelper.LogMessage(speedDataItem.DateTime.ToString("yyyy-MM-dd HH:mm:ss.fff") + ": Total Upload Speed: " + speedDataItem.Speed.ToString("f3") + "; Total Bytes: " + speedDataItem.Bytes);
                    }

                    LogHelper.LogMessage("All threads have finished upload.");

                    UploadResult = new SpeedResult();
                    UploadResult.Min = speeds.Min();
                    UploadResult.Max = speeds.Max();
                    UploadResult.Average = speeds.Average();
                    speeds.Sort();
                    UploadResult.Median = speeds[speeds.Count / 2];

                    LogHelper.LogMessage("TOTAL Min speed = " + UploadResult.Min.ToString("f3"));
                    LogHelper.LogMessage("TOTAL Average speed = " + UploadResult.Average.ToString("f3"));
                    LogHelper.LogMessage("TOTAL Max speed = " + UploadResult.Max.ToString("f3"));
                    LogHelper.LogMessage("TOTAL Median speed = " + UploadResult.Median.ToString("f3"));

                    LogHelper.LogMessage("Recalculating Upload Speed...");
                    // Upload trimming keeps the fastest half: 100 samples give the 50 highest.
                    // With one sample the range is empty and the first-pass figures stay.
                    speeds.Reverse();

                    rangeStart = 0;
                    rangeCount = speeds.Count / 2;

                    recalculatedSpeeds = speeds.GetRange(rangeStart, rangeCount);
                    if (recalculatedSpeeds != null && recalculatedSpeeds.Count > 0)
                    {
                        UploadResult.Min = recalculatedSpeeds.Min();
                        UploadResult.Max = recalculatedSpeeds.Max();
                        UploadResult.Average = recalculatedSpeeds.Average();
                        recalculatedSpeeds.Sort();
                        UploadResult.Median = recalculatedSpeeds[recalculatedSpeeds.Count / 2];

                        LogHelper.LogMessage("TOTAL2 Min speed = " + UploadResult.Min.ToString("f3"));
                        LogHelper.LogMessage("TOTAL2 Average speed = " + UploadResult.Average.ToString("f3"));
                        LogHelper.LogMessage("TOTAL2 Max speed = " + UploadResult.Max.ToString("f3"));
                        LogHelper.LogMessage("TOTAL2 Median speed = " + UploadResult.Median.ToString("f3"));
                    }

                    // Same per-thread summation as for download, now over the upload records after
                    // all workers have joined.
                    foreach (var uploadData in UploadData)
                    {
                        if (uploadData.Value != null)
                        {
                            double speed = (double)(uploadData.Value.Bytes * 8) / uploadData.Value.Miliseconds;
                            UploadSpeed += speed;
                            UploadedBytes += uploadData.Value.Bytes;
                            LogHelper.LogMessage(uploadData.Key + ": Upload speed: " + speed.ToString("f3") + "; Seconds: " + (uploadData.Value.Miliseconds / 1000.0).ToString("f3") + "; Bytes: " + uploadData.Value.Bytes);
                        }
                        else
                            LogHelper.LogMessage(uploadData.Key + ": no data");
                    }

                    LogHelper.LogMessage("TOTAL3 Upload Speed: " + UploadSpeed.ToString("f3") + "; Total Bytes: " + UploadedBytes);

                    var upload_ni = UploadBandwidth.GetActiveNetworkInterface(UploadedBytes);
                    UploadBandwidth.GetStatistics(upload_ni, BandwidthDataType.Upload);

                    return true;
                }
            }
            catch (Exception e)
            {
                LogHelper.LogError(e, true);
            }

            return false;
        }


    }

}
