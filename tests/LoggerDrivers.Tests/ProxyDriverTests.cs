/*
 * Tests for drivers whose instrument traffic goes through a separate helper process or a proxy
 * service class, run inside ServerDomain. They check the channel lists that Open and the proxy
 * service return, that scan values stay in fixed ranges, that a setup file is saved at the first
 * connect, and that the helper process count drops to zero after Close.
 */
using System;
using System.IO;
using System.Linq;

using Tests.Shared;
using Xunit;

namespace LoggerDrivers.Tests
{
    /// <summary>
    /// Drivers whose instrument is reached through a helper program (ProxyProcess.exe, DriverProxy.exe)
    /// and a vendor library stand-in (stubs/DAQAPI, stubs/RALSANO.VTEX10xxA.Interop).
    /// </summary>
    public class ProxyDriverTests
    {
        /// <summary>
        /// Drivers and helper programs are looked up under the test's own output folder.
        /// </summary>
        private static readonly string bin = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>The ProxyProcess.exe processes started from this test's Drivers/Proxy/ (Linux).</summary>
        private static int ProxyProcesses()
        {
            string program = Path.Combine(bin, "Drivers", "Proxy", "ProxyProcess.exe");
            // This counts every /proc entry whose command line holds the full program path.
            // Entries that vanish mid-scan or have no readable cmdline count as no match, so the
            // count relies on a Linux /proc.
            return Directory.GetDirectories("/proc").Count(d =>
            {
                try { return File.ReadAllText(Path.Combine(d, "cmdline")).Contains(program); }
                catch (Exception) { return false; }
            });
        }

        [Fact]
        public void MX100_ReadsChannelsAndScansThroughTheProxyProcess_AndStopsIt()
        {
            using (var server = ServerDomain.Start())
            {
                // Open connects, reads the channel list, disconnects and connects again: one proxy process each time.
                var channels = server.Remote.Open("MX100", 34316, "");
                Assert.Equal(new[] { "1:CH001", "2:CH002", "3:CH003", "4:CH004" }, channels);
                // The count is one, not two, because the process from the channel-list connect
                // ended when that connect was closed.
                Assert.Equal(1, ProxyProcesses());

                var first = server.Remote.ReadData();
                var second = server.Remote.ReadData();
                Assert.Equal(new[] { 1, 2, 3, 4 }, first.Keys.OrderBy(k => k));
                Assert.All(first.Values, v => Assert.InRange(v, -2.0, 2.0));
                // Two successive scans differ on channel 1, so each ReadData must return a new
                // scan.
                Assert.NotEqual(first[1], second[1]);

                server.Remote.Close();
                // Close must end the proxy process that the second connect started.
                Assert.Equal(0, ProxyProcesses());
            }
        }

        [Fact]
        public void EX1000A_SavesTheInstrumentsSetupAtFirstConnect_AndReadsScansOfItsEnabledChannels()
        {
            string recipes = Path.Combine(bin, "Drivers", "EX1000A");
            // The folder is deleted first so that the first connect finds no saved setup and
            // writes one.
            if (Directory.Exists(recipes))
            {
                Directory.Delete(recipes, true);
            }
            using (var server = ServerDomain.Start())
            {
                // The first connect (no channels yet) saves the instrument's setup; the second applies it.
                var channels = server.Remote.Open("EX1000AProxy", "EX1000A", 80, "");
                Assert.Equal(Enumerable.Range(1, 8).Select(i => string.Format("{0}:CH{0:D2}", i)), channels);
                // The saved file's name carries the instrument's host address.
                Assert.True(File.Exists(Path.Combine(recipes, "EX1000A_127.0.0.1.cfg")));

                var data = server.Remote.ReadScans();
                Assert.Equal(Enumerable.Range(1, 8), data.Keys.OrderBy(k => k));
                // Each channel yields between one and ten values per ReadScans call.
                Assert.All(data.Values, v => Assert.InRange(v.Count, 1, 10));
                Assert.All(data.Values.SelectMany(v => v), v => Assert.InRange(v, -5.0, 5.0));
                server.Remote.Close();
            }
        }

        [Fact]
        public void DriverProxyService_ForwardsToTheNamedDriver_ReadChannelInfoOfEX1000A()
        {
            using (var server = ServerDomain.Start())
            {
                // Unlike Open's list, each entry here includes the unit, V for every channel.
                Assert.Equal(Enumerable.Range(1, 8).Select(i => string.Format("{0}:CH{0:D2}:V", i)),
                    server.Remote.ReadChannelInfoThroughDriverProxy("EX1000AProxy", "EX1000A"));
            }
        }
    }
}
