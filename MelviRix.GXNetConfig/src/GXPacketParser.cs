using System;
using MelviRix.Utility;

namespace MelviRix.GXNetConfig
{
    /// <summary>
    /// 応答パケットパーサー
    /// </summary>
    class GXPacketParser
    {
        #region パケットの解析
        /**
         * @brief 問い合わせ応答パケットを解析する
         * 
         * @param ack [in] 応答パケット受信生データ
         * @param queryPacket [out] 解析結果
         * 
         * @return true success
         */
        public bool ParseAckQueryPacket(byte[] ack, ref MXCAckQueryPacket queryPacket)
        {
            // Maps the raw datagram from offset 0 onto the packet layout. The fields are still in
            // wire order at this point.
            queryPacket = StructBytesConvertor.BytesToStruct<MXCAckQueryPacket>(ack, 0);

            // Swaps the numeric fields to host order. Byte arrays and text keep their received
            // order.
            EndianConvertor.Convert(ref queryPacket);

            // Always returns true. Callers cannot detect a bad reply from this value.
            return true;
        }
        /**
         * @brief ネットワーク設定要求パケットを解析する
         *
         * @param ack [in] 応答パケット受信生データ
         * @param configPacket [out] 解析結果
         *
         * @return true success
         */
        public bool ParseAckNetConfigPacket(byte[] ack, ref MXCAckNetConfigPacket configPacket)
        {
            configPacket = StructBytesConvertor.BytesToStruct<MXCAckNetConfigPacket>(ack, 0);

            EndianConvertor.Convert(ref configPacket);

            return true;
        }
        /**
         * @brief 7 Segments表示要求パケットを解析する
         *
         * @param ack [in] 応答パケット受信生データ
         * @param segments7Packet [out] 解析結果
         *
         * @return true success
         */
        public bool ParseAck7SegmentsPacket(byte[] ack, ref MXCAck7SegmentsPacket segments7Packet)
        {
            segments7Packet = StructBytesConvertor.BytesToStruct<MXCAck7SegmentsPacket>(ack, 0);

            EndianConvertor.Convert(ref segments7Packet);

            return true;
        }

        /**
         * @brief 接続解除要求パケットを解析する
         *
         * @param ack [in] 応答パケット受信生データ
         * @param releasePacket [out] 解析結果
         *
         * @return true success
         */
        public bool ParseAckReleasePacket(byte[] ack, ref MXCAckReleasePacket releasePacket)
        {
            releasePacket = StructBytesConvertor.BytesToStruct<MXCAckReleasePacket>(ack, 0);

            EndianConvertor.Convert(ref releasePacket);

            return true;
        }
        #endregion
    }
}
