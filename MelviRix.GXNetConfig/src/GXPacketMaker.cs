/*
 * Builds the raw bytes of each request that GXComm and DeviceSearch broadcast. Every Make method
 * follows the same steps in order. It sets the total size from Marshal.SizeOf, zeroes the pads and
 * fills the common header through MakePacketHeader. It then swaps the packet to network byte order
 * with EndianConvertor and serializes it with StructBytesConvertor.StructToBytes. Fields must be
 * filled before the swap, because the swap rewrites them in place.
 */
using System;
using System.Runtime.InteropServices;
using MelviRix.Utility;

namespace MelviRix.GXNetConfig
{
    class GXPacketMaker
    {
        #region パケット作成
        /**
         * @brief 問い合わせ要求パケットを作成する
         * 
         * 返却された値を元にMXCReqQueryPacket構造体を作成する必要があるので
         * bynary[]を返します
         *
         * @return 問い合わせ要求パケット
         */
        public byte[] MakeQueryPacket()
        {
            MXCReqQueryPacket queryPacket = new MXCReqQueryPacket();

            // This size covers the whole marshaled packet, header included.
            queryPacket.size = Marshal.SizeOf(queryPacket);
            MakePacketHeader(Const.MXCPREQ_Query, ref queryPacket.header);
            // CRC16.CalcCrc receives the packet in host order, with header.check still 0 from
            // MakePacketHeader, and writes its result into header.check. Only the query packet
            // gets a check value.
            CRC16.CalcCrc(queryPacket, out queryPacket.header.check);

            EndianConvertor.Convert(ref queryPacket);

            byte[] buf = StructBytesConvertor.StructToBytes(queryPacket);

            return buf;
        }
        /**
         * @brief ネットワーク設定要求パケットを作成する
         * 返却された値を元にMXCReqQueryPacket構造体を作成する必要があるので
         * bynary[]を返します
         * 
         * @return ネットワーク設定要求パケット
         */
        public byte[] MakeNetConfigPacket(MXCReqNetConfigPacket reqNetConfig)
        {
            reqNetConfig.size = Marshal.SizeOf(reqNetConfig);
            reqNetConfig.pad00 = 0;
            MakePacketHeader(Const.MXCPREQ_SetNetConfig, ref reqNetConfig.header);
            reqNetConfig.pad01 = 0;
            reqNetConfig.pad02 = 0;

            EndianConvertor.Convert(ref reqNetConfig);

            byte[] buf = StructBytesConvertor.StructToBytes(reqNetConfig);

            return buf;
        }
        /**
         * @brief 7Segments表示要求パケットを作成する
         * 返却された値を元にMXCReq7SegmentsPacket構造体を作成する必要があるので
         * bynary[]を返します
         * 
         * @return 要求パケット
         */
        public byte[] Make7SegmengsPacket(MXCReq7SegmentsPacket req7Segment)
        {
            req7Segment.size = Marshal.SizeOf(req7Segment);
            req7Segment.pad00 = 0;
            MakePacketHeader(Const.MXCPREQ_Disp7Segments, ref req7Segment.header);
            req7Segment.pad01 = new byte[2];
            // The display type and time are fixed here and overwrite whatever the caller put in
            // req7Segment.
            req7Segment.dispType = 1;
            req7Segment.dispTime = 400;
            req7Segment.pad02 = new byte[6];

            EndianConvertor.Convert(ref req7Segment);

            byte[] buf = StructBytesConvertor.StructToBytes(req7Segment);

            return buf;
        }
        /**
         * @brief 接続解除要求パケットを作成する
         * 返却された値を元にMXCReqReleasePacket構造体を作成する必要があるので
         * bynary[]を返します
         * 
         * @return 要求パケット
         */
        public byte[] MakeReleasePacket(MXCReqReleasePacket releasePacket)
        {
            releasePacket.size = Marshal.SizeOf(releasePacket);
            releasePacket.pad00 = 0;
            MakePacketHeader(Const.MXCPREQ_Release, ref releasePacket.header);
            releasePacket.pad01 = 0;
            releasePacket.pad02 = new byte[2];

            EndianConvertor.Convert(ref releasePacket);

            byte[] buf = StructBytesConvertor.StructToBytes(releasePacket);

            return buf;
        }
        #endregion

        #region パケットの中身作成
        /**
         * @brief パケット中身作製
         * @param	command	コマンドID
         * @param	header	データ構造体
         */
        private void MakePacketHeader(int command, ref MXCPacketHeader header)
        {
            // header.size counts only the header, while each packet's own size field counts the
            // whole packet. The version 0x01010100 is rendered by GXDefineHelper.MakeVersionString
            // as "R1.01.01".
            header.size = Marshal.SizeOf(typeof(MXCPacketHeader));
            header.version = 0x01010100;
            header.command = command;
            header.check = 0;
        }
        #endregion
    }
}
