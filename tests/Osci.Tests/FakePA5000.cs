/*
 * Serves one TCP client on loopback, line by line, and plays back a power analyser for the driver
 * under test. Serve reads each command, and Answer sorts it three ways. The data query gets a
 * binary block. A line without '?' changes the fake's state and gets no reply. Any other query
 * gets a text answer from Query plus CR LF. The rate, the numeric items and the frame cache flag
 * are written only by settings lines on the serving thread, and the data query reads them. So a
 * full block comes back only after the items are set and the frame cache is switched ON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Osci.Tests
{
    /// <summary>
    /// A fake ZLG PA5000 power analyser on 127.0.0.1: SCPI lines ending in CR LF. Element 1 is
    /// fitted (600 V range, 5 A range, built-in shunt); the update rate and the numeric items
    /// follow what the driver sets. ":NUMeric:AVALue?" answers 4000 Int16 samples per set item,
    /// sample i of item k being ItemSample(k, i), then CR LF. Another element number fits the
    /// same module in that slot instead, its voltage scaled by a PT ratio of 10.
    /// </summary>
    internal sealed class FakePA5000 : IDisposable
    {
        /// <summary>
        /// The block for n items is n * 4000 * 2 bytes plus the two-byte CR LF, for example 16002
        /// bytes for two items.
        /// </summary>
        public const int SamplesPerItem = 4000;

        /// <summary>
        /// It is bound to port 0, so the system picks a free port, and Port reads that port back
        /// once the listener is started.
        /// </summary>
        private readonly TcpListener listener;
        private readonly Thread thread;
        /// <summary>
        /// Holds the value last sent by :RATE, after the letter case is changed, and :RATE? returns
        /// it unchanged.
        /// </summary>
        private string rate = "1S";
        /// <summary>
        /// Holds one entry per item set by :NUMeric:AITEM, and only its count is used to size the
        /// data block.
        /// </summary>
        private string[] items = new string[0];
        /// <summary>
        /// Stays false until ":NUMeric:FrameCache ON" is received, and while it is false the data
        /// query gets only the three-byte short reply.
        /// </summary>
        private bool frameCache;
        /// <summary>
        /// The element number whose fitted-module queries get the fitted answers, while every other
        /// element reports "0".
        /// </summary>
        private readonly int element;

        public FakePA5000(int element = 1)
        {
            this.element = element;
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        /// <summary>
        /// Example: item 1, sample 7 gives 2 * 1000 + 7 = 2007. Because of i % 500 the values of
        /// item k stay in (k+1)*1000 to (k+1)*1000+499.
        /// </summary>
        public static short ItemSample(int item, int i)
        {
            return (short)((item + 1) * 1000 + i % 500);
        }

        /// <summary>
        /// Only one client is accepted. The loop ends when that client closes its side, and any
        /// exception, such as the one from stopping the listener, ends the thread quietly.
        /// </summary>
        private void Serve()
        {
            try
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (NetworkStream stream = client.GetStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.ASCII))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // ReadLine has already removed the CR LF, so Trim only strips surrounding
                        // spaces before the exact string compares.
                        byte[] reply = Answer(line.Trim());
                        // A null reply marks a settings command, which gets no answer.
                        if (reply != null)
                        {
                            stream.Write(reply, 0, reply.Length);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private byte[] Answer(string line)
        {
            if (line == ":NUMeric:AVALue?")
            {
                // The short reply is one zero byte followed by CR LF.
                if (!frameCache || items.Length == 0)
                {
                    return new byte[] { 0, 0x0d, 0x0a };
                }
                // Items are laid out one after another, each sample two bytes in BitConverter's
                // byte order, so sample i of item k starts at byte (k * 4000 + i) * 2. Example:
                // item 1, sample 7 starts at byte 8014.
                byte[] block = new byte[items.Length * SamplesPerItem * 2 + 2];
                for (int k = 0; k < items.Length; k++)
                {
                    for (int i = 0; i < SamplesPerItem; i++)
                    {
                        BitConverter.GetBytes(ItemSample(k, i)).CopyTo(block, (k * SamplesPerItem + i) * 2);
                    }
                }
                block[block.Length - 2] = 0x0d;
                block[block.Length - 1] = 0x0a;
                return block;
            }
            // Any line not ending in '?' is handled as a setting: the header is the part before
            // the first space and the value is the rest.
            if (!line.EndsWith("?"))
            {
                int space = line.IndexOf(' ');
                string header = space > 0 ? line.Substring(0, space) : line;
                string value = space > 0 ? line.Substring(space + 1) : "";
                if (header == ":RATE")
                {
                    // Example: "10ms" is stored as "10mS", and "1s" as "1S".
                    rate = value.Replace("ms", "mS").Replace("s", "S");
                }
                else if (header == ":NUMeric:AITEM")
                {
                    // "Uw,1,0,0,Iw,1,0,0": four fields per item
                    string[] f = value.Split(',');
                    List<string> list = new List<string>();
                    // The condition i + 3 < f.Length takes only complete groups of four fields, so
                    // a trailing partial group is dropped. "Uw,1,0,0,Iw,1,0,0" gives "Uw1" and
                    // "Iw1".
                    for (int i = 0; i + 3 < f.Length; i += 4)
                    {
                        list.Add(f[i] + f[i + 1]);
                    }
                    items = list.ToArray();
                }
                else if (header == ":NUMeric:FrameCache")
                {
                    // Only the exact value "ON" turns the cache on, and any other value turns it
                    // off.
                    frameCache = value == "ON";
                }
                return null;
            }
            return Encoding.ASCII.GetBytes(Query(line) + "\r\n");
        }

        /// <summary>
        /// The fixed answers come first and the element-specific ones next. The prefix catch-alls
        /// come last, so the fitted element's answers are found before the general
        /// ":SYSTem:CHANnel:ELEMent" and ":SCALing:STATe:" prefixes, which answer "0". An unknown
        /// query gets an empty line.
        /// </summary>
        private string Query(string q)
        {
            switch (q)
            {
                case "*IDN?": return "ZLG,PA5000,PA50001234,V1.20";
                case ":RATE?": return rate;
                // The range answers are the same whatever element is fitted.
                case ":VOLTage:RANGe?": return "600;0;0;0;0;0;0";
                case ":CURRent:EXTSensor?": return "0;0;0;0;0;0;0";
                case ":CURRent:RANGe?": return "5;0;0;0;0;0;0";
                case ":SYNChronize?": return "U1";
                case ":WIRing?": return "1P2W";
            }
            if (q == ":SYSTem:CHANnel:ELEMent" + element + "?") return "1";
            if (q == ":SYSTem:UPDAte:CHCardType" + element + "?") return "PA-60A";
            if (q == ":SYSTem:UPDAte:SN" + element + "?") return "CARD0001";
            // Only an element other than 1 reports voltage scaling switched on, with a PT ratio of
            // 10.
            if (element != 1 && q == ":SCALing:STATe:VOLTage:ELEMent" + element + "?") return "1";
            if (element != 1 && q == ":SCALing:PT:ELEMent" + element + "?") return "10";
            if (q.StartsWith(":SYSTem:CHANnel:ELEMent")) return "0";
            if (q.StartsWith(":SCALing:STATe:")) return "0";
            // The frequency queries have to come before the general ":FILTer:" prefix, or they
            // would get "OFF".
            if (q.StartsWith(":FILTer:VOLTage:FREQuency:") || q.StartsWith(":FILTer:CURRent:FREQuency:")) return "1KHz";
            if (q.StartsWith(":FILTer:")) return "OFF";
            return "";
        }

        /// <summary>
        /// Stopping the listener makes a pending AcceptTcpClient throw, and Serve catches the
        /// exception.
        /// </summary>
        public void Dispose()
        {
            listener.Stop();
        }
    }
}
