/*
 * Checks CSVWriter output built from an in-memory MemDataProvider. MakeProvider fills two tags
 * with three scans, and Export runs a writer against a temporary file and returns its lines. Each
 * test then compares heading rows and the data rows that follow the "Date" heading. Writer calls
 * keep one order: Open, WriteHeader, the data appends, then Close, with Export owning the open,
 * the close and the file removal. The last test passes the provider through DataContractSerializer
 * and asks the copy for min/max.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using MelviRix.Data.Core;
using MelviRix.Data.CSVFile;
using MelviRix.Data.Provider;
using Xunit;

namespace Data.Tests
{
    public class CsvExportTests
    {
        static readonly DateTime Start = new DateTime(2026, 1, 1, 10, 0, 0);

        /// <summary>
        /// Data rows for MakeProvider's three scans. The float shows with one decimal as given, and
        /// the short raw values 1234, 1250 and -7 show with two decimals as 12.34, 12.50 and -0.07.
        /// </summary>
        static readonly string[] ExpectedRows =
        {
            "\"2026/01/01\",\"10:00:00\",    0.000,\"21.5\",\"12.34\"",
            "\"2026/01/01\",\"10:00:01\",    0.000,\"22.0\",\"12.50\"",
            "\"2026/01/01\",\"10:00:02\",    0.000,\"22.5\",\"-0.07\"",
        };

        /// <summary>
        /// The channel carries the number, unit and decimal places the writer puts in the heading
        /// rows; the first test's settings with Channel 1 and 2 pick these tags by that number.
        /// </summary>
        static TagInfo Tag(short index, int chNo, string tagNo, string comment, DataType type, int deciPos, string unit)
        {
            var tag = new TagInfo { index = index, tagNo = tagNo, tagComment = comment, dataType = (int)type };
            tag.channelInfo = new ChannelInfo { no = chNo, tagNo = tagNo, tagComment = comment, unit = unit, decimalPoint = deciPos };
            return tag;
        }

        // One record: per channel a status word, then the value in the tag's type.
        static byte[] Scan(float temp, short pressRaw)
        {
            var scan = new List<byte>();
            // Six bytes for the float channel (2 + 4) and four for the short channel (2 + 2), so
            // one scan is 10 bytes, in the tags' index order.
            scan.AddRange(BitConverter.GetBytes((ushort)0));
            scan.AddRange(BitConverter.GetBytes(temp));
            scan.AddRange(BitConverter.GetBytes((ushort)0));
            scan.AddRange(BitConverter.GetBytes(pressRaw));
            return scan.ToArray();
        }

        // A float tag and a 16-bit tag with two decimals (raw 1234 reads 12.34), three scans.
        static MemDataProvider MakeProvider()
        {
            var tags = new List<TagInfo>
            {
                Tag(0, 1, "TI-101", "Inlet temp", DataType.Float, 1, "degC"),
                Tag(1, 2, "PI-202", "Outlet pressure", DataType.Short, 2, "bar"),
            };
            var provider = new MemDataProvider(tags, 0, Start, 1.0, 1000);
            var records = Scan(21.5f, 1234).Concat(Scan(22.0f, 1250)).Concat(Scan(22.5f, -7)).ToArray();
            // AppendData returns the number of scans it took from the 30 bytes; 3 shows every scan
            // was accepted whole.
            Assert.Equal(3, provider.AppendData(0, records));
            return provider;
        }

        static string[] Export(Action<CSVWriter> write)
        {
            // A new GUID name keeps parallel tests off one file; the finally block removes it even
            // when the write delegate throws.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
            try
            {
                // The setting spans Start to Start + 2 s, the time range of the three scans.
                var writer = new CSVWriter(new CSVFileSetting { StartTime = Start, EndTime = Start.AddSeconds(2) });
                writer.SoftwareName = "DAQTest";
                writer.SoftwareVersion = "1.0";
                writer.Open(path);
                write(writer);
                writer.Close();
                // The lines are read before the finally block runs, so the returned array outlives
                // the deleted file.
                return File.ReadAllLines(path);
            }
            finally
            {
                File.Delete(path);
            }
        }

        static string[] RowsAfterChannelHeader(string[] lines)
        {
            // The channel heading row holds the three time columns and each exported channel's
            // unit; everything after it is data.
            Assert.Contains("\"Date\",\"Time\",\"sec\",\"degC\",\"bar\"", lines);
            return lines.SkipWhile(l => !l.StartsWith("\"Date\"")).Skip(1).ToArray();
        }

        [Fact]
        public void MemDataProviderScansAreExportedToCsv()
        {
            var provider = MakeProvider();
            var settings = new List<ExportSetting>
            {
                new ExportSetting { Channel = 1 },
                new ExportSetting { Channel = 2 },
            };
            var lines = Export(writer =>
            {
                writer.FileHeaderOutput = true;
                // The header announces 3 scans; the settings select channels 1 and 2, so the "Meas
                // Ch." row reads 2.
                writer.WriteHeader(provider, 3, settings);
                for (long no = 0; no < 3; no++)
                {
                    writer.AppendOneData(provider, no, settings);
                }
            });

            // Heading rows are found by their leading text, so their order in the file is not
            // checked here.
            Func<string, string> row = head => lines.First(l => l.StartsWith(head));
            Assert.Equal("\"Meas Ch.\",,    2", row("\"Meas Ch."));
            Assert.Equal(",,\"Tag Comment\",\"Inlet temp\",\"Outlet pressure\"", row(",,\"Tag Comment"));
            Assert.Equal(",,\"Tag No.\",\"TI-101\",\"PI-202\"", row(",,\"Tag No."));
            Assert.Equal(ExpectedRows, RowsAfterChannelHeader(lines));
        }

        [Fact]
        public void WriterWithoutSettingsExportsEveryChannel()
        {
            var provider = MakeProvider();
            var lines = Export(w =>
            {
                // Through IDataFileWriter, the parameterless WriteHeader and AppendData cover
                // every tag and every scan and give the same rows as the explicit settings.
                IDataFileWriter writer = w;
                writer.FileHeaderOutput = true;
                writer.WriteHeader(provider);
                writer.AppendData(provider);
            });

            Assert.Contains("\"Meas Ch.\",,    2", lines);
            Assert.Equal(ExpectedRows, RowsAfterChannelHeader(lines));
        }

        // A display channel (a min/max pair per scan) beside a normal channel: each heading
        // stands over its own channel's data.
        [Fact]
        public void DisplayAndNormalChannelsKeepTheirOwnColumns()
        {
            var tags = new List<TagInfo>
            {
                Tag(0, 1, "VI-301", "Ripple", DataType.Float, 1, "V"),
                Tag(1, 2, "TI-101", "Inlet temp", DataType.Float, 1, "degC"),
            };
            // Makes the first channel a display channel, so each of its scans carries a min and a
            // max float.
            tags[0].channelInfo.type = (int)ChannelType.MFloat;
            var provider = new MemDataProvider(tags, 0, Start, 1.0, 1000);
            // Record: channel 1 status word and min 1.5 (first 6 bytes of Scan), its max 2.5 (4
            // bytes), then channel 2 status word and 21.5 (6 bytes); 16 bytes, one scan.
            var scan = Scan(1.5f, 0).Take(6).Concat(BitConverter.GetBytes(2.5f)).Concat(Scan(21.5f, 0).Take(6));
            Assert.Equal(1, provider.AppendData(0, scan.ToArray()));

            var lines = Export(writer =>
            {
                writer.WriteHeader(provider, 1);
                writer.AppendOneData(provider, 0);
            });

            // The display channel takes two columns, MIN and MAX, with its tag and unit over the
            // first and an empty cell over the second, so "degC" stays over 21.5. FileHeaderOutput
            // is left unset, and these four lines follow the first two.
            Assert.Equal(new[]
            {
                ",,\"Tag No.\",\"VI-301\",,\"TI-101\"",
                ",,\"Unit\",\"V\",,\"degC\"",
                "\"Date\",\"Time\",\"sec\",\"MIN\",\"MAX\",\"degC\"",
                "\"2026/01/01\",\"10:00:00\",    0.000,\"1.5\",\"2.5\",\"21.5\"",
            }, lines.Skip(2));
        }

        [Fact]
        public void SettingsThatMatchNoTagGiveOnlyTheTimeColumns()
        {
            // Channel 9 matches neither tag (channels 1 and 2), so the heading keeps only Date,
            // Time and sec.
            var lines = Export(writer => writer.WriteHeader(MakeProvider(), 0, new List<ExportSetting> { new ExportSetting { Channel = 9 } }));
            Assert.Equal("\"Date\",\"Time\",\"sec\"", lines.Last());
        }

        // The client gets the provider through WCF's DataContractSerializer, and its monitors
        // ask it for min/max.
        [Fact]
        public void ProviderSentToTheClientGivesMinMax()
        {
            var serializer = new DataContractSerializer(typeof(MemDataProvider));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, MakeProvider());
            // The stream is rewound to 0 before ReadObject, or the read would start at its end.
            stream.Position = 0;
            var received = (MemDataProvider)serializer.ReadObject(stream);

            // The expected 21.5 and 22.5 are the lowest and highest of the float tag's three
            // temperatures, so the copy kept its scans.
            received.GetMinMax(0, 0, 2, out double min, out double max, out DataStatus status, out byte alarm);
            Assert.Equal(21.5, min);
            Assert.Equal(22.5, max);
        }
    }
}
