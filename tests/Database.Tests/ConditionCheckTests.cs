/*
 * Runs the temperature-rise condition check against a ramp that levels off. The same scans go to a
 * memory provider and to a trend file, so samples older than the memory window can be taken from
 * the file at the path given to Setup. The check must fail while one sample still lies on the ramp
 * and succeed once all three lie on the plateau.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Test.Condition;
using Xunit;

namespace Database.Tests
{
    public class ConditionCheckTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ConditionCheckTests_" + Guid.NewGuid().ToString("N"));

        public ConditionCheckTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>Rises 0.06 degC/s from 20 degC and stays at 80 degC from 1000 s on</summary>
        private static byte[] Scans(long from, long to)
        {
            var bytes = new List<byte>();
            for (long no = from; no <= to; no++)
            {
                bytes.AddRange(BitConverter.GetBytes((ushort)0));
                // At number 1000 the value reaches 20 + 0.06 × 1000 = 80 and stays there; number
                // 999 gives 79.94.
                bytes.AddRange(BitConverter.GetBytes((float)(20 + 0.06 * Math.Min(no, 1000))));
            }
            return bytes.ToArray();
        }

        [Fact]
        public void TempUpWithTimeReportsTheSettleTime()
        {
            DateTime origin = new DateTime(2024, 3, 5, 8, 0, 0);
            string path = Path.Combine(folder, "trend.ptf");
            var tags = TrendFileTests.MakeTags((int)DataType.Float);
            // The test keeps the last 1000 scans in memory; older ones are read from the file.
            var memory = new MemDataProvider(tags, 0, origin, 1.0, 1000);
            var file = new FileDataProvider(tags, 0, origin, 1.0, 5000, true, false, false);
            var condition = new ConditionSetting()
            {
                Type = ConditionType.TempUpWithTime,
                RunTime = TimeSpan.FromMinutes(30),
                SampleDataNum = 3,
                SampleDataInterval = 600,
                WithoutTempUp = true,
                WithoutObviousChange = true,
            };
            var check = new ConditionCheckTempUpWithTime();
            // Only channel index 0 is checked; the path is the trend file the check reads older
            // scans from.
            check.Setup(new List<short>() { 0 }, condition, path);
            Assert.True(file.OpenWriter(path));

            // Samples 600 s apart are all on the plateau from number 2200 on.
            memory.AppendData(0, Scans(0, 2199));
            file.AppendData(0, Scans(0, 2199));
            Assert.True(file.WriteData());
            DateTime meetTime;
            // Ending at 2199, the samples 600 s apart are 999, 1599 and 2199, and 999 (79.94) is
            // still rising, so the condition is not met.
            Assert.False(check.MeetCondition(memory, out meetTime));

            memory.AppendData(2200, Scans(2200, 2400));
            file.AppendData(2200, Scans(2200, 2400));
            Assert.True(file.WriteData());
            // The writer is closed before the second check, so the file holds every scan up to
            // 2400 when the check runs.
            file.CloseWriter();
            Assert.True(check.MeetCondition(memory, out meetTime));
            // Samples 1000, 1600 and 2200 all read 80, so the settle time is 2200 × 1.0 s after
            // the origin.
            Assert.Equal(origin.AddSeconds(2200), meetTime);
        }
    }
}
