/*
 * Converts structs to and from their marshalled byte layout and computes the packet check code.
 * CRC16 runs over the bytes StructToBytes produces, so the check follows the same layout that is
 * sent.
 */
using System;
using System.Runtime.InteropServices;

namespace MelviRix.Utility
{
    // 構造体とバイト列の変換 (the layout the struct declares)
    internal static class StructBytesConvertor
    {
        public static T BytesToStruct<T>(byte[] bytes, int offset) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));
            byte[] buf = new byte[size];
            // A short datagram is read as if zero-filled to the struct's size.
            Buffer.BlockCopy(bytes, offset, buf, 0, Math.Min(size, bytes.Length - offset));
            // Pinning keeps buf from moving while PtrToStructure reads through its address; the
            // finally frees the handle even if marshalling throws.
            GCHandle handle = GCHandle.Alloc(buf, GCHandleType.Pinned);
            try
            {
                return (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                handle.Free();
            }
        }

        public static byte[] StructToBytes<T>(T value) where T : struct
        {
            byte[] buf = new byte[Marshal.SizeOf(typeof(T))];
            GCHandle handle = GCHandle.Alloc(buf, GCHandleType.Pinned);
            try
            {
                // fDeleteOld is false because buf is freshly zeroed memory with nothing in it to
                // free.
                Marshal.StructureToPtr(value, handle.AddrOfPinnedObject(), false);
            }
            finally
            {
                handle.Free();
            }
            return buf;
        }
    }

    // パケットのチェックコード: CRC-16/CCITT (polynomial 0x1021, initial 0xFFFF) over the struct's bytes.
    internal static class CRC16
    {
        public static void CalcCrc<T>(T value, out int crc) where T : struct
        {
            int result = 0xFFFF;
            // Every byte of the struct is included, the check field too, so whatever that field
            // holds at call time changes the result.
            foreach (byte b in StructBytesConvertor.StructToBytes(value))
            {
                result ^= b << 8;
                for (int bit = 0; bit < 8; bit++)
                {
                    // Example: a first byte 0x00 leaves 0xFFFF; its top bit is set, so it becomes
                    // (0x1FFFE ^ 0x1021) & 0xFFFF = 0xEFDF.
                    result = (result & 0x8000) != 0 ? ((result << 1) ^ 0x1021) & 0xFFFF : (result << 1) & 0xFFFF;
                }
            }
            crc = result;
        }
    }
}
