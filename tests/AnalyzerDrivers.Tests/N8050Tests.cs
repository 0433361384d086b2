/*
 * Checks the UDP card driver against an in-process fake card that answers register reads from a
 * dictionary. Each register is four bytes. The fake checks the length, type byte and 16-bit
 * checksum of a request, echoes its addressing bytes, and appends the register data, a checksum
 * and two trailer bytes. The tests read the version text, the channel layout and four float
 * values, and they check that a Connect that failed on a silent port can be repeated once the card
 * is up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using MelviRix.Driver;
using Tests.Shared;
using Xunit;

namespace AnalyzerDrivers.Tests
{
    public class N8050Tests
    {
        /// <summary>
        /// An NGI N8050 card on 127.0.0.1 (UDP): answers register reads (0x1A frames) from its
        /// register map with 0x8A frames; a frame with a wrong checksum gets no answer.
        /// </summary>
        private static UdpClient StartCard(Dictionary<ushort, byte[]> registers, int port = 0)
        {
            // Port 0 binds any free loopback port, which the caller reads from the returned
            // client; disposing the client ends the listening thread.
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var remote = new IPEndPoint(IPAddress.Any, 0);
                        byte[] req = udp.Receive(ref remote);
                        // A request is dropped without reply unless it is 12 bytes, starts with
                        // 0x1A and stores at bytes 8 and 9 the sum of every other byte.
                        if (req.Length != 12 || req[0] != 0x1A || Sum(req, 8, 9) != BitConverter.ToUInt16(req, 8)) continue;
                        ushort start = BitConverter.ToUInt16(req, 4), count = BitConverter.ToUInt16(req, 6);
                        // 9 header bytes, 4 per register, then a 2-byte checksum and 2 trailer
                        // bytes: a 4-register read is 29 bytes, with data at 9 to 24 and the
                        // checksum at 25 and 26.
                        var reply = new byte[13 + count * 4];
                        reply[0] = 0x8A;
                        Array.Copy(BitConverter.GetBytes((ushort)reply.Length), 0, reply, 1, 2);
                        // Bytes 3 to 7 come back as sent, carrying the start register and the
                        // count the driver asked for.
                        Array.Copy(req, 3, reply, 3, 5);
                        // A register missing from the map throws, the catch below ends the loop,
                        // and the card then stays silent.
                        for (int r = 0; r < count; r++) Array.Copy(registers[(ushort)(start + r)], 0, reply, 9 + r * 4, 4);
                        reply[reply.Length - 2] = 0x0A;
                        reply[reply.Length - 1] = 0x0D;
                        // Written last because the checksum also covers the trailer bytes set
                        // above.
                        Array.Copy(BitConverter.GetBytes(Sum(reply, reply.Length - 4, reply.Length - 3)), 0, reply, reply.Length - 4, 2);
                        udp.Send(reply, reply.Length, remote);
                    }
                }
                catch (Exception)
                {
                    // The socket was closed.
                }
            }) { IsBackground = true }.Start();
            return udp;
        }

        private static ushort Sum(byte[] data, int skip1, int skip2)
        {
            ushort sum = 0;
            // ushort addition wraps past 65535, so the checksum is the byte sum modulo 65536.
            for (int i = 0; i < data.Length; i++) if (i != skip1 && i != skip2) sum += data[i];
            return sum;
        }

        [Fact]
        public void N8050_ReadsVersion_CardType_AndFourChannelValues()
        {
            var registers = new Dictionary<ushort, byte[]>();
            byte[] version = new byte[36];
            Encoding.UTF8.GetBytes("N8050D V1.02").CopyTo(version, 0);
            // The 36-byte buffer spans nine 4-byte registers from 0xF800, and the bytes after the
            // text stay zero.
            for (int r = 0; r < 9; r++) registers[(ushort)(0xF800 + r)] = version.Skip(r * 4).Take(4).ToArray();
            registers[0x0005] = BitConverter.GetBytes(0x4444);
            registers[0x0006] = BitConverter.GetBytes(2);   // DC voltage card
            for (int ch = 1; ch <= 4; ch++) registers[(ushort)ch] = BitConverter.GetBytes(100.5f * ch);

            using (var card = StartCard(registers))
            using (var server = ServerDomain.Start())
            {
                Assert.True(server.Remote.Setup("N8050", CommType.Ethernet_UDP, ((IPEndPoint)card.Client.LocalEndPoint).Port, ""));
                Assert.True(server.Remote.Connect());
                Assert.Equal("N8050D V1.02", server.Remote.ReadSerialNo());
                Assert.Equal(new[] { "1:U1:V", "2:U2:V", "3:U3:V", "4:U4:V" }, server.Remote.ReadChannelInfo());
                // Register n holds 100.5 × n as a float, which gives 100.5, 201, 301.5 and 402 on
                // channels 1 to 4.
                Assert.Equal(new[] { 100.5, 201, 301.5, 402 }, server.Remote.ReadData().OrderBy(kv => kv.Key).Select(kv => kv.Value));
                Assert.True(server.Remote.Disconnect());
            }
        }

        [Fact]
        public void N8050_ConnectsOnceTheCardAnswers_AfterAFailedConnect()
        {
            var registers = new Dictionary<ushort, byte[]>();
            byte[] version = new byte[36];
            Encoding.UTF8.GetBytes("N8050C V1.00").CopyTo(version, 0);
            for (int r = 0; r < 9; r++) registers[(ushort)(0xF800 + r)] = version.Skip(r * 4).Take(4).ToArray();
            int port;
            // Takes a free port and releases it, so the first Connect meets no listener there.
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;

            using (var server = ServerDomain.Start())
            {
                Assert.True(server.Remote.Setup("N8050", CommType.Ethernet_UDP, port, ""));
                // The card is not up yet; the engine retries Connect without a Disconnect between.
                Assert.False(server.Remote.Connect());
                // The card binds the same port the driver was set up with.
                using (var card = StartCard(registers, port))
                {
                    Assert.True(server.Remote.Connect());
                    Assert.Equal("N8050C V1.00", server.Remote.ReadSerialNo());
                }
            }
        }
    }
}
