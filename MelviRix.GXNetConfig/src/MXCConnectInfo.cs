/*
 * Fixed layout of the connection info inside a query reply; host is an inline buffer of
 * Const.SPNUM_Host characters, so longer names are cut when marshalled.
 */
using System;
using System.Runtime.InteropServices;

namespace MelviRix.GXNetConfig
{
    // 接続情報
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct MXCConnectInfo
    {
        public Int32 size;      /* size */
        public Int32 software;  /* ソフトウェアバージョン */
        public UInt32 address;  /* 接続中のIPアドレス */
        public Int32 pad;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Const.SPNUM_Host)]
        public string host;     /* 接続中のホスト名 */
    }
}
