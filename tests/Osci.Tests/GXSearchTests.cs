/*
 * Checks that GXComm's device search finds a single unit answering on loopback. The test binds the
 * UDP port the search sends to before it starts GXComm, so the query cannot be sent before
 * anything listens. The fake unit task receives one query, converts its header from network order,
 * and answers only the query command. Its reply echoes the request header and carries the unit's
 * serial number, host name and port in network order. The test then checks that exactly one device
 * came back with those values.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

using MelviRix.GXNetConfig;
using MelviRix.Utility;
using Xunit;

namespace Osci.Tests
{
    public class GXSearchTests
    {
        /// <summary>
        /// A fake GX unit on 127.0.0.1:34323 (the port the search sends to): it answers one query
        /// packet with its unit and network information, numbers in network order.
        /// </summary>
        private static Task FakeGXUnit(UdpClient udp, long serialNo, string host)
        {
            return Task.Run(() =>
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] request = udp.Receive(ref from);
                var query = StructBytesConvertor.BytesToStruct<MXCReqQueryPacket>(request, 0);
                // The header has to be in host order before its command is compared with the
                // constant.
                EndianConvertor.Convert(ref query.header);
                if (query.header.command != Const.MXCPREQ_Query)
                {
                    return;
                }
                // The ack reuses the request's header, so the reply matches what the search sent.
                var ack = new MXCAckQueryPacket { header = query.header, key = 0 };
                // The size field holds the marshalled size of the whole ack structure.
                ack.size = System.Runtime.InteropServices.Marshal.SizeOf(ack);
                ack.unitInfo = new MXCUnitInfo { serialNo = serialNo, macAddress = new byte[6], pad = "" };
                ack.netConfig = new MXCNetConfig { address = EndianConvertor.ConvertAddress("127.0.0.1"), port = 34434, dns = new int[2], host = host, domain = "", domainsuffix01 = "", domainsuffix02 = "" };
                ack.connectInfo = new MXCConnectInfo { host = "" };
                // The whole ack is turned to network order just before marshalling, so the values
                // set above are written in host order.
                EndianConvertor.Convert(ref ack);
                byte[] reply = StructBytesConvertor.StructToBytes(ack);
                // The reply goes back to the endpoint the query came from.
                udp.Send(reply, reply.Length, from);
            });
        }

        [Fact]
        public void GXComm_FindsTheUnitThatAnswersTheQuery()
        {
            // The test's config points the search (GXBroadcastAddress) at 127.0.0.1.
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 34323)))
            {
                // A receive timeout keeps the fake unit from waiting forever if no query is sent.
                udp.Client.ReceiveTimeout = 5000;
                Task unit = FakeGXUnit(udp, 12345678, "GX20-FAKE");
                var comm = new GXComm();
                comm.SetTimeout(500);
                List<MXCAckQueryPacket> devices;
                Assert.True(comm.GetOnlineDevices(out devices));
                Assert.Single(devices);
                Assert.Equal(12345678, devices[0].unitInfo.serialNo);
                Assert.Equal("GX20-FAKE", devices[0].netConfig.host);
                Assert.Equal(34434, devices[0].netConfig.port);
            }
        }
    }
}
