/*
 * Lays out the release request with the login key, aimed at a unit chosen by serial number and MAC
 * address. Its fields match the leading fields of the network-config request, up to that request's
 * netConfig block.
 */
using System;
using System.Runtime.InteropServices;

namespace MelviRix.GXNetConfig
{
    // リクエストRELEASE
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct MXCReqReleasePacket
    {
        // 共通部です。
        public Int32 size; // size
        public Int32 pad00;
        public MXCPacketHeader header; // パケット共通ヘッダ

        // ReqReleasePacket固有部です。
        public Int32 key;  /* ログインパスワード */    
        public Int32 pad01;
        public Int64 serialNo;     /* 接続先シリアル番号 (0:ブロードキャスト) */
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public Byte[] macAddress;  /* 接続先MACアドレス */
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public Byte[] pad02;
    }
}
