using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using MelviRix.Data.Core;
using MelviRix.DriverEx;
using Xunit;

namespace Engine.Tests
{
    public class DataEngineTests
    {
        // No licence: empty end-user name, product bytes all zero. 100 bytes reach
        // every driver id (40031 to 40100).
        private static byte[] NoLicence() => new byte[100];

        /// <summary>
        /// Reads the task's provider until it passes the check; fails after 20 s.
        /// </summary>
        private static Tuple<string[], double[][]> WaitFor(EngineDomain server, long id, Func<Tuple<string[], double[][]>, bool> check)
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                var data = server.Remote.GetData(id);
                if (data != null && check(data))
                {
                    return data;
                }
                Assert.True(sw.Elapsed < TimeSpan.FromSeconds(20), "the task's data did not come");
                Thread.Sleep(200);
            }
        }

        [Fact]
        public void Task_ReadsDCPowerSimulator_AndCommandsReachIt_UntilStoppedAndDeleted()
        {
            using (var server = EngineDomain.Start())
            {
                var engine = server.Remote;
                Assert.Contains("Simulator-DCPower", engine.Setup("", NoLicence()));
                Assert.Equal(new[] { "Status" }, engine.MountDevice(1, "Simulator-DCPower"));
                long id = engine.CreateTask(10, 1.0, new long[] { 1 });
                Assert.Equal(10, id);
                Assert.True(engine.Start(id));

                var first = WaitFor(server, id, d => d.Item2[0].Length >= 2);
                Assert.Equal(new[] { "Status" }, first.Item1);
                Assert.All(first.Item2[0], v => Assert.Equal(0, v));

                // Switching the output on reaches the simulator, and its status channel follows.
                Assert.True(engine.ExecuteOnDeviceEx(id, 1, "SetPowerStatus", new object[] { StatusMode.ON }, new[] { "status" }));
                var later = WaitFor(server, id, d => d.Item2[0].Last() == 1);
                Assert.True(later.Item2[0].Length > first.Item2[0].Length);

                Assert.False(engine.Stop(id));
                engine.DeleteTask(id);
                Assert.Null(engine.GetData(id));
                Assert.True(engine.UnmountDevice(1));
            }
        }

        [Fact]
        public void TwoSimulators_InOneTask_AreSynchronisedIntoOneProvider()
        {
            using (var server = EngineDomain.Start())
            {
                var engine = server.Remote;
                engine.Setup("", NoLicence());
                var tags = engine.MountDevice(1, "Simulator").Concat(engine.MountDevice(2, "Simulator-DCPower")).ToArray();
                Assert.Equal(61, tags.Length);
                long id = engine.CreateTask(20, 0.5, new long[] { 1, 2 });
                Assert.True(engine.Start(id));

                var data = WaitFor(server, id, d => d.Item2[0].Length >= 4);
                Assert.Equal(tags, data.Item1);
                // CH1 is a sine that moves on with every sample; the DC power's status is off.
                Assert.True(data.Item2[0].Distinct().Count() > 1);
                Assert.All(data.Item2[60], v => Assert.Equal(0, v));

                // CH21 is a manual channel of the simulator: it takes the value written.
                Assert.True(engine.WriteData(id, 20, 42));
                WaitFor(server, id, d => d.Item2[20].Last() == 42);
            }
        }

        [Fact]
        public void ChannelAlarms_HiALTripsAtOrAboveItsLimit_LoALAtOrBelow()
        {
            using (var server = EngineDomain.Start())
            {
                var engine = server.Remote;
                engine.Setup("", NoLicence());
                engine.MountDevice(1, "Simulator-DCPower");
                // The status channel reads 0 (output off): slots 0 and 3 trip, slots 1 and 2 do not.
                engine.SetAlarm(1, 0, 0, AlarmType.HiAL, -1);
                engine.SetAlarm(1, 0, 1, AlarmType.LoAL, -1);
                engine.SetAlarm(1, 0, 2, AlarmType.HiAL, 1);
                engine.SetAlarm(1, 0, 3, AlarmType.LoAL, 1);
                long id = engine.CreateTask(10, 1.0, new long[] { 1 });
                Assert.True(engine.Start(id));

                WaitFor(server, id, d => d.Item2[0].Length >= 1);
                Assert.Equal(0x09, engine.GetStatus(id, 0));
            }
        }

        [Fact]
        public void Setup_WithEndUserName_AndZeroProductBytes_AllowsNoTask()
        {
            using (var server = EngineDomain.Start())
            {
                // The task limit is product byte 1; zero allows none unless the end-user name is
                // empty (or the debug user). No driver is enabled either.
                Assert.Empty(server.Remote.Setup("Customer", NoLicence()));
                Assert.Equal(-1, server.Remote.CreateTask(10, 1.0, new long[0]));
            }
        }
    }
}
