/*
 * Runs a loopback TCP server for tests. The constructor starts listening on a free port and starts
 * a background thread. That thread accepts clients, logs each received line in Received and writes
 * back whatever the answer function returns for it. A test connects to Port and scripts the
 * replies through that function. Dispose stops the listener, which makes the blocked accept throw
 * and ends the thread.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace AnalyzerDrivers.Tests
{
    /// <summary>
    /// A fake instrument on 127.0.0.1: reads CR LF terminated command lines and writes the
    /// answer of each (null: no reply) with CR LF. Every command line is kept in Received.
    /// </summary>
    public sealed class FakeInstrument : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, so parallel tests don't collide; the chosen one
        /// is read back through Port.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Func<string, string> answer;

        public FakeInstrument(Func<string, string> answer)
        {
            this.answer = answer;
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public ConcurrentQueue<string> Received { get; } = new ConcurrentQueue<string>();

        private void Serve()
        {
            try
            {
                while (true)
                {
                    // Clients are served one at a time: the next connection is accepted only after
                    // the current client closes its end and ReadLine returns null.
                    using (var client = listener.AcceptTcpClient())
                    {
                        var stream = client.GetStream();
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            Received.Enqueue(line);
                            string reply = answer(line);
                            if (reply != null)
                            {
                                byte[] bytes = Encoding.ASCII.GetBytes(reply + "\r\n");
                                stream.Write(bytes, 0, bytes.Length);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
