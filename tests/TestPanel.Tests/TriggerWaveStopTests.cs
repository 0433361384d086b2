using System;
using System.Collections.Generic;
using System.IO;
using MelviRix.Data.Core;
using MelviRix.Data.WVFFile;
using MelviRix.Test.Panel;
using Xunit;

namespace TestPanel.Tests
{
    /// <summary>
    /// The trend-wave test's trigger monitor as its runner model uses it: a wave path set up with a
    /// getter for the normalized name, the wave loaded, a mark added, then Stop at the test's stop.
    /// </summary>
    public class TriggerWaveStopTests
    {
        // The wave as LoadOsciDataFileSync installs it; its installer shows WPF dialogs, which do
        // not run here.
        class LoadedWave : TriggerWaveMonitorDataModel
        {
            public LoadedWave(IDataProvider wave) { fastDataProvider = wave; }
        }

        [Fact]
        public void StopKeepsTheMarksBesideTheNormalizedWaveFile()
        {
            string folder = Path.Combine(Path.GetTempPath(), "TriggerWave" + Guid.NewGuid().ToString("N"));
            string file = Path.Combine(folder, "WaveDataFile_1_20260101000000_0.wvf");
            string normalized = Path.Combine(folder, "WaveDataFile_1_20260101100000_0.wvf");
            try
            {
                var tag = new TagInfo { tagNo = "UA", tagComment = "UA", dataType = 1028, channelInfo = new ChannelInfo { no = 1, tagNo = "UA" } };
                var writer = new WVFFileDataProvider(new List<TagInfo> { tag }, 0, new DateTime(2026, 1, 1), 0.001, 1000,
                    new List<double> { 0.01 }, new List<double> { 0 });
                writer.OpenWriter(file, folder);
                writer.AppendData(0, 0, new byte[100 * 2]);
                writer.CloseWriter();

                var wave = new WVFFileDataProvider();
                Assert.True(wave.ReadInfo(file) && wave.ReadData(0, -1));
                var model = new LoadedWave(wave);
                model.SetupFilePath(file, null, () => normalized);
                model.SetFastDisplaySetting(new DisplaySetting(50, 50));
                Assert.True(model.GetTriggerMarkOperator().AddMark(10, "peak"));
                model.Stop(true);

                // A history load reads the display file beside the wave file it opens.
                Assert.True(File.Exists(normalized));
                var history = new DisplaySetting(50, 50);
                Assert.True(history.Load(Path.ChangeExtension(normalized, ".pts")));
                Assert.Single(history.dataMarks.Values, m => m.label == "peak");
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
