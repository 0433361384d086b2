/*
 * Covers waveform capture and the WVF file. The first test opens WaveformOsciController on a
 * FakeSimulatorScope and switches CH2 off. It fetches the last waveform into a memory provider,
 * which also saves it to a file, and checks both the provider and the file read back against the
 * fake's formula. The second test writes a WVF file directly with a known scale and offset. It
 * then reads two separate windows back, to show each window keeps its own sample numbers. Each
 * test deletes its temp folder in finally.
 */
using System;
using System.IO;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Data.WVFFile;
using MelviRix.Osci;
using Xunit;

namespace Osci.Tests
{
    public class WaveformControllerTests
    {
        [Fact]
        public void SimulatorWaveformOfEnabledChannelsReachesProviderAndFile()
        {
            // AssertWave checks samples 99999 and 100000, which lie on both sides of the first
            // chunk's end.
            const long length = 150000; // more than one 100000-sample chunk
            string folder = Path.Combine(Path.GetTempPath(), "OsciTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "wave.wvf");
            try
            {
                // The fake must be listening on the simulator's port before Open connects.
                using (new FakeSimulatorScope(OscilloscopeSimulatorComm.PortNo, length))
                {
                    var controller = new WaveformOsciController();
                    Assert.True(controller.Open("127.0.0.1", OsciDeviceType.Simulator));
                    controller.Setup(file);
                    // With CH2 off, the provider and the file hold only CH1 and CH3.
                    Assert.True(controller.SetChEnable("CH2", false));

                    bool exist;
                    MemDataProvider provider;
                    long triggerNo;
                    Assert.True(controller.GetLastWaveform(out exist, out provider, out triggerNo));
                    // The file is read only after the using block ends, so the controller is
                    // closed first.
                    controller.Close();

                    Assert.True(exist);
                    Assert.Equal(FakeSimulatorScope.TriggerPos, triggerNo);
                    AssertWave(provider, length);
                }

                var loaded = new WVFFileDataProvider();
                Assert.True(loaded.ReadInfo(file));
                // After this read with an end of -1, the whole length is checked.
                Assert.True(loaded.ReadData(0, -1));
                Assert.Equal(length, loaded.FileDataNum);
                Assert.Equal(FakeSimulatorScope.StartTime, loaded.OriginTime);
                AssertWave(loaded, length);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void WaveformFileWindowsReadBackAtTheirOwnNumbers()
        {
            string folder = Path.Combine(Path.GetTempPath(), "OsciTests" + Guid.NewGuid().ToString("N"));
            string file = Path.Combine(folder, "wave.wvf");
            try
            {
                // UA: 4000 samples, raw n - 2000 scaled by 0.01 with offset -2.
                var tag = new TagInfo { tagNo = "UA", tagComment = "UA", dataType = 1028, channelInfo = new ChannelInfo { no = 1, tagNo = "UA" } };
                var writer = new WVFFileDataProvider(new System.Collections.Generic.List<TagInfo> { tag }, 0, new DateTime(2026, 1, 1), 0.001, 100000,
                    new System.Collections.Generic.List<double> { 0.01 }, new System.Collections.Generic.List<double> { -2 });
                writer.OpenWriter(file, folder);
                byte[] raw = new byte[4000 * 2];
                for (int n = 0; n < 4000; n++)
                {
                    BitConverter.GetBytes((short)(n - 2000)).CopyTo(raw, n * 2);
                }
                // The writer is closed before the file is opened again to read.
                writer.AppendData(0, 0, raw);
                writer.CloseWriter();

                var loaded = new WVFFileDataProvider();
                Assert.True(loaded.ReadInfo(file));
                double value;
                ushort status;
                // Sample 3050 holds raw 1050, and 1050 * 0.01 - 2 = 8.5.
                Assert.True(loaded.ReadData(3000, 3099));
                loaded.GetData(0, 3050, out value, out status);
                Assert.Equal(8.5, value, 6);
                loaded.GetData(0, 1500, out value, out status);
                // Sample 1500 lies outside the window just read, so its status is not zero.
                Assert.NotEqual(0, status); // never read
                Assert.True(loaded.ReadData(1000, 1099));
                loaded.GetData(0, 1050, out value, out status);
                Assert.Equal(0, status);
                // Sample 1050 holds raw -950, and -950 * 0.01 - 2 = -11.5.
                Assert.Equal(-11.5, value, 6);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Provider channel c maps to scope channel chNos[c]. Example for CH3 at 99999: 1479 *
        /// 0.003 + 1.5 = 5.937.
        /// </summary>
        private static void AssertWave(MemDataProvider provider, long length)
        {
            Assert.Equal(new[] { "CH1", "CH3" }, provider.Tags.ConvertAll(t => t.tagNo).ToArray());
            Assert.Equal(FakeSimulatorScope.Interval, provider.Interval, 12);
            int[] chNos = { 1, 3 };
            for (int c = 0; c < chNos.Length; c++)
            {
                foreach (long no in new long[] { 0, 99999, 100000, length - 1 })
                {
                    double value;
                    ushort status;
                    provider.GetData(c, no, out value, out status);
                    double expected = FakeSimulatorScope.WaveValue(chNos[c], no) * FakeSimulatorScope.Scale(chNos[c]) + FakeSimulatorScope.Offset(chNos[c]);
                    Assert.Equal(expected, value, 3);
                }
            }
        }
    }
}
