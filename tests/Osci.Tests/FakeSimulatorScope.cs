/*
 * Serves one client on a fixed loopback port with a binary packet protocol and acts as a scope
 * whose waveform the controller under test fetches. Serve reads each request frame: "NY", an int
 * type, an int length, the data and the closing "NY". It parses any data as JSON, lets Answer
 * build the reply bytes, and sends them back in the same framing under the request's type. The
 * channel list is the one piece of state that changes: the channel enable request edits it, and
 * the channel list request returns it. The total length is set once by the constructor and limits
 * every waveform read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Osci.Tests
{
    /// <summary>
    /// A fake oscilloscope simulator on 127.0.0.1: the framed packet protocol of
    /// OscilloscopeSimulatorComm ("NY", int type, int length, data, "NY"). It holds a captured
    /// waveform per channel; sample i of channel n is WaveValue(n, i). Channels switched off
    /// with SetChEnable drop out of the channel list.
    /// </summary>
    internal sealed class FakeSimulatorScope : IDisposable
    {
        /// <summary>
        /// The sample interval in seconds, sent in the x axis reply.
        /// </summary>
        public const double Interval = 1e-6;
        public const long TriggerPos = 300;
        /// <summary>
        /// A fixed start time, so the origin time of the saved file can be compared exactly.
        /// </summary>
        public static readonly DateTime StartTime = new DateTime(2026, 1, 2, 3, 4, 5);

        private readonly TcpListener listener;
        private readonly Thread thread;
        /// <summary>
        /// The total number of samples. It is sent as an 8-byte value, and it caps the end of every
        /// waveform request.
        /// </summary>
        private readonly long length;
        /// <summary>
        /// Kept sorted and free of duplicates by the channel enable handler, so turning CH2 off
        /// leaves CH1, CH3.
        /// </summary>
        private readonly List<string> enabled = new List<string> { "CH1", "CH2", "CH3" };

        public FakeSimulatorScope(int port, long length)
        {
            this.length = length;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        /// <summary>
        /// (i * 7) % 1000 - 500 runs from -500 to 499 and is multiplied by the channel number.
        /// Example: channel 3, i = 99999 gives (993 - 500) * 3 = 1479.
        /// </summary>
        public static short WaveValue(int chNo, long i)
        {
            return (short)(((i * 7) % 1000 - 500) * chNo);
        }

        /// <summary>
        /// The test rebuilds each value as raw * Scale + Offset, for example 0.003 and 1.5 for
        /// channel 3.
        /// </summary>
        public static double Scale(int chNo) { return 0.001 * chNo; }

        public static double Offset(int chNo) { return 0.5 * chNo; }

        private void Serve()
        {
            try
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (NetworkStream stream = client.GetStream())
                {
                    while (true)
                    {
                        // A null header means the client closed the connection, and the loop ends.
                        byte[] header = ReadExactly(stream, 10);
                        if (header == null) return;
                        // Type sits at bytes 2 to 5 and length at bytes 6 to 9, both read in
                        // BitConverter's byte order. The leading "NY" is not checked.
                        int type = BitConverter.ToInt32(header, 2);
                        int len = BitConverter.ToInt32(header, 6);
                        byte[] data = len > 0 ? ReadExactly(stream, len) : new byte[0];
                        // The closing two bytes are read and thrown away, only to keep the stream
                        // aligned on the next frame.
                        ReadExactly(stream, 2);
                        // A request without data passes null, and handlers that read fields from
                        // the request need data.
                        byte[] reply = Answer(type, data.Length > 0 ? JToken.Parse(Encoding.UTF8.GetString(data)) : null);
                        // 12 bytes of framing: two bytes of "NY", two 4-byte ints and two closing
                        // bytes.
                        byte[] packet = new byte[12 + reply.Length];
                        packet[0] = (byte)'N'; packet[1] = (byte)'Y';
                        BitConverter.GetBytes(type).CopyTo(packet, 2);
                        BitConverter.GetBytes(reply.Length).CopyTo(packet, 6);
                        reply.CopyTo(packet, 10);
                        packet[10 + reply.Length] = (byte)'N'; packet[11 + reply.Length] = (byte)'Y';
                        stream.Write(packet, 0, packet.Length);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private byte[] Answer(int type, JToken request)
        {
            switch (type)
            {
                case 0x04: // channel list
                    return Json(enabled);
                case 0x05: // waveform data [start, end)
                    {
                        int chNo = ChNo((string)request["ch"]);
                        long start = (long)request["start"];
                        // Only the end is clipped. Example: with length 150000, a request for
                        // [100000, 200000) returns 50000 samples, 100000 bytes.
                        long end = Math.Min((long)request["end"], length);
                        byte[] bytes = new byte[(end - start) * 2];
                        for (long i = start; i < end; i++)
                        {
                            BitConverter.GetBytes(WaveValue(chNo, i)).CopyTo(bytes, (i - start) * 2);
                        }
                        return bytes;
                    }
                case 0x06: // data length
                    // The length goes back as a raw 8-byte integer, not as JSON.
                    return BitConverter.GetBytes(length);
                case 0x07: // x axis
                    return Json(new { startTime = StartTime, unit = "s", interval = Interval, triggerPos = TriggerPos });
                case 0x08: // y axis
                    {
                        // Here the request is a bare JSON string naming the channel, not an
                        // object.
                        int chNo = ChNo((string)request);
                        return Json(new { offset = Offset(chNo), scale = Scale(chNo) });
                    }
                case 0x09: // y unit
                    return Json("V");
                case 0x0B: // channel enable
                    {
                        string ch = (string)request["ch"];
                        // The channel is removed first, so re-enabling an enabled channel does not
                        // add it twice.
                        enabled.Remove(ch);
                        if ((bool)request["enable"])
                        {
                            enabled.Add(ch);
                            enabled.Sort();
                        }
                        // Setting requests, and any unknown type, are acknowledged with the single
                        // byte 1.
                        return new byte[] { 1 };
                    }
                default:
                    return new byte[] { 1 };
            }
        }

        private static int ChNo(string ch)
        {
            // Everything after the first two characters is parsed, so "CH2" gives 2.
            return int.Parse(ch.Substring(2));
        }

        private static byte[] Json(object value)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
        }

        /// <summary>
        /// Read may return fewer bytes than asked, so the loop keeps reading. It gives null if the
        /// stream ends before count bytes arrive.
        /// </summary>
        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0) return null;
                read += n;
            }
            return buffer;
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
