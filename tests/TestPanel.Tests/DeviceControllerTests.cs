using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using MelviRix.Data.Provider;
using MelviRix.DriverEx;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Panel.DeviceController;
using MelviRix.TestServer;
using Server.Tests;
using Xunit;

namespace TestPanel.Tests
{
    /// <summary>
    /// DeviceControllerManager's device proxies during a device check (StartTestDevice) of the
    /// 067 DC power simulator on the started server.
    /// </summary>
    public class DeviceControllerTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture server;

        public DeviceControllerTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void DCPowerProxyCallsTurnTheSimulatorOutputOnDuringADeviceCheck()
        {
            using (TestServiceClient client = server.LoginAdmin())
            {
                DeviceSetting device = ServerFixture.AddDevice(client, "Simulator-DCPower", "Status");
                long testID;
                Assert.Equal(ErrorCode.NoError, client.StartTestDevice(DeviceCheck(device), out testID));
                TestServiceExecutor.Setup(server.Uri, client.SessionID);
                DeviceControllerManager manager = new DeviceControllerManager(testID);

                // The service says the simulator is no three-phase source, so no proxy for that.
                Assert.Null(manager.GetDeviceController<IDevTACPower>(device.Name));
                IDevDCPower power = manager.GetDeviceController<IDevDCPower>(device.Name);
                Assert.IsType<DeviceDCPower>(power);

                // Out values come back typed: the simulator's fixed 50 V and its status (an enum).
                Assert.True(power.GetPowerVoltage(out double voltage));
                Assert.Equal(50, voltage);
                Assert.True(power.SetPowerStatus(StatusMode.On));
                Assert.True(power.GetPowerStatus(out StatusMode status));
                Assert.Equal(StatusMode.On, status);

                // The device check's data: the Status channel goes to 1.
                double value = 0;
                Stopwatch wait = Stopwatch.StartNew();
                while (value != 1 && wait.Elapsed < TimeSpan.FromSeconds(30))
                {
                    Thread.Sleep(500);
                    long start, end;
                    Assert.Equal(ErrorCode.NoError, client.GetTestDataRange(testID, out start, out end));
                    if (end >= 0)
                    {
                        start = end;
                        Assert.Equal(ErrorCode.NoError, client.GetTestData(testID, ref start, ref end, out MemDataProvider data));
                        data.GetData(0, end, out value, out ushort s);
                    }
                }
                Assert.Equal(1, value);

                // Without a name the manager takes the first device of the test that is a DC source.
                Assert.IsType<DeviceDCPower>(manager.GetDeviceController<IDevDCPower>());
                Assert.Equal(ErrorCode.NoError, client.StopTestDevice(testID));
                // Once the check is stopped a call fails.
                Assert.False(power.SetPowerStatus(StatusMode.Off));
            }
        }

        /// <summary>
        /// The device check as WorkPanelDeviceTestDataModel makes it: type 17 under parent type 4,
        /// one group of the device's channels
        /// </summary>
        private static TestSetting DeviceCheck(DeviceSetting device)
        {
            TestSetting check = new TestSetting() { Name = device.Name, Type = 17, ParentType = 4, Interval = 1.0, Status = TestRunStatus.Created };
            TestGroupSetting group = new TestGroupSetting() { Name = "Group1" };
            foreach (DeviceChannelSetting channel in device.Channels)
            {
                group.Channels.Add(new TestChannelSetting() { DevID = device.ID, DevChID = channel.ID, BenchID = -1, TerminalID = -1, Name = channel.Channel.tagComment, Channel = channel });
            }
            check.Groups.Add(group);
            return check;
        }
    }
}
