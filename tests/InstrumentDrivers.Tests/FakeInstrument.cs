/*
 * Serves a scripted instrument over TCP for driver tests. An accept loop on the thread pool hands
 * each connection to its own Serve task, which splits the bytes into lines, records each one and
 * writes back the answer function's reply. Dispose stops the listener, ending the accept loop;
 * Scpi builds an answer function over a settings dictionary, and Number reads a stored setting
 * back as a double.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace InstrumentDrivers.Tests
{
    /// <summary>
    /// A fake instrument on 127.0.0.1: reads LF-terminated command lines (a CR before the LF is
    /// dropped) and writes back what its model answers; null means no reply. Replies are written
    /// byte for byte (Latin-1), so binary blocks pass unchanged.
    /// </summary>
    public sealed class FakeInstrument : IDisposable
    {
        private static readonly Encoding Bytes = Encoding.GetEncoding(28591);
        /// <summary>
        /// Port 0 lets the system choose a free port; Port reads it back once Start has bound it.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Func<string, string> answer;
        private readonly List<string> received = new List<string>();

        public FakeInstrument(Func<string, string> answer)
        {
            this.answer = answer;
            listener.Start();
            // Start runs first, so connections made right after construction queue rather than
            // being refused.
            Task.Run(() => AcceptLoop());
        }

        public ushort Port => (ushort)((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>The command lines received so far, in order.</summary>
        public string[] Received
        {
            get { lock (received) { return received.ToArray(); } }
        }

        private void AcceptLoop()
        {
            // Stopping the listener makes AcceptTcpClient throw SocketException or
            // ObjectDisposedException, which ends the loop quietly.
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    Task.Run(() => Serve(client));
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var line = new StringBuilder();
                    int b;
                    // ReadByte gives -1 when the client closes, ending the session; an unfinished
                    // last line is dropped.
                    while ((b = stream.ReadByte()) >= 0)
                    {
                        if (b != '\n')
                        {
                            line.Append((char)b);
                            continue;
                        }
                        // A line sent as VOLT? followed by CR LF is recorded and answered as
                        // VOLT?.
                        string command = line.ToString().TrimEnd('\r');
                        line.Clear();
                        lock (received)
                        {
                            received.Add(command);
                        }
                        string reply;
                        // Connections share one model, such as a Scpi dictionary, so only one
                        // connection calls it at a time.
                        lock (answer)
                        {
                            reply = answer(command);
                        }
                        if (reply != null)
                        {
                            byte[] bytes = Bytes.GetBytes(reply);
                            stream.Write(bytes, 0, bytes.Length);
                        }
                    }
                }
                catch (System.IO.IOException)
                {
                }
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }

        /// <summary>
        /// A plain SCPI settings model: "HDR value" stores value under HDR, "HDR?" answers what
        /// measure gives for HDR, else the stored value, each reply ended by terminator.
        /// </summary>
        public static Func<string, string> Scpi(Dictionary<string, string> settings, Func<string, string> measure, string terminator = "\n")
        {
            return line =>
            {
                if (line.EndsWith("?"))
                {
                    string header = line.Substring(0, line.Length - 1);
                    string value = measure(header);
                    // A measured value wins; without one the stored setting is used, and with
                    // neither no reply is sent.
                    if (value == null && !settings.TryGetValue(header, out value))
                    {
                        return null;
                    }
                    return value + terminator;
                }
                // VOLT 5 stores 5 under VOLT; a line with no space, or starting with one, changes
                // nothing.
                int space = line.IndexOf(' ');
                if (space > 0)
                {
                    settings[line.Substring(0, space)] = line.Substring(space + 1);
                }
                return null;
            };
        }

        public static double Number(Dictionary<string, string> settings, string header)
        {
            // Invariant culture reads 2.5 the same on any machine; a header never set throws.
            return double.Parse(settings[header], System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
