/*
 * Records ping samples with UTC timestamps and turns them into availability statistics over the
 * last day, week and month. AddData appends under a lock, RecalculateData trims samples older than
 * a month and rebuilds ResultString from the three windows, and SaveData and LoadData move the
 * list to and from one registry string. A ping of -1 counts as a down sample. LoadData ends by
 * calling RecalculateData, so ResultString reflects the loaded history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using System.Globalization;

namespace RallaRixService
{
    public class ProbeQualityManager
    {
        /// <summary>
        /// Kept oldest first: AddData appends current UTC times and LoadData appends in stored
        /// order, which the front-only trim in RecalculateData relies on.
        /// </summary>
        private List<ProbeQualityData> Data;

        /// <summary>
        /// Guards Data against concurrent AddData, RecalculateData and SaveData calls.
        /// </summary>
        private object oSync = new object();

        /// <summary>
        /// Stays empty until the first successful RecalculateData, and keeps its last value when a
        /// recalculation throws.
        /// </summary>
        public string ResultString { get; private set; }

        public ProbeQualityManager()
        {
            Data = new List<ProbeQualityData>();
            ResultString = "";
        }

        /// <summary>
        /// Errors are logged and not rethrown, so the caller never sees a failed add.
        /// </summary>
        public void AddData(long ping)
        {
            try
            {
                DateTime timestamp = DateTime.UtcNow;
                ProbeQualityData pd = new ProbeQualityData();
                pd.Ping = ping;
                pd.Timestamp = timestamp;
                lock (oSync)
                {
                    Data.Add(pd);
                }
            }
            catch (Exception exc)
            {
                RallaRix.LogHelper.LogError(exc, false);
            }
        }

        /// <summary>
        /// Windows nest: a sample from the last day also counts toward the week and month totals,
        /// since all three tests run on each sample in one pass under the lock.
        /// </summary>
        public void RecalculateData()
        {
            try
            {
                DateTime timestamp = DateTime.UtcNow;

                long allMonth = 0;
                long allMonthDown = 0;
                List<long> allMonthList = new List<long>();
                long allWeek = 0;
                long allWeekDown = 0;
                List<long> allWeekList = new List<long>();
                long allDay = 0;
                long allDayDown = 0;
                List<long> allDayList = new List<long>();

                lock (oSync)
                {
                    // Remove outdated
                    while (Data.Count > 0 && Data[0].Timestamp.AddMonths(1) < timestamp)
                    {
                        Data.RemoveAt(0);
                    }
                    for (int i = 0; i < Data.Count; i++)
                    {
                        // Checked again for each sample because the trim above only looks at the
                        // front of the list.
                        if (Data[i].Timestamp.AddMonths(1) >= timestamp)
                        {
                            allMonth++;
                            // A ping of -1 is counted in allXDown but kept out of the average and
                            // deviation lists.
                            if (Data[i].Ping == -1)
                            {
                                allMonthDown++;
                            }
                            else
                            {
                                allMonthList.Add(Data[i].Ping);
                            }
                        }
                        if (Data[i].Timestamp.AddDays(7) >= timestamp)
                        {
                            allWeek++;
                            if (Data[i].Ping == -1)
                            {
                                allWeekDown++;
                            }
                            else
                            {
                                allWeekList.Add(Data[i].Ping);
                            }
                        }
                        if (Data[i].Timestamp.AddDays(1) >= timestamp)
                        {
                            allDay++;
                            if (Data[i].Ping == -1)
                            {
                                allDayDown++;
                            }
                            else
                            {
                                allDayList.Add(Data[i].Ping);
                            }
                        }
                    }
                }
                // Calculate byDay
                double avgDay = 0;
                double stdDevDay = 0;
                double downtimeDay = 0;
                // A window holding only -1 samples reports 0 for all three values, downtime
                // included, because the list is empty even though allDay is not.
                if (allDayList.Count > 0)
                {
                    avgDay = allDayList.Average();
                    stdDevDay = RallaRix.MathHelper.StandardDeviation(allDayList);
                    // Down samples count in the denominator: 2 down out of 40 samples in the day
                    // gives 2 * 100 / 40 = 5 percent.
                    downtimeDay = (double)allDayDown * 100 / allDay;
                }
                // Calculate byWeek
                double avgWeek = 0;
                double stdDevWeek = 0;
                double downtimeWeek = 0;
                if (allWeekList.Count > 0)
                {
                    avgWeek = allWeekList.Average();
                    stdDevWeek = RallaRix.MathHelper.StandardDeviation(allWeekList);
                    downtimeWeek = (double)allWeekDown * 100 / allWeek;
                }
                // Calculate byMonth
                double avgMonth = 0;
                double stdDevMonth = 0;
                double downtimeMonth = 0;
                if (allMonthList.Count > 0)
                {
                    avgMonth = allMonthList.Average();
                    stdDevMonth = RallaRix.MathHelper.StandardDeviation(allMonthList);
                    downtimeMonth = (double)allMonthDown * 100 / allMonth;
                }

                // Example: day avg 23.456, deviation 4.1, downtime 5 gives "&pqt=23.46|4.1|5";
                // averages and deviations keep up to two decimals, downtime is rounded to a whole
                // number.
                this.ResultString = String.Format(CultureInfo.InvariantCulture,
                    "&pqt={0:0.##}|{1:0.##}|{2:0}&pqw={3:0.##}|{4:0.##}|{5:0}&pqm={6:0.##}|{7:0.##}|{8:0}",
                    avgDay, stdDevDay, downtimeDay, avgWeek, stdDevWeek, downtimeWeek, avgMonth, stdDevMonth, downtimeMonth);
            }
            catch (Exception exc)
            {
                RallaRix.LogHelper.LogError(exc, false);
            }
        }

        /// <summary>
        /// Writes each sample as ping#timestamp followed by '|', with the timestamp at whole-second
        /// precision and no time zone marker; returns false and logs when building or writing
        /// fails.
        /// </summary>
        public bool SaveData()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                // Read under the lock, like the changes in AddData and RecalculateData.
                lock (oSync)
                {
                    for (int i = 0; i < Data.Count; i++)
                    {
                        sb.Append(Data[i].Ping + "#" + Data[i].Timestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "|");
                    }
                }
                // The whole history goes into one string value, overwriting what was there.
                Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Rallarix Limited\\PC Speed Up", "ProbeQuality", sb.ToString(), RegistryValueKind.String);
            }
            catch (Exception exc)
            {
                RallaRix.LogHelper.LogError(exc, false);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Replaces Data with the stored history; a missing value leaves it empty but still
        /// recalculates.
        /// </summary>
        public bool LoadData()
        {
            try
            {
                Data.Clear();
                object valObj = Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Rallarix Limited\\PC Speed Up", "ProbeQuality", null);
                if (valObj != null)
                {
                    string valStr = (string)valObj;

                    // RemoveEmptyEntries drops the empty piece after the trailing '|' that
                    // SaveData writes.
                    string[] res = valStr.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < res.Length; i++)
                    {
                        string[] item = res[i].Split(new[] { '#' });
                        // Entries without exactly one '#' are skipped, but a number or time that
                        // fails to parse throws, ending the load with false and leaving only the
                        // entries read so far.
                        if (item.Length == 2)
                        {
                            ProbeQualityData pd = new ProbeQualityData();
                            pd.Ping = Int64.Parse(item[0]);
                            // The parsed time has no UTC kind, but comparisons with
                            // DateTime.UtcNow use ticks only, so the window tests still match.
                            pd.Timestamp = DateTime.ParseExact(item[1], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                            Data.Add(pd);
                        }
                    }
                }
                // Also trims samples older than a month from the loaded list.
                RecalculateData();
            }
            catch (Exception exc)
            {
                RallaRix.LogHelper.LogError(exc, false);
                return false;
            }
            return true;
        }
    }
}
