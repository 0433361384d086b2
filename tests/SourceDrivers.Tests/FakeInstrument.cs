using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SourceDrivers.Tests
{
    /// <summary>
    /// A fake instrument on 127.0.0.1: serves each connection the driver opens, one after another.
    /// </summary>
    public abstract class FakeInstrument : IDisposable
    {
        private readonly TcpListener listener;

        protected FakeInstrument()
        {
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        using (var client = listener.AcceptTcpClient())
                        {
                            try
                            {
                                Serve(client.GetStream());
                            }
                            catch (Exception)
                            {
                                // The link dropped, or a reply could not be made: the driver sees no answer.
                            }
                        }
                    }
                }
                catch (SocketException)
                {
                    // The listener was stopped.
                }
                catch (ObjectDisposedException)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        protected abstract void Serve(Stream stream);

        public void Dispose()
        {
            listener.Stop();
        }
    }

    /// <summary>
    /// A text instrument: every LF-terminated line "KEY VALUE" sets the setting KEY; then answer
    /// gives the reply to the line (null: none), computed from the settings.
    /// </summary>
    public class LineInstrument : FakeInstrument
    {
        private readonly Func<string, Dictionary<string, string>, string> answer;

        private readonly Dictionary<string, string> settings = new Dictionary<string, string>();

        public LineInstrument(Func<string, Dictionary<string, string>, string> answer)
        {
            this.answer = answer;
        }

        protected override void Serve(Stream stream)
        {
            var line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                if (b != '\n')
                {
                    line.Append((char)b);
                    continue;
                }
                string text = line.ToString().TrimEnd('\r');
                line.Clear();
                string reply;
                lock (settings)
                {
                    if (!text.Contains("?"))
                    {
                        int space = text.IndexOf(' ');
                        settings[space < 0 ? text : text.Substring(0, space)] = space < 0 ? "" : text.Substring(space + 1);
                    }
                    reply = answer(text, settings);
                }
                if (reply != null)
                {
                    byte[] bytes = Encoding.ASCII.GetBytes(reply);
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
        }
    }
}
