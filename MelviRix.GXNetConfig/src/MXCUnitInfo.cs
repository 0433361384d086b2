/*
 * Lays out the marshaled description of one unit: its size, type, option and style codes, serial
 * number and MAC address.
 */
using System;
using System.Runtime.InteropServices;
using MelviRix.GXNetConfig;

namespace MelviRix.GXNetConfig
{
    //　ユニット情報
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct MXCUnitInfo
    {
        public Int32 size; /* size */
        public Int32 type; /* タイプ */
        public Int32 option; /* オプション */
        public Int32 style; /* スタイル */
        public Int64 serialNo;  /* シリアル番号 */
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public Byte[] macAddress;  /* 接続先MACアドレス */
        /// <summary>
        /// As a ByValTStr of size 2 under the default Ansi CharSet, this takes two bytes, rounding
        /// the 6-byte MAC up to 8.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2)]
        public string pad;/* アライン合わせエリア */
    };
}
