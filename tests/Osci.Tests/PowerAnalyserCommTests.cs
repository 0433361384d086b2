/*
 * Drives ZLGPA5000Comm against FakePA5000 over a loopback socket with a "host,port" address. The
 * first test goes from opening the connection, through the settings and channel data, to one data
 * block read after the acquisition starts, and ends with a failing read after it stops. The second
 * test fits element 2 with a PT ratio of 10 and reads the settings twice, to show the channel list
 * is rebuilt and not extended.
 */
using MelviRix.Osci;
using Xunit;

namespace Osci.Tests
{
    public class PowerAnalyserCommTests
    {
        [Fact]
        public void PA5000SettingAndDataBlockComeOverSocket()
        {
            using (var fake = new FakePA5000())
            {
                var comm = new ZLGPA5000Comm();
                Assert.True(comm.Open("127.0.0.1," + fake.Port));
                Assert.Equal("PA5000", comm.Device.DevModel);

                Assert.True(comm.SendInitSetting()); // update rate 10 ms
                Assert.True(comm.ReceiveSetting());
                Assert.Equal(200000, comm.Device.SampleRate);
                Assert.Equal(new[] { "U1", "I1" }, comm.Device.Channels.ConvertAll(c => c.ChLabel).ToArray());
                Assert.Equal((RangeType)600000, comm.Device.Channels[0].Range);
                // A 600 V range gives 600 * 2 * 1.2 = 1440 divided by ADRange.
                Assert.Equal(600 * 2 * 1.2 / ZLGPA5000Comm.ADRange, comm.Device.Channels[0].Scale, 12);
                Assert.Equal(1000, comm.Device.Channels[1].FreqCutoff);
                Assert.Equal("1P2W", comm.Device.Wiring);

                Assert.True(comm.StartAcq());
                byte[] data;
                Assert.True(comm.ReadData(out data));
                // Two items, U1 and I1: 2 * 4000 * 2 + 2 = 16002 bytes.
                Assert.Equal(2 * FakePA5000.SamplesPerItem * 2 + 2, data.Length);
                // Sample 7 of item 1 starts at byte (4000 + 7) * 2 = 8014 and holds 2007.
                Assert.Equal(FakePA5000.ItemSample(1, 7), System.BitConverter.ToInt16(data, (FakePA5000.SamplesPerItem + 7) * 2));

                Assert.True(comm.StopAcq());
                Assert.False(comm.ReadData(out data));
                comm.Close();
            }
        }

        [Fact]
        public void PA5000SettingsReadTwice_KeepOneChannelPairPerElement_OfTheFittedElementNumber()
        {
            using (var fake = new FakePA5000(2))
            {
                var comm = new ZLGPA5000Comm();
                Assert.True(comm.Open("127.0.0.1," + fake.Port));

                // ZLGPA5000Controller.StartAcq reads the settings again at every start.
                Assert.True(comm.ReceiveSetting());
                Assert.True(comm.ReceiveSetting());
                // If the second read appended rather than rebuilt, there would be four channels
                // here.
                Assert.Equal(new[] { "U2", "I2" }, comm.Device.Channels.ConvertAll(c => c.ChLabel).ToArray());
                Assert.True(comm.Device.Channels[0].ABModeOn);
                Assert.Equal(10, comm.Device.Channels[0].A);
                // The voltage scale is the element-1 value times the PT ratio of 10.
                Assert.Equal(600 * 2 * 1.2 / ZLGPA5000Comm.ADRange * 10, comm.Device.Channels[0].Scale, 12);
                comm.Close();
            }
        }
    }
}
