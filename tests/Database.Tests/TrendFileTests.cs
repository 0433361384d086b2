/*
 * Writes trend files with FileDataProvider and reads them back. The first test covers scans
 * appended before and after the writer opens, a mark added through DisplaySetting and merged into
 * the main file, and the header fields a reader recovers. The second covers a file continued after
 * closing, where writing resumes at a later number and the skipped numbers read back with their
 * own status. MakeTags is shared with the condition-check tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using Xunit;

namespace Database.Tests
{
    public class TrendFileTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "TrendFileTests_" + Guid.NewGuid().ToString("N"));
        private readonly DateTime origin = new DateTime(2024, 3, 5, 8, 0, 0);

        public TrendFileTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        internal static List<TagInfo> MakeTags(params int[] dataTypes)
        {
            // One tag per data type given, in order: index i, tag "T" + i, channel number i + 1,
            // unit degC.
            return dataTypes.Select((t, i) => new TagInfo()
            {
                index = (short)i,
                dataType = t,
                tagNo = "T" + i,
                tagComment = "Temp " + i,
                channelInfo = new ChannelInfo() { no = i + 1, unit = "degC", tagNo = "T" + i },
            }).ToList();
        }

        /// <summary>One scan of a float channel and a short channel: status word, then value</summary>
        private static byte[] Scan(float f, short s)
        {
            // Ten bytes per scan: status 0 and the float, then status 0x0001 and the short; the
            // first test shows the reader returns these bytes unchanged.
            return BitConverter.GetBytes((ushort)0).Concat(BitConverter.GetBytes(f))
                .Concat(BitConverter.GetBytes((ushort)0x0001)).Concat(BitConverter.GetBytes(s)).ToArray();
        }

        [Fact]
        public void WriterScansAndMarksAreReadBack()
        {
            string path = Path.Combine(folder, "trend.ptf");
            var display = new DisplaySetting();
            // Interval 0.5 s. Scans appended before OpenWriter stay in memory until WriteData puts
            // them in the file.
            var writer = new FileDataProvider(MakeTags((int)DataType.Float, (int)DataType.Short), 0, origin, 0.5, 1000, true, false, true, display);
            writer.FileHeaderStr = "Test A";
            byte[] first = Scan(1.5f, 10).Concat(Scan(2.5f, 20)).ToArray();
            writer.AppendData(0, first);

            Assert.True(writer.OpenWriter(path));
            Assert.True(writer.WriteInfo());
            // NewDataOrMarkAdded is true while appended scans or marks are unwritten; after
            // WriteMark it turns false.
            Assert.True(writer.NewDataOrMarkAdded);
            Assert.True(writer.WriteData());
            display.AddMark(new DataMark() { dataNo = 1, label = "start", groupMask = 3, time = origin });
            Assert.True(writer.NewDataOrMarkAdded);
            Assert.True(writer.WriteMark());
            Assert.False(writer.NewDataOrMarkAdded);
            byte[] second = Scan(3.5f, 30);
            // The second batch starts at number 2, right after the first two scans, so the file
            // holds numbers 0 to 2.
            writer.AppendData(2, second);
            Assert.True(writer.WriteData());
            writer.CloseWriter();
            // While writing, marks go to a side file ending in ".mark"; merging after CloseWriter
            // folds them into the main file and removes that side file.
            writer.MergeMarkFile();
            Assert.False(File.Exists(path + ".mark"));

            var reader = new FileDataProvider();
            Assert.True(reader.OpenReader(path));
            Assert.True(reader.ReadMainInfo(false));
            Assert.Equal(new[] { "T0", "T1" }, reader.Tags.Select(t => t.tagNo));
            Assert.Equal("degC", reader.Tags[1].channelInfo.unit);
            Assert.Equal((int)DataType.Short, reader.Tags[1].dataType);
            Assert.Equal("Test A", reader.FileHeaderStr);
            Assert.Equal(0, reader.OriginNo);
            Assert.Equal(origin, reader.OriginTime);
            Assert.Equal(0.5, reader.Interval);
            Assert.Equal(3, reader.FileDataNum);

            long start = -1, end = -1;
            byte[] data;
            // Start and end of -1 ask for the whole file; on return they hold the range read, 0 to
            // 2, and data is both batches' bytes in order.
            Assert.True(reader.ReadData(ref start, ref end, out data));
            Assert.Equal(0, start);
            Assert.Equal(2, end);
            Assert.Equal(first.Concat(second).ToArray(), data);

            List<DataMark> marks;
            Assert.True(reader.ReadMark(out marks));
            Assert.Equal("start", Assert.Single(marks).label);

            // ReadData(1, 2) loads numbers 1 to 2 into the reader's memory, so GetData still finds
            // number 2 (3.5) after CloseReader.
            Assert.True(reader.ReadData(1, 2));
            reader.CloseReader();
            double value;
            ushort status;
            reader.GetData(0, 2, out value, out status);
            Assert.Equal(3.5, value);
        }

        [Fact]
        public void ContinuedFileKeepsItsScansAndMarksTheGapMissing()
        {
            string path = Path.Combine(folder, "recover.ptf");
            var tags = MakeTags((int)DataType.Float, (int)DataType.Short);
            var writer = new FileDataProvider(tags, 0, origin, 1.0, 1000, true, false, true);
            writer.AppendData(0, Scan(1f, 1).Concat(Scan(2f, 2)).ToArray());
            Assert.True(writer.OpenWriter(path));
            Assert.True(writer.WriteData());
            writer.CloseWriter();

            // After a restart the recording goes on at number 5.
            var resumed = new FileDataProvider();
            // Continuing sets the origin to the first number not yet stored: two stored scans give
            // OriginNo 2 and OriginTime origin + 2 × 1.0 s.
            Assert.True(resumed.OpenContinueWriter(path, 1000));
            Assert.Equal(2, resumed.OriginNo);
            Assert.Equal(origin.AddSeconds(2), resumed.OriginTime);
            // Extending to number 5 leaves numbers 2 to 4 without scans.
            resumed.ExtendProvider(5, 1000);
            resumed.AppendData(5, Scan(6f, 6));
            Assert.True(resumed.WriteData());
            resumed.CloseWriter();

            var reader = new FileDataProvider();
            Assert.True(reader.OpenReader(path));
            Assert.True(reader.ReadMainInfo(true));
            reader.CloseReader();
            // FileDataNum counts numbers 0 to 5, the gap included.
            Assert.Equal(6, reader.FileDataNum);
            double value;
            ushort status;
            reader.GetData(0, 1, out value, out status);
            Assert.Equal(2.0, value);
            reader.GetData(0, 3, out value, out status);
            // Number 3 lies in the gap; its status bits under mask 0x0f00 equal 0x0a00, the value
            // this test takes as marking it missing.
            Assert.Equal(0x0a00, status & 0x0f00);
            reader.GetData(0, 5, out value, out status);
            Assert.Equal(6.0, value);
        }
    }
}
