/*
 * Wraps a UdpClient for one broadcast-and-collect exchange at a time. BroadCast opens a new
 * client, applies the current timeout and sends to the configured broadcast address. Receive and
 * Close then use that same client, so each exchange must start with BroadCast.
 */
using System;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using MelviRix.Utility;

namespace MelviRix.GXNetConfig
{
    /// <summary>
    /// UPDを使用した通信を行います
    /// </summary>
    class UDPComm
    {
        UdpClient client;
        IPEndPoint endpoint;
        /// <summary>
        /// Destination port of every broadcast, sent to the host program's appSetting
        /// GXBroadcastAddress (default 255.255.255.255).
        /// </summary>
        const int udpPortNo = 34323;
        /// <summary>
        /// Receive timeout in milliseconds. SetTimeout affects only clients created by later
        /// BroadCast calls.
        /// </summary>
        int timeout = 10000;

        public UDPComm()
        {
        }
        public void SetTimeout(int timeout)
        {
            this.timeout = timeout;
        }
        public void BroadCast(byte[] buf, int length)
        {
            client = new UdpClient();
            //受信タイムアウトの設定
            client.Client.ReceiveTimeout = timeout;
            //ブロードキャスト
            endpoint = new IPEndPoint(IPAddress.Parse(ConfigurationManager.AppSettings["GXBroadcastAddress"] ?? "255.255.255.255"), udpPortNo);
            //ブロードキャストを許可する
            client.EnableBroadcast = true;
            client.Send(buf, length, endpoint);
        }

        public bool Receive(out byte[] buf)
        {
            bool retFlag = false;
            // On a timeout or any other exception, this returns false and buf stays this
            // zero-filled SPSIZE_TotalData (2 MiB) buffer. On success buf is replaced by the
            // received datagram, and endpoint is updated to the sender's address.
            buf = new byte[Const.SPSIZE_TotalData];
            try
            {
                //受信
                buf = client.Receive(ref endpoint);
                retFlag = true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            return retFlag;
        }
        public void Close()
        {
            //閉じる
            client.Close();
        }
    }
}
