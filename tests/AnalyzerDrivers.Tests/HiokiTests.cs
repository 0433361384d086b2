/*
 * Drives the analyser drivers through the server against two scripted fakes, each answering the
 * command lines the drivers send. Each fake keeps the header switch and the item masks the driver
 * sets, and builds its measurement reply from them, so a reply carries only what the driver asked
 * for. The tests then check that the channel list the driver builds lines up with the values it
 * parses, including a time taken from the head of the reply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

using MelviRix.Driver;
using Tests.Shared;
using Xunit;

namespace AnalyzerDrivers.Tests
{
    public class HiokiTests
    {
        /// <summary>
        /// Invariant culture with four mantissa decimals, so 230 becomes 2.3000E+02 and 1150
        /// becomes 1.1500E+03 whatever the host culture is.
        /// </summary>
        private static string E(double v) => v.ToString("0.0000E+00", CultureInfo.InvariantCulture);

        /// <summary>
        /// A Hioki PQ3100: the header state and the item selection are what the driver set; the
        /// measured items follow the bits of the first :MEASure:ITEM:POWer mask.
        /// </summary>
        private class PQ3100Fake
        {
            /// <summary>
            /// Starts on, so the driver gets bare values only if it sends :HEADer OFF, which the
            /// test asserts it did.
            /// </summary>
            private bool header = true;
            /// <summary>
            /// Bit k selects values[k]: mask 15 gives all four items, and mask 5 gives only U1rms
            /// and P1.
            /// </summary>
            private int items;

            public string Answer(string line)
            {
                if (line == "*IDN?") return "HIOKI,PQ3100,987654321,V2.00";
                if (line == ":HEADer?") return header ? ":HEADER ON" : ":HEADER OFF";
                if (line.StartsWith(":HEADer ")) { header = line.EndsWith("ON"); return null; }
                // Substring(20) drops the 20-character command and its space, and only the first
                // comma-separated mask is kept.
                if (line.StartsWith(":MEASure:ITEM:POWer ")) { items = int.Parse(line.Substring(20).Split(',')[0]); return null; }
                if (line != ":MEASure:POWer?") return null;
                double u = 230, i = 5;
                var values = new[] { Tuple.Create("U1rms", u), Tuple.Create("I1rms", i), Tuple.Create("P1", u * i), Tuple.Create("Freq", 50.0) };
                // The reply opens with the time fields, and with the header on each part is
                // prefixed by its name, as in 'U1rms 2.3000E+02'.
                var reply = new StringBuilder((header ? "TIME " : "") + "2026,12,13,14,05,09");
                for (int k = 0; k < values.Length; k++)
                {
                    // Parts are joined with ';' in the fixed order U1rms, I1rms, P1, Freq, and
                    // items whose bit is clear are skipped.
                    if ((items >> k & 1) != 0) reply.Append(";" + (header ? values[k].Item1 + " " : "") + E(values[k].Item2));
                }
                return reply.ToString();
            }
        }

        /// <summary>
        /// A Hioki PW power analyser: :MEASure? answers one value per bit of the item masks the
        /// driver set, group by group in the order set. Group g, field f and element bit b give
        /// g*10000 + (f+1)*100 + b+1. In INTEGrate the last field is the time item, which the
        /// reply carries in its head (hours, minutes, seconds, and for the PW8001 one field more).
        /// </summary>
        private class PowerAnalyserFake
        {
            /// <summary>
            /// head is the time text put right after the leading 0000 field, and model answers
            /// every query the class does not handle itself.
            /// </summary>
            private readonly string idn, head;
            private readonly Func<string, string> model;
            private bool header = true;
            private readonly List<string> items = new List<string>();

            public PowerAnalyserFake(string idn, string head, Func<string, string> model)
            {
                this.idn = idn;
                this.head = head;
                this.model = model;
            }

            public string Answer(string line)
            {
                if (line == "*IDN?") return idn;
                if (line == ":HEADer?") return header ? ":HEADER ON" : "OFF";
                if (line == ":HEADer OFF") { header = false; return null; }
                // ALLC empties the group list, so the groups the driver sets afterwards start
                // again at group 0.
                if (line == ":MEAS:ITEM:ALLC") { items.Clear(); return null; }
                // Keeps the text after the 11-character prefix, such as 'INTEGrate 3,0,1', as one
                // group in the order received.
                if (line.StartsWith(":MEAS:ITEM:")) { items.Add(line.Substring(11)); return null; }
                if (line != ":MEASure?") return model(line);
                var reply = new StringBuilder((header ? ":MEASURE " : "") + "0000," + head);
                for (int g = 0; g < items.Count; g++)
                {
                    string[] parts = items[g].Split(' ');
                    string[] masks = parts[1].Split(',');
                    // The time mask of INTEGrate is carried by head and not emitted: for
                    // 'INTEGrate 3,0,1' only the masks 3 and 0 produce values.
                    int fields = parts[0] == "INTEGrate" ? masks.Length - 1 : masks.Length;
                    for (int f = 0; f < fields; f++)
                    {
                        int mask = int.Parse(masks[f]);
                        // Bits 0 to 30 only: for group 0, field 0, bits 0 and 5 give 101 and 106,
                        // and field 1, bit 0 gives 201.
                        for (int b = 0; b < 31; b++)
                        {
                            if ((mask >> b & 1) != 0) reply.Append("," + E(g * 10000 + (f + 1) * 100 + b + 1));
                        }
                    }
                }
                return reply.ToString();
            }
        }

        [Fact]
        public void PQ3100_ReadsTheItemsItSelected_OntoNamedChannels()
        {
            var pq = new PQ3100Fake();
            using (var instrument = new FakeInstrument(pq.Answer))
            using (var server = ServerDomain.Start())
            {
                server.Remote.SetCulture("de-DE");   // a comma-decimal host
                Assert.True(server.Remote.Setup("PQ3100", CommType.Ethernet, instrument.Port, ""));
                Assert.True(server.Remote.Connect());
                Assert.Equal("987654321", server.Remote.ReadSerialNo());
                // Channels exist only for selected items, so the mask the driver sent must have
                // all four bits set for the five asserted values to come back.
                Assert.Equal(new[] { "1:TIME:", "2:U1rms:V", "3:I1rms:A", "4:P1:W", "5:Freq:Hz" }, server.Remote.ReadChannelInfo());

                var data = server.Remote.ReadData();
                // Compared in channel order: 14 h 5 min 9 s gives 50709 s, and P1 is 230 × 5 =
                // 1150; the dot decimals must read the same on the comma-decimal host.
                Assert.Equal(new[] { 14 * 3600 + 5 * 60 + 9, 230, 5, 1150, 50.0 }, data.OrderBy(kv => kv.Key).Select(kv => kv.Value));
                Assert.Contains(":HEADer OFF", instrument.Received);
            }
        }

        [Fact]
        public void PW6001_ItemMasksItSets_MatchTheChannelsItBuilds()
        {
            // The delegate answers the configuration queries; every wiring query gets 1P2W, and a
            // query it does not know gets null.
            var pw = new PowerAnalyserFake("HIOKI,PW6001,123456789,V1.00", "14,05,09", q =>
                q.StartsWith(":WIRing") ? "1P2W" : q == ":MODE?" ? "TYPE1" : q.StartsWith(":INTEG:MODE") ? "RMS" : q == ":EXTernalin:EXISt?" ? "N" : null);
            using (var instrument = new FakeInstrument(pw.Answer))
            using (var server = ServerDomain.Start())
            {
                Assert.True(server.Remote.Setup("PW6001", CommType.SocketTelnet, instrument.Port, ""));
                Assert.True(server.Remote.Connect());
                Assert.Equal("123456789", server.Remote.ReadSerialNo());
                var channels = server.Remote.ReadChannelInfo();
                var data = server.Remote.ReadData();

                // Six single-phase elements: one value comes back for every channel.
                Assert.Equal(channels.Length, data.Count);
                // Channel 2 is the time from head, 50709 s; Urms of E1 to E6 fills channels 3 to 8
                // with 101 to 106, so Umn starts at channel 9 with 201.
                Assert.Equal(14 * 3600 + 5 * 60 + 9, data[2]);
                Assert.Equal("3:E1:Urms:V", channels[2]);
                Assert.Equal(101, data[3]);
                Assert.Equal("8:E6:Urms:V", channels[7]);
                Assert.Equal(106, data[8]);
                Assert.Equal("9:E1:Umn:V", channels[8]);
                Assert.Equal(201, data[9]);
            }
        }

        [Fact]
        public void PW8001_ItemMasksItSets_MatchTheChannelsOfItsInstalledUnits()
        {
            // Units 1 to 4 are installed, 5 to 8 answer NONE.
            var pw = new PowerAnalyserFake("HIOKI,PW8001,540659101,V2.20", "14,05,09,0", q =>
                q.StartsWith(":UNIT") ? (q[5] <= '4' ? "U7005" : "NONE") : q == ":WIRing?" ? "1P2W,1P2W,1P2W,1P2W"
                : q.StartsWith(":INTEG:MODE") ? "RMS" : q == ":EXTernalin:EXISt?" ? "N" : null);
            using (var instrument = new FakeInstrument(pw.Answer))
            using (var server = ServerDomain.Start())
            {
                Assert.True(server.Remote.Setup("PW8001", CommType.SocketTelnet, instrument.Port, ""));
                Assert.True(server.Remote.Connect());
                Assert.Equal("540659101", server.Remote.ReadSerialNo());
                var channels = server.Remote.ReadChannelInfo();
                var data = server.Remote.ReadData();

                // With four elements, Urms takes channels 3 to 6 and Umn of E1 moves to channel 7,
                // and the extra fourth field in head leaves the time at 50709 s.
                Assert.Equal(channels.Length, data.Count);
                // No channel may name element 5, because its unit answered NONE.
                Assert.DoesNotContain(channels, c => c.Contains("E5:"));
                Assert.Equal(14 * 3600 + 5 * 60 + 9, data[2]);
                Assert.Equal("3:E1:Urms:V", channels[2]);
                Assert.Equal(101, data[3]);
                Assert.Equal("7:E1:Umn:V", channels[6]);
                Assert.Equal(201, data[7]);
            }
        }
    }
}
