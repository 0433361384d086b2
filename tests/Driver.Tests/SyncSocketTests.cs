/*
 * Checks the socket transport end to end against a scripted loopback server. Serve runs on a
 * worker task and answers each newline-terminated command with the next reply in its script.
 * Meanwhile the test opens a SyncSocket on the same port and alternates SendString with RecvString
 * or ReceiveSCPIBlock. Replies are matched to commands only by count and order, so each command
 * the test sends must line up with one script entry.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

using MelviRix.Driver;
using Xunit;

namespace Driver.Tests
{
    public class SyncSocketTests
    {
        /// <summary>
        /// A fake instrument on 127.0.0.1: answers each LF-terminated command from the script.
        /// </summary>
        private static Task Serve(TcpListener listener, params string[] replies)
        {
            // The accept runs on the thread pool so the test thread is free to connect. There is
            // one AcceptTcpClient call, so only one connection is served.
            return Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    foreach (var reply in replies)
                    {
                        int b;
                        // Swallows the command bytes up to and including LF. ReadByte returns -1
                        // at end of stream, which also ends the wait, so a reply is written once
                        // the command is complete or the client has closed.
                        while ((b = stream.ReadByte()) >= 0 && b != '\n')
                        {
                        }
                        byte[] bytes = Encoding.ASCII.GetBytes(reply);
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
            });
        }

        [Fact]
        public async Task SyncSocket_QueriesText_AndReadsAnIeeeBlock()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint after
            // Start.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                // Trace of the block reply: '#', then 2 digits of length, "10", then exactly ten
                // data bytes, then a trailing LF.
                var instrument = Serve(listener, "FAKE,DAQ,1,0\n", "#210ABCDEFGHIJ\n", "+1.5E+00\n", "#0ABC\n");

                var param = new CommParam() { CommType = CommType.SOCKET, TMTrimTailSize = 1 };
                param.Ethernet.Host = "127.0.0.1";
                param.Ethernet.Port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
                IComm comm = new SyncSocket(param.Ethernet.Host, param.Ethernet.Port, 2000, param);
                Assert.True(comm.Open());

                string reply;
                Assert.True(comm.SendString("*IDN?\n"));
                Assert.True(comm.RecvString(out reply, new byte[] { 0x0a }));
                Assert.Equal("FAKE,DAQ,1,0\n", reply);

                byte[] block = null;
                Assert.True(comm.SendString(":DATA?\n"));
                Assert.True(comm.ReceiveSCPIBlock(ref block, 0, 2048));
                Assert.Equal("ABCDEFGHIJ", Encoding.ASCII.GetString(block));

                // The block's LF (TMTrimTailSize 1) was taken, so the next reply comes clean.
                Assert.True(comm.SendString(":READ?\n"));
                Assert.True(comm.RecvString(out reply, new byte[] { 0x0a }));
                Assert.Equal("+1.5E+00\n", reply);

                // An indefinite-length block (digit count 0) is not read as a block.
                Assert.True(comm.SendString(":DATA?\n"));
                // "#0" gives a digit count of zero, and ReceiveSCPIBlock is expected to return
                // false for it.
                Assert.False(comm.ReceiveSCPIBlock(ref block, 0, 2048));

                comm.Close();
                // Awaiting after Close lets the server task finish its script and rethrows any
                // exception it raised.
                await instrument;
            }
            finally
            {
                // Stopping in finally releases the port even when an assertion throws.
                listener.Stop();
            }
        }
    }
}
