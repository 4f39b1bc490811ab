using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using Heijden.DNS;
using Xunit;

namespace RallaRix.Tests
{
    public class DnsTests
    {
        [Fact]
        public void RequestEncodesHeaderAndQuestions()
        {
            var request = new Request();
            request.AddQuestion(new Question("example.com", QType.A, QClass.IN));
            request.AddQuestion(new Question("a.b.", QType.MX, QClass.ANY));
            byte[] expected = new byte[] { 0, 0, 1, 0, 0, 2, 0, 0, 0, 0, 0, 0,
                7, (byte)'e', (byte)'x', (byte)'a', (byte)'m', (byte)'p', (byte)'l', (byte)'e', 3, (byte)'c', (byte)'o', (byte)'m', 0, 0, 1, 0, 1,
                1, (byte)'a', 1, (byte)'b', 0, 0, 15, 0, 255 };
            Assert.Equal(expected, request.Data);
        }

        [Fact]
        public void RecordsDecodeFromMessageBytes()
        {
            // "foo." at 0, then MINFO data whose two names point back to it.
            var minfo = new RecordReader(new byte[] { 3, (byte)'f', (byte)'o', (byte)'o', 0, 2, (byte)'m', (byte)'x', 0xC0, 0, 1, (byte)'e', 0xC0, 0, 9 }) { Position = 5 };
            var record = new RecordMINFO(minfo);
            Assert.Equal("mx.foo. e.foo.", record.ToString());
            Assert.Equal(14, minfo.Position);

            // RDLENGTH 3 precedes the NULL data, RDLENGTH 7 the WKS data.
            var nul = new RecordNULL(new RecordReader(new byte[] { 0, 3, 1, 2, 3, 9 }) { Position = 2 });
            Assert.Equal(new byte[] { 1, 2, 3 }, nul.ANYTHING);
            var wksReader = new RecordReader(new byte[] { 0, 7, 192, 0, 2, 1, 6, 0x40, 0x01, 9 }) { Position = 2 };
            var wks = new RecordWKS(wksReader);
            Assert.Equal("192.0.2.1 6", wks.ToString());
            Assert.Equal(new byte[] { 0x40, 0x01 }, wks.BITMAP);
            Assert.Equal(9, wksReader.Position);

            var hinfo = new RecordHINFO(new RecordReader(new byte[] { 3, (byte)'x', (byte)'8', (byte)'6', 5, (byte)'L', (byte)'i', (byte)'n', (byte)'u', (byte)'x' }));
            Assert.Equal("CPU=x86 OS=Linux", hinfo.ToString());
            Assert.Equal("10.1.2.3", new RecordA(new RecordReader(new byte[] { 10, 1, 2, 3 })).ToString());
        }

        [Fact]
        public void ReadingPastTheEndOrAroundAPointerLoopFails()
        {
            Assert.ThrowsAny<Exception>(() => new RecordA(new RecordReader(new byte[] { 10, 1 })));
            Assert.ThrowsAny<Exception>(() => new RecordReader(new byte[] { 0xC0, 0 }).ReadDomainName());
        }
    }

    public class GZipHelperTests
    {
        [Fact]
        public void UnZipReversesZip()
        {
            string text = "PING|host=localhost|result=1,2 ünïcödé " + new string('x', 100000);
            Assert.Equal(text, GZipHelper.UnZip(GZipHelper.Zip(text)));
        }

        [Fact]
        public void UnZipRejectsInputThatIsNotBase64OfGzip()
        {
            Assert.Throws<FormatException>(() => GZipHelper.UnZip("not base64!"));
            Assert.ThrowsAny<Exception>(() => GZipHelper.UnZip(Convert.ToBase64String(Encoding.UTF8.GetBytes("plain text"))));
        }
    }

    public class SpeedtestMTTests
    {
        [Fact]
        public void CheckPingParamsClampsUpperBoundsAndTheBufferSize()
        {
            int count = 500, timeout = 9000, sleep = 9000, bufferSize = 0, ttl = 300;
            SpeedtestMT.CheckPingParams(ref count, ref timeout, ref sleep, ref bufferSize, ref ttl);
            Assert.Equal(new[] { 100, 5000, 5000, 65500, 255 }, new[] { count, timeout, sleep, bufferSize, ttl });
            count = -1; bufferSize = 70000;
            SpeedtestMT.CheckPingParams(ref count, ref timeout, ref sleep, ref bufferSize, ref ttl);
            Assert.Equal(-1, count);
            Assert.Equal(65500, bufferSize);
        }

        [Fact]
        public void GetFirstHostIPAddressReportsItsErrorFields()
        {
            string result = "";
            IPAddress ip;
            Assert.False(SpeedtestMT.GetFirstHostIPAddress(ref result, out ip, "", false, false, false));
            Assert.Equal("|ERROR:host NULL or EMPTY", result);
            result = "";
            Assert.False(SpeedtestMT.GetFirstHostIPAddress(ref result, out ip, "::1", false, true, false));
            Assert.Equal("|ERROR:ip NULL or EMPTY", result);
            result = "";
            Assert.False(SpeedtestMT.GetFirstHostIPAddress(ref result, out ip, "localhost", false, true, true));
            Assert.Equal("|ERROR:ip NULL or EMPTY", result);
            result = "";
            Assert.True(SpeedtestMT.GetFirstHostIPAddress(ref result, out ip, "127.0.0.1", false, false, false));
            Assert.Equal("|ip=127.0.0.1", result);
        }

        [Fact]
        public void GetPingReportsRepliesAndStatistics()
        {
            bool cancel = false;
            string result = "";
            SpeedtestMT.GetPing(ref cancel, ref result, "127.0.0.1", 3, 1000, 0);
            Assert.Matches(@"^\|ip=127\.0\.0\.1\|result=\d+,\d+,\d+\|packetStats=3,3,0,0\|rttStats=\d+,\d+,\d+,\d+,\d+$", result);
        }

        [Fact]
        public void GetCurrentSpeedSumsTheThreadsThatHaveData()
        {
            var speedtest = new SpeedtestMT();
            var list = new List<CurrentSpeedData>();
            var data = new Dictionary<int, SpeedtestData> { { 1, new SpeedtestData(1000, 1000) }, { 2, null }, { 3, new SpeedtestData(500, 1000) } };
            Assert.True(speedtest.GetCurrentSpeed(list, data));
            Assert.Equal(24, list.Single().Speed);
            Assert.Equal(2000, list.Single().Bytes);
            Assert.False(speedtest.GetCurrentSpeed(list, new Dictionary<int, SpeedtestData> { { 1, null } }));
            Assert.Single(list);
        }
    }

    public class BandwidthMeterTests
    {
        [Fact]
        public void GetStatisticsMeasuresTheActiveInterfaceSamples()
        {
            var meter = new BandwidthMeter();
            NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces()[0];
            var start = new DateTime(2026, 1, 1);
            // 1000 bytes every 100 ms: 80 kbit/s throughout.
            meter.Networks.Clear();
            meter.Networks[nic] = Enumerable.Range(0, 12).Select(i => new BandwidthData(start.AddMilliseconds(100 * i), 5000 + 1000 * i)).ToList();
            meter.GetStatistics(nic, BandwidthDataType.Download);
            Assert.Equal(80, meter.RecalculatedSpeed, 3);
            Assert.Equal(11000, meter.TotalBytes);
            Assert.StartsWith(",\"DT1Min\":80.000,\"DT1Max\":80.000,\"DT1Avg\":80.000", meter.ReportString);
            Assert.EndsWith(",\"DT3Avg\":80.000", meter.ReportString);
            Assert.Same(nic, meter.GetActiveNetworkInterface(11000));
        }

        [Fact]
        public void GetStatisticsWithoutAnInterfaceReportsAnError()
        {
            var meter = new BandwidthMeter();
            meter.GetStatistics(null, BandwidthDataType.Upload);
            Assert.Equal(",\"Upload\":\"ERROR\"", meter.ReportString);
            Assert.Equal(0, meter.RecalculatedSpeed);
        }
    }

    public class LogHelperTests
    {
        [Fact]
        public void ErrorsGoToStandardOutputAndTheLogFile()
        {
            var output = new StringWriter();
            var error = new StringWriter();
            TextWriter savedOut = Console.Out, savedError = Console.Error;
            Console.SetOut(output);
            Console.SetError(error);
            try
            {
                LogHelper.LogError(new InvalidOperationException("boom"), true);
            }
            finally
            {
                Console.SetOut(savedOut);
                Console.SetError(savedError);
            }
            Assert.StartsWith("ERROR:System.InvalidOperationException: boom", output.ToString());
            Assert.Equal("ERROR:boom" + Environment.NewLine, error.ToString());
            Assert.Contains(" ERROR:System.InvalidOperationException: boom", File.ReadAllText(LogHelper.LogFile));
        }
    }
}
