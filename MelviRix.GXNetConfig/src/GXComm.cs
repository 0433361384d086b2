using System.Collections.Generic;

namespace MelviRix.GXNetConfig
{
    /// <summary>
    /// Wraps one UDPComm. Every operation broadcasts, reads, then closes the socket, so the next
    /// operation opens a fresh one.
    /// </summary>
    class GXComm
    {
        UDPComm udpComm;
        GXPacketMaker packetMaker = new GXPacketMaker();
        GXPacketParser packetParser = new GXPacketParser();

        public GXComm()
        {
            udpComm = new UDPComm();
        }
        /// <summary>
        /// Takes effect at the next broadcast, because the timeout is applied when the socket is
        /// created.
        /// </summary>
        public void SetTimeout(int timeout)
        {
            udpComm.SetTimeout(timeout);
        }

        #region 接続先の機器
        /**
         * @brief Find devices on a network.
         *
         * @param devices [out] Found devices
         *
         * @return true success
         * @return false failed
         */
        public bool GetOnlineDevices(out List<MXCAckQueryPacket> devices)
        {
            // Always returns true. With no replies the list is empty.
            bool retFlag = true;
            devices = new List<MXCAckQueryPacket>();

            byte[] reqQuery = packetMaker.MakeQueryPacket();

            udpComm.BroadCast(reqQuery, reqQuery.Length);

            int count = 0;
            // Reads until a receive times out or SPNUM_MaxDeviceNum replies have arrived. Every
            // datagram received is parsed as a query reply.
            while (count++ < Const.SPNUM_MaxDeviceNum)
            {
                MXCAckQueryPacket ack = new MXCAckQueryPacket();
                byte[] buf = null;
                if (udpComm.Receive(out buf) == false)
                {
                    break;
                }
                packetParser.ParseAckQueryPacket(buf, ref ack);
                devices.Add(ack);
            }
            udpComm.Close();
            return retFlag;
        }
        #endregion

        #region 機器の設定
        /**
         * @brief Configuration is carried out the network setting of the positioning match(target) device.
         *
         * @param reqNetConfig [in] Request packet of network setting
         * @param ackNetConfig [out] Response packet of network setting
         *
         * @return true success
         * @return false failed
         */
        public bool ConfigDevice(MXCReqNetConfigPacket reqNetConfig, ref MXCAckNetConfigPacket ackNetConfig)
        {
            bool retFlag = false;

            byte[] buf = packetMaker.MakeNetConfigPacket(reqNetConfig);

            // The request is broadcast, not sent to one address. The first datagram received is
            // taken as the answer.
            udpComm.BroadCast(buf, buf.Length);

            byte[] reqBuf = null;
            if (udpComm.Receive(out reqBuf))
            {
                packetParser.ParseAckNetConfigPacket(reqBuf, ref ackNetConfig);
                // Success only when a reply arrived and its error field is 0.
                retFlag = (ackNetConfig.error == 0);
            }
            udpComm.Close();
            return retFlag;
        }
        #endregion


        #region 機器の識別表示
        /**
         * @brief Make identification lamp of the positioning match(target) device light.
         * 
         * @param req7Segment [in] 7Segment indicated request packet
         * @param ack7Segment [out] 7Segment indicated response packet
         *
         * @return true success
         * @return false failed
         */
        public bool IdentifyDevicce(MXCReq7SegmentsPacket req7Segment, ref MXCAck7SegmentsPacket ack7Segment)
        {
            bool retFlag = false;

            byte[] buf = packetMaker.Make7SegmengsPacket(req7Segment);

            udpComm.BroadCast(buf, buf.Length);

            byte[] reqBuf = null;
            if (udpComm.Receive(out reqBuf))
            {
                // Any reply counts as success. The reply is not parsed, and ack7Segment is left as
                // passed in.
                retFlag = true;
            }
            udpComm.Close();
            return retFlag;
        }
        #endregion


        #region 接続の解除
        /**
         * @brief 接続を解除する
         * 特定デバイスの待ち受けをリリースする
         * 
         * @param reqRelease	[in]	解除要求要求パケット
         * @param ackRelease	[out]	解除要求応答パケット
         * 
         * @return true success
         * @return false failed
         */
        public bool ReleaseDevice(MXCReqReleasePacket reqRelease, ref MXCAckReleasePacket ackRelease)
        {
            bool retFlag = false;

            byte[] buf = packetMaker.MakeReleasePacket(reqRelease);

            udpComm.BroadCast(buf, buf.Length);

            byte[] reqBuf = null;
            if (udpComm.Receive(out reqBuf))
            {
                packetParser.ParseAckReleasePacket(reqBuf, ref ackRelease);
                // Success only when a reply arrived and its error field is 0.
                retFlag = (ackRelease.error == 0);
            }
            udpComm.Close();
            return retFlag;
        }
        #endregion
    }
}
