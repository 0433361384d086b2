/*
 * Fixed byte layouts of the replies a unit sends to a query, a network setting, a 7-segment
 * display request and a connection release. Each starts with the same size field, pad and common
 * MXCPacketHeader, then the reply's own fields. The explicit pad fields spell out every gap, so
 * each offset matches the wire layout; dropping or reordering one shifts every field after it.
 */
using System;
using System.Runtime.InteropServices;

namespace MelviRix.GXNetConfig
{
    // 問い合わせ応答
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct MXCAckQueryPacket
    {
        // 共通部です。
        public Int32 size; // size
        /// <summary>
        /// Puts the header at offset 8, so each reply's own part starts at offset 24, after the
        /// 16-byte header.
        /// </summary>
        public Int32 pad00;
        public MXCPacketHeader header; // パケット共通ヘッダ

        // AckQueryPacket固有部です。
        public Int32 key;  /* ログインパスワード */
        public Int32 pad01;
        public MXCUnitInfo unitInfo;       /* ユニット情報 */
        public MXCNetConfig netConfig;     /* ネットワーク設定情報 */
        public MXCConnectInfo connectInfo; /* 接続情報 */
    }

    // ネットワーク設定応答
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct MXCAckNetConfigPacket
    {
        // 共通部です。
        public Int32 size; // size
        public Int32 pad00;
        public MXCPacketHeader header; // パケット共通ヘッダ

        // AckNetConfigPacket固有部です。
        public Int32 error;  /* エラーコード (0:正常) */
        public Int32 pad01;
        public Int64 serialNo;         /* シリアル番号 */
        public MXCNetConfig netConfig; /* 設定後のネットワーク設定情報 */
    }

    // 7SEGMENTS表示応答
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct MXCAck7SegmentsPacket
    {
        // 共通部です。
        public Int32 size; // size
        public Int32 pad00;
        public MXCPacketHeader header; // パケット共通ヘッダ

        // Ack7SegmentsPacket固有部です。
        public Int64 serialNo;  /* シリアル番号 */
        /// <summary>
        /// These pads extend the packet past the 8-byte serial number to 40 bytes in all.
        /// </summary>
        public Int32 pad01;
        public Int32 pad02;
    }

    // 接続解除応答
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct MXCAckReleasePacket
    {
        // 共通部です。
        public Int32 size; // size
        public Int32 pad00;
        public MXCPacketHeader header; // パケット共通ヘッダ

        // AckReleasePacket固有部です。
        public Int32 error;  /* エラーコード (0:正常) */
        public Int32 pad01;
        public Int64 serialNo;     /* シリアル番号 */
        /// <summary>
        /// ByValArray embeds exactly 6 bytes inline, so a struct read from bytes always holds a
        /// 6-element array here.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public Byte[] macAddress;  /* MACアドレス */
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public Byte[] pad02;
    }
}
