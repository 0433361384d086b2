/*
 * Two loopback TCP servers that the driver tests talk to in place of real instruments:
 * LineInstrument hands each received text line to a handler and writes back its reply, and
 * ModbusTcpSlave answers Modbus TCP read and write requests from a shared register array. Each one
 * starts listening in its constructor and runs its accept loop on a thread-pool task, serving one
 * client connection at a time until that client closes. Tests read Port after construction to
 * point a driver at it, and can set or check Registers or Received while the driver runs. Dispose
 * stops the listener, which ends the accept loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace LoggerDrivers.Tests
{
    /// <summary>
    /// A fake instrument on 127.0.0.1 that takes text commands, one a line (CR LF or LF), and answers
    /// each with what the handler computes from it (null: no answer). It serves one link at a time,
    /// as long as it runs. A reply's chars are sent as bytes (Latin-1), so binary blocks pass.
    /// </summary>
    public sealed class LineInstrument : IDisposable
    {
        private readonly TcpListener listener;
        private readonly Func<string, string> handler;
        /// <summary>
        /// This is appended to every non-null reply. With an empty terminator the handler must
        /// supply its own line ending, as the WT fakes do.
        /// </summary>
        private readonly string terminator;

        /// <summary>
        /// Listens on address:port (default: 127.0.0.1, a free port).
        /// </summary>
        public LineInstrument(Func<string, string> handler, string terminator, string address = "127.0.0.1", int port = 0)
        {
            this.handler = handler;
            this.terminator = terminator;
            // Port 0 lets the OS pick a free port, and Port reports the bound one once Start has
            // run.
            listener = new TcpListener(IPAddress.Parse(address), port);
            listener.Start();
            // Listening begins before the task starts, so a driver may connect as soon as the
            // constructor returns, and the accept waits in the task.
            Task.Run(() => Serve());
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>
        /// Every command received, in order.
        /// </summary>
        public List<string> Received { get; } = new List<string>();

        private void Serve()
        {
            try
            {
                while (true)
                {
                    // The next client is accepted only after this one disconnects, so a second
                    // connection made at the same time waits in the listen backlog.
                    using (var client = listener.AcceptTcpClient())
                    {
                        var stream = client.GetStream();
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        string line;
                        // ReadLine ends a command at CR, LF or CR LF and drops the ending, and
                        // returns null once the client has closed.
                        while ((line = reader.ReadLine()) != null)
                        {
                            // The list is locked because the test thread may read it while this
                            // task appends to it.
                            lock (Received)
                            {
                                Received.Add(line);
                            }
                            string reply = handler(line);
                            if (reply != null)
                            {
                                // Latin-1 keeps every char of a binary block reply as one byte.
                                byte[] bytes = Encoding.GetEncoding(28591).GetBytes(reply + terminator);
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
            // Stopping the listener makes a pending AcceptTcpClient throw, which the catch in
            // Serve takes as the end; a client that is already connected is not closed here.
            listener.Stop();
        }
    }

    /// <summary>
    /// A fake Modbus TCP slave on 127.0.0.1: holding registers the master reads (function 3) and
    /// writes (function 16).
    /// </summary>
    public sealed class ModbusTcpSlave : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        public ModbusTcpSlave(byte unitId)
        {
            UnitId = unitId;
            listener.Start();
            Task.Run(() => Serve());
        }

        public byte UnitId { get; }

        /// <summary>
        /// These are holding registers 0 to 63, and Answer refuses any address span past 63 with
        /// exception code 2.
        /// </summary>
        public ushort[] Registers { get; } = new ushort[64];

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        private void Serve()
        {
            try
            {
                while (true)
                {
                    using (var client = listener.AcceptTcpClient())
                    {
                        var stream = client.GetStream();
                        // This is the MBAP header: transaction id in bytes 0-1, protocol id in
                        // 2-3, a length in 4-5 that counts the unit id and the PDU, and the unit
                        // id in byte 6.
                        byte[] header = new byte[7];
                        while (ReadExactly(stream, header))
                        {
                            // The length already counts the unit id byte read with the header, so
                            // the PDU is one byte shorter; for example, a length of 6 gives a
                            // 5-byte read request.
                            byte[] pdu = new byte[((header[4] << 8) | header[5]) - 1];
                            if (!ReadExactly(stream, pdu))
                            {
                                break;
                            }
                            // A request for another unit id gets no reply, so the master waits out
                            // its own timeout.
                            byte[] reply = header[6] == UnitId ? Answer(pdu) : null;
                            if (reply != null)
                            {
                                byte[] frame = new byte[7 + reply.Length];
                                // The transaction and protocol ids are echoed so the master can
                                // pair this reply with its request.
                                Array.Copy(header, frame, 4);
                                frame[4] = (byte)((reply.Length + 1) >> 8);
                                frame[5] = (byte)(reply.Length + 1);
                                frame[6] = UnitId;
                                reply.CopyTo(frame, 7);
                                stream.Write(frame, 0, frame.Length);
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

        /// <summary>
        /// Start and count sit at the same PDU offsets for functions 3 and 16, so the range check
        /// runs before the function is known. An out-of-range span gets exception 2 whatever the
        /// function, and an in-range span with any other function gets exception 1.
        /// </summary>
        private byte[] Answer(byte[] pdu)
        {
            int start = (pdu[1] << 8) | pdu[2];
            int count = (pdu[3] << 8) | pdu[4];
            if (start + count > Registers.Length)
            {
                return new byte[] { (byte)(pdu[0] | 0x80), 2 };
            }
            lock (Registers)
            {
                if (pdu[0] == 3)
                {
                    // For example, start 0 and count 2 with Registers[0] = 235 and Registers[1] =
                    // 100 gives {3, 4, 0x00, 0xEB, 0x00, 0x64}, and the frame's length field
                    // becomes 7.
                    byte[] reply = new byte[2 + count * 2];
                    reply[0] = 3;
                    reply[1] = (byte)(count * 2);
                    for (int i = 0; i < count; i++)
                    {
                        reply[2 + i * 2] = (byte)(Registers[start + i] >> 8);
                        reply[3 + i * 2] = (byte)Registers[start + i];
                    }
                    return reply;
                }
                if (pdu[0] == 16)
                {
                    for (int i = 0; i < count; i++)
                    {
                        // The values start at PDU byte 6, after the function code, start, count
                        // and byte-count fields.
                        Registers[start + i] = (ushort)((pdu[6 + i * 2] << 8) | pdu[7 + i * 2]);
                    }
                    // The write reply echoes the start address and the register count.
                    return new byte[] { 16, pdu[1], pdu[2], pdu[3], pdu[4] };
                }
            }
            return new byte[] { (byte)(pdu[0] | 0x80), 1 };
        }

        /// <summary>
        /// This loops because a network read can return fewer bytes than asked for. It returns
        /// false when the peer closes before the buffer is full, which ends that client's loop.
        /// </summary>
        private static bool ReadExactly(Stream stream, byte[] buf)
        {
            int read = 0;
            while (read < buf.Length)
            {
                int n = stream.Read(buf, read, buf.Length - read);
                if (n <= 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
