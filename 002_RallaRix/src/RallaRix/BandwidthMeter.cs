/*
 * Measures throughput by sampling the cumulative IPv4 byte counters of every interface that was up
 * and non-loopback at construction. SaveStatistics is called repeatedly during a transfer and
 * appends one timestamped sample per interface. GetActiveNetworkInterface then picks the interface
 * whose counter grew the most. GetStatistics turns that interface's consecutive samples into
 * per-interval speeds in bits per millisecond, which is kbit/s. Results go to the log, to
 * ReportString as comma-led JSON-style fragments, and to RecalculatedSpeed, TotalBytes and
 * TotalTime, all of which each GetStatistics call overwrites.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace RallaRix
{
    /// <summary>
    /// One sample: a UTC time and the interface's cumulative byte counter read at that moment.
    /// </summary>
    public class BandwidthData
    {
        public DateTime TimeStamp { get; set; }
        public long Bytes { get; set; }

        public BandwidthData(DateTime timeStamp, long bytes)
        {
            TimeStamp = timeStamp;
            Bytes = bytes;
        }
    }

    public class BandwidthMeter
    {
        /// <summary>
        /// Sample history keyed by interface; interfaces that come up after construction are never
        /// added.
        /// </summary>
        public Dictionary<NetworkInterface, List<BandwidthData>> Networks;

        public TimeSpan TotalTime { get; private set; }
        public long TotalBytes { get; private set; }
        public double RecalculatedSpeed { get; private set; }
        public string ReportString { get; private set; }

        public BandwidthMeter()
        {
            RecalculatedSpeed = 0;
            ReportString = "";

            Networks = new Dictionary<NetworkInterface, List<BandwidthData>>();
            try
            {
                NetworkInterface[] netIFs = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface netIF in netIFs)
                {
                    // A failure while enumerating is logged and leaves whatever was added so far.
                    if (netIF.OperationalStatus == OperationalStatus.Up && netIF.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        Networks.Add(netIF, new List<BandwidthData>());
                    }
                }
            }
            catch(Exception ex)
            {
                LogHelper.LogError(ex, true);
            }
        }

        /// <summary>
        /// Appends one sample per tracked interface and returns true unless the loop itself throws.
        /// Samples carry no dataType, so each list should hold counters of a single kind for the
        /// deltas in GetStatistics to mean anything.
        /// </summary>
        public bool SaveStatistics(BandwidthDataType dataType)
        {
            try
            {
                foreach (var network in Networks)
                {
                    long bytes = 0;
                    try
                    {
                        switch (dataType)
                        {
                            case BandwidthDataType.Download:
                                bytes = network.Key.GetIPv4Statistics().BytesReceived;
                                break;
                            case BandwidthDataType.Upload:
                                bytes = network.Key.GetIPv4Statistics().BytesSent;
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.LogError(ex, true);
                        // A failed read, or a dataType matching neither case, stores 0 rather than
                        // skipping, so every interface still gains exactly one sample per call.
                        bytes = 0;
                    }

                    network.Value.Add(new BandwidthData(DateTime.UtcNow, bytes));
                }

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex, true);
            }
            return false;
        }

        /// <summary>
        /// activeInterface must be a key of Networks, or the lookup throws and the catch only logs
        /// it. A null interface writes an ERROR fragment; a failure before the T1 fragments leaves
        /// ReportString unchanged.
        /// </summary>
        public void GetStatistics(NetworkInterface activeInterface, BandwidthDataType dataType)
        {
            try
            {
                if (activeInterface == null)
                {
                    LogHelper.LogError(new ArgumentNullException("activeInterface","Active interface is null"), true);
                    ReportString = ",\"" + dataType + "\":\"ERROR\"";
                    return;
                }

                int count = Networks[activeInterface].Count;
                var speedData = new List<double>();
                // Pairs (i-1, i) for i from 2 to count-2, so the first and last intervals are
                // skipped; e.g. 10 samples yield 7 speeds, from interval 1-2 through interval 7-8.
                for (int i = 2; i < count-1; i++)
                {
                    long bytes = Networks[activeInterface][i].Bytes - Networks[activeInterface][i - 1].Bytes;
                    double milliseconds = (Networks[activeInterface][i].TimeStamp - Networks[activeInterface][i - 1].TimeStamp).TotalMilliseconds;
                    // Equal timestamps would divide by zero, so such intervals are dropped.
                    if (milliseconds <= 0)
                    {
                        continue;
                    }
                    // Bytes times 8 over milliseconds is bits per millisecond: 125000 bytes in
                    // 1000 ms gives 1000, i.e. 1000 kbit/s.
                    double byteToSpeed = (bytes * 8 / milliseconds);

                    speedData.Add(byteToSpeed);
                    LogHelper.LogMessage("Bandwidth: " + dataType + " Speed = " + byteToSpeed.ToString("f3") + "; Bytes = " + bytes + " in " + milliseconds.ToString("f3"));
                }

                // With no speeds collected, Min throws and the catch logs it before any fragment
                // is written.
                LogHelper.LogMessage("Bandwidth "+ dataType + ": TOTAL Min speed = " + speedData.Min().ToString("f3"));
                LogHelper.LogMessage("Bandwidth " + dataType + ": TOTAL Average speed = " + speedData.Average().ToString("f3"));
                LogHelper.LogMessage("Bandwidth " + dataType + ": TOTAL Max speed = " + speedData.Max().ToString("f3"));
                speedData.Sort();
                // After the ascending sort, index Count/2 is the middle value, or the upper of the
                // two middles for an even count: 4 speeds give index 2.
                LogHelper.LogMessage("Bandwidth " + dataType + ": TOTAL Median speed = " + speedData[speedData.Count / 2].ToString("f3"));

                // Keys are prefixed with the first letter of the dataType name, and each fragment
                // starts with a comma.
                ReportString = ",\"" + dataType.ToString()[0] + "T1Min\":" + speedData.Min().ToString("f3");
                ReportString += ",\"" + dataType.ToString()[0] + "T1Max\":" + speedData.Max().ToString("f3");
                ReportString += ",\"" + dataType.ToString()[0] + "T1Avg\":" + speedData.Average().ToString("f3");
                ReportString += ",\"" + dataType.ToString()[0] + "T1Med\":" + speedData[speedData.Count / 2].ToString("f3");

                LogHelper.LogMessage("Recalculating " + dataType + " Bandwidth...");
                // Reversing the sorted list gives descending order, so the ranges below count from
                // the fastest speed.
                speedData.Reverse();
                // Download skips the top tenth and keeps the next six tenths: 20 speeds give start
                // 2 and 12 values, indices 2 through 13. A single speed gives an empty range, and
                // Min below throws.
                int start = speedData.Count / 10;
                int rangeCount = speedData.Count * 6 / 10; //remove freq peak
                if (dataType == BandwidthDataType.Upload)
                {
                    // Upload keeps the fastest half instead; fewer than 2 speeds give an empty
                    // range.
                    start = 0;
                    rangeCount = speedData.Count / 2;
                }
                var recalculateSpeedData = speedData.GetRange(start, rangeCount);
                LogHelper.LogMessage("Bandwidth " + dataType + ": TOTAL2 Min speed = " + recalculateSpeedData.Min().ToString("f3"));
                LogHelper.LogMessage("Bandwidth " + dataType + ": TOTAL2 Average speed = " + recalculateSpeedData.Average().ToString("f3"));
                LogHelper.LogMessage("Bandwidth " + dataType + ": TOTAL2 Max speed = " + recalculateSpeedData.Max().ToString("f3"));
                LogHelper.LogMessage("Bandwidth " + dataType + ": TOTAL2 Median speed = " + recalculateSpeedData[recalculateSpeedData.Count / 2].ToString("f3"));

                if (dataType == BandwidthDataType.Download)
                {
                    RecalculatedSpeed = recalculateSpeedData.Average();
                }
                else if (dataType == BandwidthDataType.Upload)
                {
                    // Upload's RecalculatedSpeed is the mean of all speeds, not of the fastest
                    // half that the T2 fragments report.
                    RecalculatedSpeed = speedData.Average();
                }

                ReportString += ",\"" + dataType.ToString()[0] + "T2Min\":" + recalculateSpeedData.Min().ToString("f3");
                ReportString += ",\"" + dataType.ToString()[0] + "T2Max\":" + recalculateSpeedData.Max().ToString("f3");
                ReportString += ",\"" + dataType.ToString()[0] + "T2Avg\":" + recalculateSpeedData.Average().ToString("f3");
                ReportString += ",\"" + dataType.ToString()[0] + "T2Med\":" + recalculateSpeedData[recalculateSpeedData.Count / 2].ToString("f3");

                // Whole-run figures span the first to the last sample, including the intervals
                // skipped above.
                TotalBytes = Networks[activeInterface].Last().Bytes - Networks[activeInterface].First().Bytes;
                TotalTime = Networks[activeInterface].Last().TimeStamp - Networks[activeInterface].First().TimeStamp;

                LogHelper.LogMessage("Bandwidth " + dataType + ": TOTAL3 Speed: " + (TotalBytes * 8 / (TotalTime.TotalMilliseconds)).ToString("f3") + "; Total Bytes: " + TotalBytes);
                ReportString += ",\"" + dataType.ToString()[0] + "T3Avg\":" + (TotalBytes * 8 / (TotalTime.TotalMilliseconds)).ToString("f3");
            }
            catch (Exception ex)
            {
               LogHelper.LogError(ex, true);
            }
        }

        //Find the network interface that is Up and transfered data
        public NetworkInterface GetActiveNetworkInterface(long bytes)
        {
            try
            {
                // maxBytes starts at 0, so an interface is remembered only if its counter actually
                // grew.
                long maxBytes = 0;
                NetworkInterface activeNic = null;
                foreach (var network in Networks)
                {
                    // Last and First throw on an empty list, so SaveStatistics must have run at
                    // least once; the catch then returns null.
                    long totalBytes = network.Value.Last().Bytes - network.Value.First().Bytes;
                    if (totalBytes >= bytes)
                    {
                        return network.Key;
                    }
                    else
                    {
                        if (totalBytes > maxBytes)
                        {
                            maxBytes = totalBytes;
                            activeNic = network.Key;
                        }
                    }
                }
                //if we got here we haven't found a network interface with the required number of bytes transferred
                //we will show to find the network interface that had the most transferred bytes so far
                LogHelper.LogMessage("WARNING: No network interface was found with at least: " + bytes + " bytes transferred!");
                LogHelper.LogMessage("WARNING: Dumping the network interface data:");
                foreach (var network in Networks)
                {
                    LogHelper.LogMessage("WARNING: Bytes: "+ (network.Value.Last().Bytes - network.Value.First().Bytes) + "; ID: "+network.Key.Id+ "; Description: " + network.Key.Description);
                }
                // If no counter grew, activeNic is null, this line throws, and the method returns
                // null after logging.
                LogHelper.LogMessage("WARNING: Using network interface: " + activeNic.Description);
                return activeNic;
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex, true);
            }
            return null;
        }
    }
}
