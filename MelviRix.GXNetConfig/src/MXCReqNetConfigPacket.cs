/*
 * Lays out the marshaled request that carries a login key, a target unit's serial number and MAC
 * address, and a new network configuration.
 */
using System;
using System.Runtime.InteropServices;

namespace MelviRix.GXNetConfig
{
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct MXCReqNetConfigPacket
    {
        // 共通部です。
        public Int32 size; // size
        public Int32 pad00;
        public MXCPacketHeader header; // パケット共通ヘッダ

        // ReqNetConfigPacket固有部です。
        public Int32 key;  /* ログインパスワード */    
        /// <summary>
        /// Fills key out to 8 bytes so the Int64 serialNo keeps its alignment.
        /// </summary>
        public Int32 pad01;
        public Int64 serialNo;     /* 接続先シリアル番号 (0:ブロードキャスト) */
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public Byte[] macAddress;  /* 接続先MACアドレス */
        public Int16 pad02;
        public MXCNetConfig netConfig;     /* ネットワーク設定情報 */
    }
}
