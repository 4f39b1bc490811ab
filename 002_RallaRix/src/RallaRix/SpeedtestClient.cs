/*
 * Plain data holders for speed-test measurements and settings, with no logic of their own.
 * SpeedtestData pairs an elapsed time in milliseconds with a byte count. CurrentSpeedData adds a
 * timestamp and a speed value to a byte count. SpeedtestParameter bundles a URL, a timeout and an
 * int-keyed dictionary of SpeedtestData. SpeedResult holds min, max, average and median figures.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace RallaRix
{
    public class SpeedtestData
    {
        public double Miliseconds { get; set; }
        public long Bytes { get; set; }

        public SpeedtestData(double miliseconds, long bytes)
        {
            this.Miliseconds = miliseconds;
            this.Bytes = bytes;
        }
    }

    public class CurrentSpeedData
    {
        public DateTime DateTime { get; set; }
        public double Speed { get; set; }
        public long Bytes { get; set; }

        public CurrentSpeedData(DateTime dateTime, double speed, long bytes)
        {
            this.DateTime = dateTime;
            this.Speed = speed;
            this.Bytes = bytes;
        }
    }


    public class SpeedtestParameter
    {
        public string Url { get; set; }
        public int Timeout { get; set; }
        /// <summary>
        /// The constructor assigns the caller's dictionary by reference, so entries added later
        /// through either reference are visible through both.
        /// </summary>
        public Dictionary<int, SpeedtestData> Data { get; set; }

        public SpeedtestParameter(string url, int timeout, Dictionary<int, SpeedtestData> data)
        {
            this.Url = url;
            this.Timeout = timeout;
            this.Data = data;
        }
    }

    public class SpeedResult
    {
        public double Min { get; set; }
        public double Max { get; set; }
        public double Average { get; set; }
        public double Median { get; set; }
    }
}
