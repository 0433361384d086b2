/*
 * Lays out the marshaled request that sends two bytes of segment data to a unit's seven-segment
 * display, with a display time in seconds. Sequential layout keeps fields in declared order, and
 * the pad fields fill the gaps by hand.
 */
using System;
using System.Runtime.InteropServices;

namespace MelviRix.GXNetConfig
{
    // リクエスト7SEGMENTS
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct MXCReq7SegmentsPacket
    {
        // 共通部です。
        public Int32 size; // size
        public Int32 pad00;

        public MXCPacketHeader header; // パケット共通ヘッダ

        // Req7SegmentsPacket固有部です。
        public Int64 serialNo;  /* 接続先シリアル番号 (0:ブロードキャスト) */
        /// <summary>
        /// The 6 MAC bytes plus the 2 in pad01 make 8, so dispType starts on a 4-byte boundary. In
        /// the same way, segments plus pad02 fill 8 bytes at the end.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public Byte[] macAddress; /* 接続先MACアドレスIPV4 */
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public Byte[] pad01;  /* アライン調整エリア */
        public Int32 dispType; /* 7SEGMENTSのクリア方法 0：通常 1：原点補正 */
        public Int32 dispTime; /* 表示時間秒 */
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public Byte[] segments;   /* 7SEGMENTSの文字情報 */
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public Byte[] pad02;  /* アライン調整エリア */
    }
}
