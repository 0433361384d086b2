/*
 * Fixed layout of a unit's network settings as carried in query and network-setting replies:
 * numeric fields first, then DNS addresses and the host, domain and suffix names as inline
 * fixed-size buffers sized by the Const.SPNUM_ constants.
 */
using System;
using System.Runtime.InteropServices;

namespace MelviRix.GXNetConfig
{
    // ネットワーク設定情報
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct MXCNetConfig
    {
        public Int32 size;         /* size */
        public UInt32 address;     /* IPアドレス */
        public Int32 port;         /* ポート番号 */
        public UInt32 subMask;     /* サブネットマスク */
        public UInt32 gateway;     /* デフォルトゲートウェイ */
        public Int32 pad00;
        public Int32 autoIP;       /* IPアドレス自動取得 */
        public Int32 autoDNS;      /* DNS自動取得 */
        public Int32 registration; /* ホスト名登録 */
        public Int32 pad01;
        /// <summary>
        /// The marshalled dns array always has Const.SPNUM_DNS entries, whatever this count says.
        /// </summary>
        public Int32 dnsNum;       /* DNSサーバ数 */
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = Const.SPNUM_DNS)]
        public Int32[] dns;        /* DNSサーバアドレス */
        public Int32 domainsuffixNum; /* ドメインサフィックス数 */
        /// <summary>
        /// ByValTStr holds at most SizeConst - 1 characters plus a terminator; longer strings are
        /// truncated when marshalled.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Const.SPNUM_Host)]
        public string host;        /* ホスト名 */
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Const.SPNUM_Domain)]
        public string domain;      /* ドメイン名 */
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Const.SPNUM_DomainSuffix)]
        public string domainsuffix01; /* ドメインサフィックス1 */
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Const.SPNUM_DomainSuffix)]
        public string domainsuffix02; /* ドメインサフィックス2 */
    }
}
