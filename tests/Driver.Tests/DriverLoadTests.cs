using System;
using System.Linq;

using Tests.Shared;
using Xunit;

namespace Driver.Tests
{
    public class DriverLoadTests
    {
        // No licence: empty end-user name, product bytes all zero. 100 bytes reach
        // every driver id (40031 to 40100); IsValid lets an empty user name pass them.
        private static byte[] NoLicence() => new byte[100];

        [Fact]
        public void LoadDrivers_FindsSimulators_AndReadsThemThroughDeviceBase()
        {
            using (var server = ServerDomain.Start())
            {
                var drivers = server.Remote.LoadDrivers("", NoLicence());
                Assert.Subset(drivers.ToHashSet(), new[] { "Simulator", "Simulator_DCPower", "Simulator_SACPower", "Simulator_TACPower", "Simulator_TACLoad", "Simulator_DCLoad" }.ToHashSet());

                Assert.True(server.Remote.Setup("Simulator", null));
                Assert.True(server.Remote.Connect());
                var channels = server.Remote.ReadChannelInfo();
                Assert.Equal(60, channels.Length);
                Assert.Equal("1:CH1", channels[0]);

                // The engine then sets the device up with those channels and polls it.
                Assert.True(server.Remote.Setup("Simulator", channels.Select(c => c.Split(':')[1]).ToArray()));
                var data = server.Remote.ReadData();
                Assert.Equal(60, data.Count);
                // Channel 1 is a sine from 0 to 100, phase-shifted by its channel number.
                Assert.Equal(50 * (1 + Math.Sin(1)), data[1], 6);
            }
        }

        [Fact]
        public void LoadDrivers_WithEndUserName_AndZeroProductBytes_RegistersNoSimulator()
        {
            using (var server = ServerDomain.Start())
            {
                Assert.Empty(server.Remote.LoadDrivers("Customer", NoLicence()));
            }
        }

        [Fact]
        public void ExecuteOnDeviceEx_CallsDCPowerMethodsOfTheSimulator()
        {
            using (var server = ServerDomain.Start())
            {
                server.Remote.LoadDrivers("", NoLicence());
                Assert.True(server.Remote.Setup("Simulator_DCPower", null));
                Assert.True(server.Remote.Connect());

                var set = server.Remote.Execute("SetPowerStatus", "Boolean", new object[] { MelviRix.DriverEx.StatusMode.ON }, new[] { "status" });
                Assert.True(set.Item1);

                var get = server.Remote.Execute("GetPowerStatus", "Boolean", new object[] { null }, new[] { "status" });
                Assert.True(get.Item1);
                Assert.Equal(MelviRix.DriverEx.StatusMode.ON, get.Item2["status"]);
                // The status channel reports the output switched on.
                Assert.Equal(1, server.Remote.ReadData()[0]);
            }
        }
    }
}
