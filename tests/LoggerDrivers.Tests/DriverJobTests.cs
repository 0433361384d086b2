using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using MelviRix.DriverEx;
using Tests.Shared;
using Xunit;

namespace LoggerDrivers.Tests
{
    public class DriverJobTests
    {
        [Fact]
        public void MODBUS_ReadsSlaveRegistersIntoChannels_AndWritesASetpointBack()
        {
            using (var slave = new ModbusTcpSlave(1))
            using (var server = ServerDomain.Start())
            {
                slave.Registers[0] = 235;
                slave.Registers[1] = 100;
                // ExtData: define file (Drivers/Modbus/FakeSlave.xml), slave address, interval, timeout.
                var channels = server.Remote.Open("MODBUS", slave.Port, "FakeSlave,1,1000,2000");
                Assert.Equal(new[] { "1:PV", "2:SP" }, channels);

                // Raw 235 with one decimal place.
                var data = server.Remote.ReadData();
                Assert.Equal(23.5, data[1], 6);
                Assert.Equal(10.0, data[2], 6);

                Assert.Equal(1, server.Remote.WriteData(new Dictionary<int, double> { { 2, 50.0 } }));
                Assert.Equal(500, slave.Registers[1]);
                Assert.Equal(50.0, server.Remote.ReadData()[2], 6);

                // A value between two register steps is written as the nearest one.
                Assert.Equal(1, server.Remote.WriteData(new Dictionary<int, double> { { 2, 12.36 } }));
                Assert.Equal(124, slave.Registers[1]);
                server.Remote.Close();
            }
        }

        [Fact]
        public void MODBUS_ShippedProfileReadsAPlainSlave()
        {
            // The profile the driver part ships (Drivers/Modbus/GenericModbusTCP.xml beside the server):
            // four INT16 holding registers 0..3 as channels CH1..CH4.
            using (var slave = new ModbusTcpSlave(1))
            using (var server = ServerDomain.Start())
            {
                slave.Registers[0] = 7;
                slave.Registers[3] = 0xFFFE;
                var channels = server.Remote.Open("MODBUS", slave.Port, "GenericModbusTCP,1,1000,2000");
                Assert.Equal(new[] { "1:CH1", "2:CH2", "3:CH3", "4:CH4" }, channels);
                var data = server.Remote.ReadData();
                Assert.Equal(7, data[1], 6);
                Assert.Equal(-2, data[4], 6);
                server.Remote.Close();
            }
        }

        [Fact]
        public void MODBUS_WritesASetpointWithTheDecimalPlacesTheSlaveReports()
        {
            // The slave holds its setpoint with two decimal places (register 2); the define
            // file's own deciPos of 1 applies only when no register gives it.
            using (var slave = new ModbusTcpSlave(1))
            using (var server = ServerDomain.Start())
            {
                slave.Registers[0] = 1234;
                slave.Registers[2] = 2;
                Assert.Equal(new[] { "1:SP" }, server.Remote.Open("MODBUS", slave.Port, "FakeSlaveDecimals,1,1000,2000"));
                Assert.Equal(12.34, server.Remote.ReadData()[1], 6);

                Assert.Equal(1, server.Remote.WriteData(new Dictionary<int, double> { { 1, 50.0 } }));
                Assert.Equal(5000, slave.Registers[0]);
                server.Remote.Close();
            }
        }

        [Fact]
        public void AN23600E_SetsModeCurrentAndLoad_AndReadsThemBackAsChannels()
        {
            // A DC load: set values are kept; it draws its set current from a 12 V source when the
            // load is on in a CC mode.
            var store = new Dictionary<string, string> { { "MODE", "CCL" }, { "LOAD", "0" } };
            System.Func<string, double> num = k => store.ContainsKey(k) ? double.Parse(store[k], CultureInfo.InvariantCulture) : 0;
            System.Func<double> current = () => store["LOAD"] == "1" && store["MODE"].StartsWith("CC") ? num("CURR:STAT:L1") : 0;
            using (var load = new LineInstrument(line =>
            {
                if (line == "*IDN?") return "Ainuo,23600E,SN01,1.00";
                if (line == "MEAS:CURR?") return current().ToString(CultureInfo.InvariantCulture);
                if (line == "MEAS:VOLT?") return "12";
                if (line == "MEAS:POW?") return (current() * 12).ToString(CultureInfo.InvariantCulture);
                if (line.EndsWith("?")) return store.ContainsKey(line.TrimEnd('?')) ? store[line.TrimEnd('?')] : "0";
                var parts = line.Split(' ');
                store[parts[0]] = parts.Length > 1 ? parts[1] : "";
                return null;
            }, "\r\n"))
            using (var server = ServerDomain.Start())
            {
                var channels = server.Remote.Open("AN23600E", load.Port, "");
                Assert.Equal("0:Mode", channels[0]);

                Assert.True(server.Remote.Execute("SetLoadWorkMode", new object[] { LoadWorkMode.CC }, new[] { "output" }).Item1);
                Assert.True(server.Remote.Execute("SetLoadCurrent", new object[] { 2.5 }, new[] { "current" }).Item1);
                Assert.True(server.Remote.Execute("SetLoadStatus", new object[] { StatusMode.ON }, new[] { "status" }).Item1);

                var data = server.Remote.ReadData();
                Assert.Equal(3, data[0]);      // CCH
                Assert.Equal(1, data[1]);      // load on
                Assert.Equal(2.5, data[2], 6); // measured current
                Assert.Equal(30, data[4], 6);  // measured power
                Assert.Equal(2.5, data[5], 6); // CC set current

                var status = server.Remote.Execute("GetLoadStatus", new object[] { null }, new[] { "status" });
                Assert.True(status.Item1);
                Assert.Equal(StatusMode.ON, status.Item2["status"]);
                server.Remote.Close();
            }
        }

        [Fact]
        public void PlanePowerGridCtrl_ReadsOnlineState_AndSendsRawCommands()
        {
            bool online = true;
            using (var grid = new LineInstrument(line =>
                line == "RT?" ? (online ? "YES?" : "NO") : line + " DONE", "\n"))
            using (var server = ServerDomain.Start())
            {
                Assert.Equal(new[] { "1:Online" }, server.Remote.Open("PlanePowerGridCtrl", grid.Port, ""));
                Assert.Equal(1, server.Remote.ReadData()[1]);
                online = false;
                Assert.Equal(0, server.Remote.ReadData()[1]);

                var reply = server.Remote.Execute("ExecuteAndRecv", new object[] { "DC 10", null }, new[] { "command", "recvMessage" });
                Assert.True(reply.Item1);
                Assert.Equal("DC 10 DONE", reply.Item2["recvMessage"]);
                Assert.Contains("DC 10", grid.Received);
                server.Remote.Close();
            }
        }
    }
}

namespace LoggerDrivers.Tests
{
    public class WTDriverTests
    {
        /// <summary>
        /// A fake WT310 on 127.0.0.1: keeps the numeric items the driver sets, answers
        /// ":NUMeric:VALue?" with those items of element 1 (U 100 V, I 2.5 A, P = U * I, PF 1,
        /// f 50 Hz) as a block of big-endian floats ended by LF, and keeps the integration state,
        /// the voltage range and the update rate (250 ms; a rate the WT310 lacks leaves it as it
        /// is); text replies end with CR LF.
        /// </summary>
        private static LineInstrument FakeWT310(System.Collections.Generic.Dictionary<int, string> items, System.Func<string> integ, System.Action<string> setInteg)
        {
            var element = new System.Collections.Generic.Dictionary<string, float> { { "U", 100f }, { "I", 2.5f }, { "P", 250f }, { "LAMBDA", 1f }, { "FU", 50f } };
            var rates = new Dictionary<string, string> { { "100ms", "100.0E-03" }, { "250ms", "250.0E-03" }, { "500ms", "500.0E-03" }, { "1s", "1.0E+00" }, { "2s", "2.0E+00" }, { "5s", "5.0E+00" }, { "10s", "10.0E+00" }, { "20s", "20.0E+00" } };
            string range = "600.0E+00", rate = rates["250ms"];
            return new LineInstrument(line =>
            {
                if (line == "*IDN?") return "YOKOGAWA,WT310,C2TEST01,F1.01\r\n";
                if (line.StartsWith(":VOLTage:RANGE ")) { range = line.Substring(15).TrimEnd('V') + ".0E+00"; return null; }
                if (line == ":VOLTage:RANGE?") return range + "\r\n";
                if (line.StartsWith(":RATE ")) { rate = rates.ContainsKey(line.Substring(6)) ? rates[line.Substring(6)] : rate; return null; }
                if (line == ":RATE?") return rate + "\r\n";
                if (line.StartsWith(":NUMeric:ITEM"))
                {
                    var parts = line.Substring(13).Split(' ');
                    items[int.Parse(parts[0])] = parts[1];
                    return null;
                }
                if (line == ":NUMeric:VALue?")
                {
                    var data = items.OrderBy(kv => kv.Key).SelectMany(kv => System.BitConverter.GetBytes(element[kv.Value.Split(',')[0]]).Reverse()).ToArray();
                    string len = data.Length.ToString();
                    return "#" + len.Length + len + new string(data.Select(b => (char)b).ToArray()) + "\n";
                }
                if (line == ":INTEGrate:STATe?") return integ() + "\r\n";
                if (line.StartsWith(":INTEGrate:")) setInteg(line.Substring(11, 3).ToUpper());
                return null;
            }, "");
        }

        [Fact]
        public void WT_ReadsTheItemsItSetUp_AndSendsAWriteCommand()
        {
            var items = new System.Collections.Generic.Dictionary<int, string>();
            string state = "";
            using (var wt = FakeWT310(items, () => state, s => state = s))
            using (var server = ServerDomain.Start())
            {
                // ExtData: the model file Drivers/WT/WT300.ini.
                var channels = server.Remote.Open("WT", wt.Port, "WT300");
                Assert.Equal(new[] { "1:E1:U", "2:E1:I", "3:E1:P", "4:E1:PF", "5:E1:FU", "6:Send_Command", "7:ReadBack_Result" }, channels);
                Assert.Equal("U,1", items[1]);

                // The data query follows the set-up commands, so they have all arrived by then.
                var data = server.Remote.ReadData();
                Assert.Equal("STA", state);
                Assert.Equal(100, data[1], 3);
                Assert.Equal(250, data[3], 3);
                Assert.Equal(50, data[5], 3);

                // Command code INTEG_RESet on the Send_Command channel resets integration.
                Assert.Equal(1, server.Remote.WriteData(new Dictionary<int, double> { { 6, 9000 } }));
                // The next poll queries the state and reports on ReadBack_Result whether it was set.
                Assert.Equal(1, server.Remote.ReadData()[7]);   // WTCmdResults.SET_OK
                Assert.Equal("RES", state);
                server.Remote.Close();
            }
        }

        [Fact]
        public void WT_ReportsWhetherARangeOrRateCommandWasSet_AndKeepsPolling()
        {
            var items = new Dictionary<int, string>();
            string state = "";
            using (var wt = FakeWT310(items, () => state, s => state = s))
            using (var server = ServerDomain.Start())
            {
                Assert.NotNull(server.Remote.Open("WT", wt.Port, "WT300"));

                // Element 1, voltage range code 10 (300 V): the read-back range matches.
                Assert.Equal(1, server.Remote.WriteData(new Dictionary<int, double> { { 6, 1010 } }));
                Assert.Equal(1, server.Remote.ReadData()[7]);   // WTCmdResults.SET_OK

                // Update rate UPDDT_0 + 3 (200 ms), which the WT310 lacks: it stays at 250 ms, a
                // rate with no code, and polling goes on.
                Assert.Equal(1, server.Remote.WriteData(new Dictionary<int, double> { { 6, 9103 } }));
                Assert.Equal(0, server.Remote.ReadData()[7]);   // WTCmdResults.SET_ERR
                Assert.Equal(100, server.Remote.ReadData()[1], 3);
                server.Remote.Close();
            }
        }

        [Fact]
        public void WT_PA5000ReadsFlickerValuesInTheByteOrderOfItsOtherBlocks()
        {
            // A fake PA5000 with one module in element 1, in flicker mode after its first
            // measurement: the flicker values (TIME, UN, FU, DC, DMAX, TMAX, PST, PLT) come as a
            // block of big-endian floats ended by LF, as the numeric blocks do.
            var flicker = new[] { 600f, 230f, 50f, 0.5f, 1.2f, 0f, 0.4f, 0.3f };
            var replies = new Dictionary<string, string> { { "*IDN?", "ZHIYUAN Electronics,PA5000,PA5TEST01,F1.00" }, { ":INPUT:MODULE?", "PA5M,,,,,," },
                { ":FLICKER:ELEMENT1?", "1" }, { ":DISPLAY:Mode?", "FLIC" }, { ":FLICKER:STATE?", "COMP" }, { ":NUMeric:FLICker:COUNt?", "1" } };
            using (var pa = new LineInstrument(line =>
            {
                if (replies.ContainsKey(line)) return replies[line] + "\r\n";
                if (line != ":NUMeric:FLICker:FUNCtion:VALue?") return null;
                var data = flicker.SelectMany(f => System.BitConverter.GetBytes(f).Reverse()).ToArray();
                return "#2" + data.Length + new string(data.Select(b => (char)b).ToArray()) + "\n";
            }, ""))
            using (var server = ServerDomain.Start())
            {
                // ExtData: the model file Drivers/WT/PA5000.ini; flicker channels of element 1 from 9003.
                Assert.NotNull(server.Remote.Open("WT", pa.Port, "PA5000"));
                Assert.Contains("9004:F1:UN", server.Remote.ReadChannelInfo());
                var data = server.Remote.ReadData();
                Assert.Equal(2, data[8]);   // MeasureMode: flicker
                Assert.Equal(230, data[9004], 3);
                Assert.Equal(50, data[9005], 3);
                Assert.Equal(0.4, data[9009], 3);
                server.Remote.Close();
            }
        }
    }
}

namespace LoggerDrivers.Tests
{
    public class AN2920XTests
    {
        /// <summary>
        /// One phase unit of a fake AN2920X set: keeps what is configured (CONF n:KEY value) and
        /// answers INQU n:KEY? (mode and AC/DC as keywords: CC, AC); while the set is loaded it draws
        /// its CC current at 220 V.
        /// </summary>
        private static LineInstrument FakeUnit(string address, int port, bool master, bool[] loaded)
        {
            var store = new Dictionary<string, string> { { "STEP:STATE:MODE", "CC" } };
            System.Func<double> current = () => loaded[0] && store["STEP:STATE:MODE"] == "CC"
                ? double.Parse(store.ContainsKey("STEP:LEVE:CC") ? store["STEP:LEVE:CC"] : "0", CultureInfo.InvariantCulture) : 0;
            return new LineInstrument(line =>
            {
                if (line == "*IDN?") return master ? "AINUO AN2920X,SN01,1.00" : null;
                if (line.StartsWith("LOAD:")) { loaded[0] = line == "LOAD:on"; return null; }
                string key = line.Substring(line.IndexOf(':') + 1).TrimEnd('?').Split(' ')[0];
                if (line.StartsWith("CONF ")) { store[key] = line.Split(' ')[2]; return null; }
                if (key == "STARt") return loaded[0] ? "1" : "0";
                if (key == "CURR") return current().ToString(CultureInfo.InvariantCulture);
                if (key == "VOLT") return "220";
                if (key == "PPOW") return (current() * 220).ToString(CultureInfo.InvariantCulture);
                if (key == "FREQU") return "50";
                if (key == "SYST:ACDC") return "AC";
                if (key == "PFREQU") return "1";
                return store.ContainsKey(key) ? store[key] : "0";
            }, "\r\n", address, port);
        }

        [Fact]
        public void AN2920X_SetsAllThreeUnits_AndReadsEachPhaseFromItsUnit()
        {
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var loaded = new bool[1];
            // The slaves answer at the master's address + 1 and + 2.
            using (var unitA = FakeUnit("127.0.0.1", port, true, loaded))
            using (var unitB = FakeUnit("127.0.0.2", port, false, loaded))
            using (var unitC = FakeUnit("127.0.0.3", port, false, loaded))
            using (var server = ServerDomain.Start())
            {
                Assert.Equal(33, server.Remote.Open("AN2920X", port, "").Length);

                Assert.True(server.Remote.Execute("SetACLoadCurrent", new object[] { PhaseSelection.ABC, 3.0 }, new[] { "phase", "current" }).Item1);
                Assert.True(server.Remote.Execute("SetACLoadStatus", new object[] { StatusMode.On }, new[] { "status" }).Item1);
                Assert.Contains("CONF 2:STEP:LEVE:CC 3.0000", unitC.Received);

                var data = server.Remote.ReadData();
                for (int phase = 0; phase < 3; phase++)
                {
                    Assert.Equal(0, data[0 * 3 + phase]);        // Mode: CC
                    Assert.Equal(1, data[1 * 3 + phase]);        // ACDC: AC
                    Assert.Equal(1, data[2 * 3 + phase]);        // LoadState
                    Assert.Equal(3.0, data[3 * 3 + phase], 6);   // MeasCurrent
                    Assert.Equal(660, data[6 * 3 + phase], 6);   // MeasPower
                }
                server.Remote.Close();
            }
        }
    }
}
