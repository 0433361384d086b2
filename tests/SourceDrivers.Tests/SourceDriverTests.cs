/*
 * Runs real drivers from the server's Drivers/ folder inside a fresh ServerDomain against fake
 * instruments listening on 127.0.0.1. Each test sets a driver up with a link type and the
 * instrument's port, connects, calls driver methods through Execute, then checks the channel
 * values ReadData returns. FrameInstrument is given settings keyed by FrameInstrument.Word. Each
 * LineInstrument is given a handler that takes one received line and the dictionary of what has
 * been set so far, and returns the reply text or null, so every reading is computed from the
 * settings. Num and Text keep numbers independent of culture in both directions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using MelviRix.Driver;
using MelviRix.DriverEx;
using Tests.Shared;
using Xunit;

namespace SourceDrivers.Tests
{
    /// <summary>
    /// Each driver is loaded from Drivers/ and set up as the engine does, on a socket link to a
    /// fake instrument on 127.0.0.1 whose readings follow what the driver set.
    /// </summary>
    public class SourceDriverTests
    {
        /// <summary>
        /// Reads a setting as an invariant-culture number; a missing or empty setting counts as 0,
        /// so readings stay 0 until the driver has set something.
        /// </summary>
        private static double Num(Dictionary<string, string> s, string key)
        {
            string value;
            return s.TryGetValue(key, out value) && value != "" ? double.Parse(value, CultureInfo.InvariantCulture) : 0;
        }

        /// <summary>
        /// Replies always use a dot as the decimal mark, e.g. 0.09 and never 0,09, whatever the
        /// culture the test runs under.
        /// </summary>
        private static string Text(double value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        [Fact]
        public void RSG3CTest_EntersRemote_SetsLimitAndLine_AndReadsThemBack()
        {
            // Both objects are disposed at the end, the server domain first because it is the
            // inner using.
            using (var rsg = new FrameInstrument())
            using (var server = ServerDomain.Start())
            {
                // The amplifier's gain switch stands at code 2 (x10).
                rsg.Settings[FrameInstrument.Word(77, 1, 2, 1)] = BitConverter.GetBytes(2);

                // RSG3CTest over a raw socket to the fake instrument's port.
                Assert.True(server.Remote.Setup("RSG3CTest", CommType.SOCKET, "127.0.0.1", rsg.Port));
                Assert.True(server.Remote.Connect());
                // Both commands must be accepted before the read, which then sees the limit and
                // line state they set.
                Assert.True(server.Remote.Execute("ExecuteOnDevice", "CURLIMIT 12.5"));
                Assert.True(server.Remote.Execute("ExecuteOnDevice", "LINE 1"));

                var data = server.Remote.ReadData();
                Assert.Equal(1, data[0]);      // remote control
                Assert.Equal(1, data[2]);      // main power line on
                Assert.Equal(10, data[3]);     // gain ratio
                Assert.Equal(12.5, data[7]);   // current limit
            }
        }

        [Fact]
        public void RSG3CTest_SetsTheCurrentRatio_AndReadsItBack()
        {
            using (var rsg = new FrameInstrument())
            using (var server = ServerDomain.Start())
            {
                Assert.True(server.Remote.Setup("RSG3CTest", CommType.SOCKET, "127.0.0.1", rsg.Port));
                Assert.True(server.Remote.Connect());
                // Channel 6 reads back the ratio just set; no other setting is involved.
                Assert.True(server.Remote.Execute("ExecuteOnDevice", "CURRENTRATIO 3"));

                var data = server.Remote.ReadData();
                Assert.Equal(3, data[6]);      // current ratio
            }
        }

        [Fact]
        public void ZGX15DCPower_SetsVoltageAndOutput_AndSumsTheThreeParallelPhases()
        {
            // A 10 ohm load on three phases in parallel, each carrying a third of the current.
            Dictionary<string, string> device = null;
            using (var zgx = new LineInstrument((line, s) =>
            {
                device = s;
                // Output counts as on only when both POWER and OUTPUT are ON, so voltage, current
                // and power all read 0 until the driver has set both.
                bool on = s.ContainsKey("POWER") && s["POWER"] == "ON" && s.ContainsKey("OUTPUT") && s["OUTPUT"] == "ON";
                double volt = on ? Num(s, "DCSET0:U") : 0;
                switch (line)
                {
                    case "*IDN?": return "PritaTia,ZGX15-DC,0001,1.0\r\n";
                    case "STAT:POWER?": return (s.ContainsKey("POWER") && s["POWER"] == "ON" ? "1" : "0") + "\r\n";
                    case "STAT:OUTPUT?": return (on ? "1" : "0") + "\r\n";
                    case "STAT:FAULT?": return "0\r\n";
                    case "STAT:READY?": return "1\r\n";
                    case "SYSMODE:PAR3P?": return "1\r\n";
                    case "MEAS:VDCA?": return Text(volt) + "\r\n";
                    case "MEAS:IDCA?":
                    case "MEAS:IDCB?":
                    // 30 V across 10 ohm is 3 A, split as 1 A per phase; the driver's channel 5
                    // must add A, B and C back up to 3.
                    case "MEAS:IDCC?": return Text(volt / 10 / 3) + "\r\n";
                    // 30*30/10 = 90 W, reported in kW as 0.09.
                    case "MEAS:OUTP?": return Text(volt * volt / 10 / 1000) + "\r\n";
                    case "MEAS:OUTQ?": return "0\r\n";
                    case "DCSET0:P+?":
                    // Limits are echoed exactly as stored from the driver's last DCSET0:P+ or
                    // DCSET0:P- write, so GetPowerPowerLimit reads back what SetPowerPowerLimit
                    // sent.
                    case "DCSET0:P-?": return s[line.TrimEnd('?')] + "\r\n";
                }
                return null;
            }))
            using (var server = ServerDomain.Start())
            {
                Assert.True(server.Remote.Setup("ZGX15DCPower", CommType.SOCKET, "127.0.0.1", zgx.Port));
                Assert.True(server.Remote.Connect());
                Assert.True(server.Remote.Execute("SetPowerVoltage", 30.0));
                Assert.True(server.Remote.Execute("SetPowerStatus", StatusMode.ON));

                var data = server.Remote.ReadData();
                Assert.Equal(new double[] { 1, 1, 0, 1, 30 }, new[] { data[0], data[1], data[2], data[3], data[4] });
                Assert.Equal(3, data[5], 6);       // A + B + C
                Assert.Equal(0.09, data[6], 6);    // kW

                // The device holds the negative power limit as a magnitude in kW.
                Assert.True(server.Remote.Execute("SetPowerPowerLimit", -1000.0, 3000.0));
                // Out parameters are passed as null placeholders and come back by name in Item2.
                var limit = server.Remote.Execute("GetPowerPowerLimit", "Boolean", new object[] { null, null }, new[] { "min", "max" });
                // So -1000 goes out as 1, and the read-back on the next line shows that the driver
                // restores both the sign and the unit.
                Assert.Equal("1", device["DCSET0:P-"]);
                Assert.Equal(new object[] { -1000.0, 3000.0 }, new[] { limit.Item2["min"], limit.Item2["max"] });
            }
        }

        [Fact]
        public void Chroma61860_SetsOnePhaseVoltage_AndReadsThatPhase()
        {
            // Settings of the edited phase (INST:EDIT EACH + INST:NSEL) or of all three; a 23 ohm load.
            using (var chroma = new LineInstrument((line, s) =>
            {
                // The phase under edit; 1 when none has been selected.
                string phase = s.ContainsKey("INST:NSEL") ? s["INST:NSEL"] : "1";
                if (line.StartsWith("SOUR:") && !line.Contains("?"))
                {
                    string key = line.Substring(0, line.IndexOf(' '));
                    // In EACH mode a setting lands only on the edited phase, otherwise on all
                    // three; each copy is stored under key@phase, e.g.
                    // SOUR:VOLT:LEV:IMM:AMPL:AC@2.
                    foreach (string p in s.ContainsKey("INST:EDIT") && s["INST:EDIT"] == "EACH" ? new[] { phase } : new[] { "1", "2", "3" })
                    {
                        s[key + "@" + p] = s[key];
                    }
                    return null;
                }
                if (!line.EndsWith("?"))
                {
                    return null;
                }
                // The measured voltage is the current phase's set AC voltage, but only while
                // OUTP:STAT is ON.
                double volt = s.ContainsKey("OUTP:STAT") && s["OUTP:STAT"] == "ON" ? Num(s, "SOUR:VOLT:LEV:IMM:AMPL:AC@" + phase) : 0;
                switch (line)
                {
                    case "OUTP:COUP?": return "AC\n";
                    case "OUTP:STAT?": return (s.ContainsKey("OUTP:STAT") ? s["OUTP:STAT"] : "OFF") + "\n";
                    case "MEAS:VOLT:ACDC?": return Text(volt) + "\n";
                    case "MEAS:CURR:ACDC?": return Text(volt / 23) + "\n";
                    case "MEAS:POW:AC?": return Text(volt * volt / 23) + "\n";
                }
                // Any other query returns the current phase's stored setting, or 0 if it was never
                // set.
                return Text(Num(s, line.TrimEnd('?') + "@" + phase)) + "\n";
            }))
            using (var server = ServerDomain.Start())
            {
                Assert.True(server.Remote.Setup("Chroma61860", CommType.LAN, "127.0.0.1", chroma.Port));
                Assert.True(server.Remote.Connect());
                Assert.True(server.Remote.Execute("SetPowerStatus", StatusMode.ON));
                Assert.True(server.Remote.Execute("SetPowerACVoltage", PhaseSelection.Phase1, 230.0));

                var data = server.Remote.ReadData();
                Assert.Equal(230, data[19]);   // Voltage_Set_B
                Assert.Equal(0, data[18]);     // Voltage_Set_A untouched
                Assert.Equal(230, data[7]);    // Voltage_B
                // 230 V over 23 ohm gives 10 A on the edited phase, while phase A's set and
                // measured voltages stay 0.
                Assert.Equal(10, data[4], 6);  // Current_B
                Assert.Equal(0, data[6]);      // Voltage_A
            }
        }

        [Fact]
        public void Chroma62180H_SetsVoltageCurrentAndOutput_AndReadsTheOutput()
        {
            // A 12 ohm load; the current is held at the set current.
            using (var chroma = new LineInstrument((line, s) =>
            {
                if (!line.EndsWith("?"))
                {
                    return null;
                }
                bool on = s.ContainsKey("OUTP:STAT") && s["OUTP:STAT"] == "ON";
                double volt = on ? Num(s, "SOUR:VOLT") : 0;
                // The current is capped by the set current: 48 V over 12 ohm is 4 A, below the 5 A
                // limit, so 4 A flows and the power is 48*4 = 192 W.
                double curr = Math.Min(volt / 12, Num(s, "SOUR:CURR"));
                switch (line)
                {
                    case "*IDN?": return "Chroma,62180H-1800S,0001,1.0\n";
                    case "OUTP:MODE?": return "CVCC\n";
                    case "OUTP:STAT?": return (on ? "ON" : "OFF") + "\n";
                    case "MEAS:VOLT?": return Text(volt) + "\n";
                    case "MEAS:CURR?": return Text(curr) + "\n";
                    case "MEAS:POW?": return Text(volt * curr) + "\n";
                }
                // Other queries echo the stored setting, so the set voltage and current read back
                // as 48 and 5.
                return Text(Num(s, line.TrimEnd('?'))) + "\n";
            }))
            using (var server = ServerDomain.Start())
            {
                // Same host and port pattern as the other tests, on the CommTypeEthernetPromise
                // link type.
                Assert.True(server.Remote.Setup("Chroma62180H_1800S", CommType.CommTypeEthernetPromise, "127.0.0.1", chroma.Port));
                Assert.True(server.Remote.Connect());
                Assert.True(server.Remote.Execute("SetPowerVoltage", 48.0));
                Assert.True(server.Remote.Execute("SetPowerCurrent", 5.0));
                Assert.True(server.Remote.Execute("SetPowerStatus", StatusMode.ON));

                var data = server.Remote.ReadData();
                // The last three values, 48, 4 and 192, are the load model's voltage, current and
                // power from above.
                Assert.Equal(new double[] { 1, 4, 1, 48, 5, 48, 4, 192 }, new[] { data[0], data[1], data[2], data[3], data[4], data[5], data[6], data[7] });
            }
        }
    }
}
