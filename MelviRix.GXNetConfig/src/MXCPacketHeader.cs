/*
 * Common 16-byte header that every reply packet carries at offset 8, giving header size, protocol
 * version, command ID and check code.
 */
using System;
using System.Runtime.InteropServices;

namespace MelviRix.GXNetConfig
{
    // パケット共通ヘッダ
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct MXCPacketHeader
    {
        public Int32 size;     /* ヘッダのサイズ */
        public Int32 version;  /* プロトコルバージョン */
        public Int32 command;  /* コマンドID (Const.MXCPREQ_xxx) */
        public Int32 check;    /* チェックコード (CRC16) */
    }
}
