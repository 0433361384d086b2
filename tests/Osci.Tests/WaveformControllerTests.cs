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
            const long length = 150000; // more than one 100000-sample chunk
            string folder = Path.Combine(Path.GetTempPath(), "OsciTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "wave.wvf");
            try
            {
                using (new FakeSimulatorScope(OscilloscopeSimulatorComm.PortNo, length))
                {
                    var controller = new WaveformOsciController();
                    Assert.True(controller.Open("127.0.0.1", OsciDeviceType.Simulator));
                    controller.Setup(file);
                    Assert.True(controller.SetChEnable("CH2", false));

                    bool exist;
                    MemDataProvider provider;
                    long triggerNo;
                    Assert.True(controller.GetLastWaveform(out exist, out provider, out triggerNo));
                    controller.Close();

                    Assert.True(exist);
                    Assert.Equal(FakeSimulatorScope.TriggerPos, triggerNo);
                    AssertWave(provider, length);
                }

                var loaded = new WVFFileDataProvider();
                Assert.True(loaded.ReadInfo(file));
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
