/*
 * Tests each instrument driver through the server domain against a fake instrument on a local
 * port, in place of real hardware. Each fake is a function from one received command line to its
 * reply text, or null for no reply. Most fakes keep a settings dictionary that the driver's set
 * commands fill in, and a measure function that computes readings from those settings. A test
 * first connects through server.Remote, then writes channels or runs named driver methods. It then
 * checks that the next ReadData returns numbers that follow from what the driver set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

using MelviRix.DriverEx;
using Tests.Shared;
using Xunit;

namespace InstrumentDrivers.Tests
{
    /// <summary>
    /// Each driver as the engine runs it (DriverHelper, DeviceBase, socket link) against a fake
    /// instrument on 127.0.0.1 whose readings follow what the driver set.
    /// </summary>
    public class InstrumentDriverTests
    {
        /// <summary>
        /// Formats with the round-trip "R" format and the invariant culture, so the fake always
        /// answers with '.' as the decimal mark, whatever the host culture is.
        /// </summary>
        private static string N(double v) => v.ToString("R", CultureInfo.InvariantCulture);

        /// <summary>
        /// Builds the fake's settings store from alternating key, value arguments. For example,
        /// Settings("FUNC", "VOLT", "INP", "0") gives FUNC=VOLT and INP=0. A repeated key keeps its
        /// last value, and an odd count of arguments throws at pairs[i + 1].
        /// </summary>
        private static Dictionary<string, string> Settings(params string[] pairs)
        {
            // The keys ignore case, so a query header can match a stored key whatever its letter
            // case.
            var s = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < pairs.Length; i += 2)
            {
                s[pairs[i]] = pairs[i + 1];
            }
            return s;
        }

        [Fact]
        public void GL840_ReadsModelRangesAndConvertsTheBinaryScan()
        {
            // Inputs: CH1 DC 1V, CH2 thermocouple on the 100 range, CH3 humidity, the rest DC 10V.
            // The logger echoes each query's header before the value and ends lines with CR LF;
            // a data block ends with its last byte (the driver reads it with no tail).
            var input = Enumerable.Range(1, 20).Select(ch => ch == 2 ? "TEMP" : ch == 3 ? "RH" : "DC").ToArray();
            var range = Enumerable.Range(1, 20).Select(ch => ch == 1 ? "1V" : ch == 2 ? "100" : "10V").ToArray();
            // One signed 16-bit raw count per channel: 2000, 5000 and 9000 for CH1 to CH3, and
            // -100 × channel for the rest, so CH4 is -400.
            var raw = Enumerable.Range(1, 20).Select(ch => (short)(ch == 1 ? 2000 : ch == 2 ? 5000 : ch == 3 ? 9000 : -100 * ch)).ToArray();
            // Replies to one command line. It returns the binary scan for the data query, echoed
            // text for the identity, sampling and per-channel amplifier queries, and null for
            // anything else.
            Func<string, string> logger = line =>
            {
                // The echoed header is the query without its trailing '?', for example
                // ":AMP:CH2:INP" for ":AMP:CH2:INP?".
                string header = line.TrimEnd('?');
                if (line == ":MEAS:OUTP:ONE?")
                {
                    // A definite-length block: '#', then one digit giving the length of the count,
                    // then the byte count 40, which is 20 channels × 2 bytes.
                    var block = new StringBuilder("#240");
                    foreach (short r in raw)
                    {
                        // Each count goes out high byte first, and each byte is carried as one
                        // char from 0 to 255. For example, 2000 = 0x07D0 is sent as 0x07 then
                        // 0xD0.
                        block.Append((char)((r >> 8) & 0xFF)).Append((char)(r & 0xFF));
                    }
                    return block.ToString();
                }
                string value = line == "*IDN?" ? "GRAPHTEC,GL840,A1234,1.00" : line == ":DATA:SAMP?" ? "100MS" : null;
                if (value == null && line.StartsWith(":AMP:CH"))
                {
                    // The channel number sits between ":AMP:CH" (7 characters) and the next colon.
                    // For example, ":AMP:CH12:INP" gives Substring(7, 9 - 7) = "12".
                    int ch = int.Parse(header.Substring(7, header.IndexOf(':', 7) - 7));
                    // A query ending ":INP?" gets the input type. Any other channel query gets the
                    // range.
                    value = line.EndsWith(":INP?") ? input[ch - 1] : range[ch - 1];
                }
                // With no value the fake stays silent. Otherwise the value is prefixed with the
                // echoed header and ends with CR LF.
                return value == null ? null : header + " " + value + "\r\n";
            };
            using (var instrument = new FakeInstrument(logger))
            // The link settings the server makes (DeviceRunner.MakeCommParam: TMTrimTailSize 0).
            using (var server = ServerDomain.Start("GL840", instrument.Port, 20))
            {
                Assert.True(server.Remote.Connect());
                // The sampling reply "100MS" comes back as 100 in the second item of the basic
                // info.
                Assert.Equal(100, server.Remote.ReadBasicInfo().Item2);
                var channels = server.Remote.ReadChannelInfo();
                Assert.Equal(20, channels.Length);
                // The unit in each channel entry follows the input type the logger reports: DC
                // gives V, TEMP gives ℃ and RH gives %.
                Assert.Equal(new[] { "1:CH01:V", "2:CH02:℃", "3:CH03:%", "4:CH04:V" }, channels.Take(4));

                var data = server.Remote.ReadData();
                Assert.Equal(20, data.Count);
                // The expected values equal raw × range ÷ 20000. For example, CH1 is 2000 × 1 ÷
                // 20000 = 0.1, CH2 is 5000 × 100 ÷ 20000 = 25, CH3 is 9000 × 100 ÷ 20000 = 45, and
                // CH4 is -400 × 10 ÷ 20000 = -0.2.
                Assert.Equal(0.1, data[1], 9);
                Assert.Equal(25.0, data[2], 9);
                Assert.Equal(45.0, data[3], 9);
                Assert.Equal(-0.2, data[4], 9);
                // The next poll reads the next block; there CH2's thermocouple is open (error
                // code 0x8003), an invalid reading, not a temperature.
                raw[1] = unchecked((short)0x8003);
                var next = server.Remote.ReadData();
                Assert.Equal(0.1, next[1], 9);
                // CH1 keeps its scaled value, while the error code comes back as double.MaxValue
                // instead of a scaled number.
                Assert.Equal(double.MaxValue, next[2]);
            }
        }

        /// <summary>
        /// An IT8511G+ on a 20 V source: in CURR function with the input on it draws its setpoint.
        /// Queries of settings never made (the fast-charge protocol values) answer 0.
        /// </summary>
        private static FakeInstrument IT8511(Dictionary<string, string> s)
        {
            // Reads the shared settings on every call, so the reading always reflects the latest
            // set commands the driver sent.
            Func<string, string> measure = h =>
            {
                bool on = s["INP"] == "1";
                // Current flows only with the input on ("1") and the function CURR. In any other
                // case it is 0, for example after FUNC VOLT.
                double i = on && s["FUNC"] == "CURR" ? FakeInstrument.Number(s, "CURR") : 0;
                switch (h)
                {
                    case "*IDN": return "ITECH Ltd., IT8511G+, 600000000000000000, 1.0";
                    case "MEAS:VOLT": return "20";
                    case "MEAS:CURR": return N(i);
                    // Power is the fixed 20 V times the drawn current. A 1.5 A setpoint gives 30
                    // W.
                    case "MEAS:POWer": return N(20 * i);
                    // Headers held in s get null from this function. Any other header gets "0",
                    // which is how the never-set protocol values read as 0.
                    default: return s.ContainsKey(h) ? null : "0";
                }
            };
            return new FakeInstrument(FakeInstrument.Scpi(s, measure));
        }

        [Fact]
        public void ITECHElectronicLoad_SetsFunctionSetpointAndInput_AndReadsTheLoad()
        {
            // The load starts in VOLT with its input off, so it draws nothing until the test
            // writes the function, setpoint and input.
            var s = Settings("FUNC", "VOLT", "CURR", "0", "INP", "0");
            using (var instrument = IT8511(s))
            using (var server = ServerDomain.Start("ITECHElectronicLoad", instrument.Port, 19))
            {
                Assert.True(server.Remote.Connect());
                Assert.Equal(19, server.Remote.ReadChannelInfo().Length);
                // Each WriteData call writes one channel and returns 1, the count of channels
                // written. The function goes first, then the 1.5 setpoint, then the input switch.
                Assert.Equal(1, server.Remote.WriteData(new Dictionary<int, double> { { 6, 0 } }));
                Assert.Equal(1, server.Remote.WriteData(new Dictionary<int, double> { { 7, 1.5 } }));
                Assert.Equal(1, server.Remote.WriteData(new Dictionary<int, double> { { 5, 1 } }));

                var data = server.Remote.ReadData();
                // The reading is 20 V, then 1.5 A, then 20 × 1.5 = 30 W, and the input reads 1
                // (on).
                Assert.Equal(new double[] { 20, 1.5, 30, 1 }, new[] { data[1], data[2], data[3], data[5] });
                Assert.Contains("CURR 1.5", instrument.Received);
                // With the link closed every query fails, and so does the read.
                Assert.True(server.Remote.Disconnect());
                Assert.Null(server.Remote.ReadData());
            }
        }

        [Fact]
        public void ITECHElectronicLoad_ReadsTheFunctionAsItsWorkMode()
        {
            // The load answers FUNC? with the short function name, here CURR.
            var s = Settings("FUNC", "CURR", "CURR", "0", "INP", "0");
            using (var instrument = IT8511(s))
            using (var server = ServerDomain.Start("ITECHElectronicLoad", instrument.Port, 19))
            {
                Assert.True(server.Remote.Connect());
                // Execute takes the method name, its return type name, the argument values and the
                // names of the out parameters. Item1 is the returned flag, and Item2 maps each out
                // name to its value.
                var mode = server.Remote.Execute("GetLoadWorkMode", "Boolean", new object[] { null }, new[] { "output" });
                Assert.True(mode.Item1);
                // The reply CURR maps to the constant-current work mode, LoadWorkMode.CC.
                Assert.Equal(LoadWorkMode.CC, mode.Item2["output"]);
            }
        }

        [Fact]
        public void ITECHElectronicLoadDCQC_WritesAProtocolVoltage_AndReadsItBack()
        {
            var s = Settings("FUNC", "CURR", "CURR", "0", "INP", "0");
            using (var instrument = IT8511(s))
            using (var server = ServerDomain.Start("ITECHElectronicLoadDCQC", instrument.Port, 19))
            {
                Assert.True(server.Remote.Connect());
                // Channel 12 takes the protocol voltage 9. It counts as one written channel and
                // reads back as 9 on the same channel.
                Assert.Equal(1, server.Remote.WriteData(new Dictionary<int, double> { { 12, 9 } }));

                var data = server.Remote.ReadData();
                Assert.Equal(19, data.Count);
                Assert.Equal(new double[] { 20, 9 }, new[] { data[1], data[12] });
                Assert.True(server.Remote.Disconnect());
                Assert.Null(server.Remote.ReadData());
            }
        }

        [Fact]
        public void ITECHElectronicLoadMode_SetsAcModeFunctionSetpointAndInput_AndReadsTheLoad()
        {
            // An IT8600 on a 230 V AC source with a resistive load (power factor 1).
            var s = Settings("FUNC", "VOLT", "CURR", "0", "INPUT", "0", "SYST:MODE", "DC");
            // Like the IT8511 fake, but the input flag is stored under INPUT, and any header this
            // function does not know gets null instead of "0".
            Func<string, string> measure = h =>
            {
                double i = s["INPUT"] == "1" && s["FUNC"] == "CURR" ? FakeInstrument.Number(s, "CURR") : 0;
                switch (h)
                {
                    case "*IDN": return "ITECH Ltd., IT8615, 604000000000000000, 1.0";
                    case "MEAS:VOLT": return "230";
                    case "MEAS:CURR": return N(i);
                    // 230 V × 2 A = 460 W, the third expected reading.
                    case "MEAS:POW": return N(230 * i);
                    case "MEAS:POWer:PFAC": return "1";
                    default: return null;
                }
            };
            using (var instrument = new FakeInstrument(FakeInstrument.Scpi(s, measure)))
            using (var server = ServerDomain.Start("ITECHElectronicLoadMode", instrument.Port, 9))
            {
                Assert.True(server.Remote.Connect());
                // Channel 8 switches the system mode to AC before the function, setpoint and input
                // are written, in that order.
                Assert.Equal(1, server.Remote.WriteData(new Dictionary<int, double> { { 8, 1 } }));
                Assert.Equal(1, server.Remote.WriteData(new Dictionary<int, double> { { 6, 0 } }));
                Assert.Equal(1, server.Remote.WriteData(new Dictionary<int, double> { { 7, 2 } }));
                Assert.Equal(1, server.Remote.WriteData(new Dictionary<int, double> { { 5, 1 } }));

                var data = server.Remote.ReadData();
                // Function 0 is CURRent, system mode 1 is AC.
                Assert.Equal(new double[] { 230, 2, 460, 1, 1, 0, 2, 1 }, Enumerable.Range(1, 8).Select(k => data[k]));
            }
        }

        [Fact]
        public void ITECHPowerSupply_SwitchesTheOutputOn_AndReadsVoltageFrequencyAndOutput()
        {
            var s = Settings("VOLT", "0", "FREQ", "50", "OUTP", "0");
            // This fake computes nothing, so reads come only from the settings the driver wrote.
            Func<string, string> measure = h => h == "*IDN" ? "ITECH Ltd., IT7326, 602000000000000000, 1.0" : null;
            using (var instrument = new FakeInstrument(FakeInstrument.Scpi(s, measure)))
            using (var server = ServerDomain.Start("ITECHPowerSupply", instrument.Port, 3))
            {
                Assert.True(server.Remote.Connect());
                Assert.Equal(1, server.Remote.WriteData(new Dictionary<int, double> { { 1, 230 } }));
                // Switching the output on through the named method must leave OUTP stored as "1",
                // as checked below.
                Assert.True(server.Remote.Execute("SetPowerStatus", "Boolean", new object[] { StatusMode.ON }, new[] { "status" }).Item1);

                // OUTP 1 is the output switched on; the driver's own channel 3 reads it so.
                Assert.Equal("1", s["OUTP"]);
                var data = server.Remote.ReadData();
                // The expected readings are the set voltage 230, the untouched 50 Hz frequency,
                // and output 1.
                Assert.Equal(new double[] { 230, 50, 1 }, new[] { data[1], data[2], data[3] });
                var get = server.Remote.Execute("GetPowerStatus", "Boolean", new object[] { null }, new[] { "status" });
                Assert.Equal(StatusMode.ON, get.Item2["status"]);

                server.Remote.SetCulture("de-DE");   // a comma-decimal host
                // Under the comma-decimal culture the voltage must still reach the fake written
                // with a '.', or the stored text would differ from "115.5".
                Assert.True(server.Remote.Execute("SetPowerACVoltage", "Boolean", new object[] { 115.5 }, new[] { "voltage" }).Item1);
                Assert.Equal("115.5", s["VOLT"]);
            }
        }

        [Fact]
        public void ITECHIT6000C_WritesVoltageAndOutput_AndReadsEveryTag()
        {
            // A 10 ohm load on the source output: the measured values follow the set voltage.
            var s = Settings("FUNC", "VOLT", "FUNC:MODE", "LIST", "OUTP", "0", "VOLT", "0");
            Func<string, string> measure = h =>
            {
                // With the output off everything reads 0. With it on, the 10 ohm load gives I = V
                // ÷ 10 and P = V² ÷ 10, so 24 V gives 2.4 A and 57.6 W.
                double v = s["OUTP"] == "1" ? FakeInstrument.Number(s, "VOLT") : 0;
                switch (h)
                {
                    case "*IDN": return "ITECH Ltd., IT6012C-80-300, 800000000000000000, 1.00";
                    case "MEAS:VOLT": return N(v);
                    case "MEAS:CURR": return N(v / 10);
                    case "MEAS:POW": return N(v * v / 10);
                    default: return s.ContainsKey(h) ? null : "0";
                }
            };
            using (var instrument = new FakeInstrument(FakeInstrument.Scpi(s, measure)))
            using (var server = ServerDomain.Start("ITECHIT6000C", instrument.Port, 30))
            {
                Assert.True(server.Remote.Connect());
                var channels = server.Remote.ReadChannelInfo();
                Assert.Equal(30, channels.Length);
                Assert.Equal("12:CVVoltage:V", channels[12]);

                // One call writes the 24 V setpoint on channel 12 and the output switch on channel
                // 2, and the return value 2 counts both.
                Assert.Equal(2, server.Remote.WriteData(new Dictionary<int, double> { { 12, 24 }, { 2, 1 } }));
                var data = server.Remote.ReadData();
                Assert.Equal(30, data.Count);
                // Mode VOLT = 1, function FIX = 1, output on, set 24 V, measured 24 V, 2.4 A, 57.6 W.
                Assert.Equal(new double[] { 1, 1, 1, 24, 24, 2.4, 57.6 }, new[] { data[0], data[1], data[2], data[12], data[24], data[23], data[25] });
            }
        }

        [Fact]
        public void Keysight_ReadsScanListAndLatestReadingsOverTheSocket()
        {
            // A 34972A scanning channels 101 and 102; R? hands out the stored readings in the
            // layout the FORMat:READing settings ask for.
            var s = Settings("TRIG:TIM", "+1.00000000E+001");
            // A fixed clock keeps the date and time replies the same on every run. The last scan
            // time is set two seconds before it.
            var now = new DateTime(2026, 12, 13, 14, 30, 0);
            // Wraps text as a definite-length block ended by LF. For example, "(@101,102)" has 10
            // characters and becomes "#210(@101,102)\n".
            Func<string, string> block = text => "#" + text.Length.ToString().Length + text.Length + text + "\n";
            Func<string, string> measure = h =>
            {
                switch (h)
                {
                    case "*IDN": return "Agilent Technologies,34972A,MY12345678,1.17-1.12-02-02";
                    // The timer reply is 10 s in exponent form, which shows up as 10000.0 in
                    // ReadBasicInfo below.
                    case "TRIGger:TIMer": return s["TRIG:TIM"];
                    case "SYSTem:DATE": return now.ToString("yyyy,MM,dd");
                    case "SYSTem:TIME": return now.ToString("HH,mm,ss.fff");
                    case "SYST:TIME:SCAN": return now.AddSeconds(-2).ToString("yyyy,MM,dd,HH,mm,ss.fff");
                    case "DATA:POIN": return "+2";
                    case "CONF? (@101)": return "\"VOLT +1.000000E+01,+3.000000E-06\"";
                    case "CONF? (@102)": return "\"RES +1.000000E+03,+1.000000E-01\"";
                    default: return null;
                }
            };
            Func<string, string> scpi = FakeInstrument.Scpi(s, measure);
            // Handles the block and per-channel queries first and passes every other line to the
            // settings-based SCPI responder.
            Func<string, string> daq = line =>
            {
                if (line.StartsWith("CONF? "))
                {
                    // Configuration queries are answered straight from measure with a LF ending,
                    // with the channel list kept inside the header.
                    return measure(line) + "\n";
                }
                if (line == "ROUTe:SCAN?")
                {
                    return block("(@101,102)");
                }
                if (line == "R?")
                {
                    // Each FORMat:READing option counts only if the driver set it to ON. An option
                    // never set is left out of the readings.
                    bool time = s.ContainsKey("FORMat:READing:TIME") && s["FORMat:READing:TIME"] == "ON";
                    bool chan = s.ContainsKey("FORMat:READing:CHANnel") && s["FORMat:READing:CHANnel"] == "ON";
                    bool alarm = s.ContainsKey("FORMat:READing:ALARm") && s["FORMat:READing:ALARm"] == "ON";
                    Func<string, double, int, string> reading = (value, t, ch) => value
                        + (time ? "," + t.ToString("+0.000E+000", CultureInfo.InvariantCulture) : "")
                        + (chan ? "," + ch : "") + (alarm ? ",0" : "");
                    // Each reading is its value and unit, followed by the time, channel and alarm
                    // fields that are switched on. The two readings are joined by commas inside
                    // one block.
                    return block(reading("+1.23000000E+000 VDC", 0.5, 101) + "," + reading("+4.70000000E+002 OHM", 0.6, 102));
                }
                return scpi(line);
            };
            using (var instrument = new FakeInstrument(daq))
            using (var server = ServerDomain.Start("Keysight", instrument.Port, 2))
            {
                Assert.True(server.Remote.Connect());
                // The serial number and the 10 s timer, read back as 10000.0.
                Assert.Equal(Tuple.Create("MY12345678", 10000.0), server.Remote.ReadBasicInfo());
                // The unit in each channel entry follows the configured function: VOLT gives V and
                // RES gives Ω.
                Assert.Equal(new[] { "101:CH101:V", "102:CH102:Ω" }, server.Remote.ReadChannelInfo());

                var data = server.Remote.ReadData();
                Assert.Equal(2, data.Count);
                Assert.Equal(1.23, data[101], 9);
                Assert.Equal(470, data[102], 9);
            }
        }

        [Fact]
        public void MagnaPowerARx_SetsModeSetpointAndStart_AndReadsTheLoad()
        {
            // An ARx on a 4 ohm source: in voltage mode with the input on it holds the set voltage.
            var s = Settings("CONF:CONT", "1", "VOLT", "0", "CURR", "0", "POW", "0", "RES", "0");
            // The run state is kept apart from the settings store because start and stop are bare
            // commands with no value to store.
            bool on = false;
            Func<string, string> measure = h =>
            {
                double v = FakeInstrument.Number(s, "VOLT");
                // Current flows only while running, through the fixed 4 ohm source. A setpoint of
                // 48 V gives 12 A, and 48 × 12 = 576 W.
                double i = on ? v / 4 : 0;
                switch (h)
                {
                    case "*IDN": return "Magna-Power Electronics Inc.,ARx13.5-500,SN1234,1.0";
                    case "MEAS:VOLT": return N(v);
                    case "MEAS:CURR": return N(i);
                    case "MEAS:POW": return N(v * i);
                    case "MEAS:RES": return "4";
                    case "STAT:REG":
                    case "STATus:REGister": return on ? "2" : "0";
                    default: return null;
                }
            };
            Func<string, string> scpi = FakeInstrument.Scpi(s, measure);
            // Updates the run flag before passing the line on, so the next status query already
            // sees the change. The line itself still goes to the SCPI responder.
            Func<string, string> load = line =>
            {
                if (line == "INP:START" || line == "INP:STOP" || line == "INPut:STOP" || line == "*RST")
                {
                    // Only INP:START sets the flag. The two stop spellings and *RST clear it.
                    on = line == "INP:START";
                }
                return scpi(line);
            };
            using (var instrument = new FakeInstrument(load))
            using (var server = ServerDomain.Start("ARx", instrument.Port, 7))
            {
                Assert.True(server.Remote.Connect());
                Assert.Equal("SN1234", server.Remote.ReadBasicInfo().Item1);
                // Mode index 0 is the device's mode "2", voltage.
                Assert.Equal(1, server.Remote.WriteData(new Dictionary<int, double> { { 5, 0 } }));
                // Channel 6 takes the 48 V setpoint after the mode is set on channel 5. The
                // written command shows in Received as "VOLT 48".
                Assert.Equal(1, server.Remote.WriteData(new Dictionary<int, double> { { 6, 48 } }));
                // Channel 7 set to 1 starts the input, which switches the fake's run flag on.
                Assert.Equal(1, server.Remote.WriteData(new Dictionary<int, double> { { 7, 1 } }));

                var data = server.Remote.ReadData();
                // The reading is 48 V, 12 A, 576 W and 4 ohm, then a 0, then the 48 V setpoint and
                // the started state 1.
                Assert.Equal(new double[] { 48, 12, 576, 4, 0, 48, 1 }, Enumerable.Range(1, 7).Select(k => data[k]));
                Assert.Contains("VOLT 48", instrument.Received);
            }
        }
    }
}
