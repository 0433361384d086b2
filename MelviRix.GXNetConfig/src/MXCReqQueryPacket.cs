/*
 * Lays out the smallest request: only the size word, a pad word and the shared packet header.
 */
using System;
using System.Runtime.InteropServices;

namespace MelviRix.GXNetConfig
{
    // 共通リクエスト
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct MXCReqQueryPacket
    {
        // 共通部です。
        public Int32 size; // size
        public Int32 pad;
        public MXCPacketHeader header; // パケット共通ヘッダ
    }
}
