/*
 * Implements the read loops behind SyncSocket on top of its single-read Receive(buf, offset, size,
 * ref length). They cover a read that ends at an end mark and can trim leading bytes, a read of an
 * exact byte count, an IEEE 488.2 definite-length block read built on that exact-count read, and
 * fixed-length reads for PA5000 data. Each loop stops as soon as one socket read yields no bytes,
 * so a timeout or a closed peer ends the whole call with false.
 */
using MelviRix.Log;
using System;
using System.Linq;

namespace MelviRix.Driver
{
    internal class SyncSocketHelper
    {
        /// <summary>
        /// The end mark is tested only against the last byte or bytes of each received chunk. With
        /// CRLF and chunks "1.2" then "5\r\n", the first chunk has no mark and moves offset to 3,
        /// the second ends in CRLF, and length becomes 6.
        /// </summary>
        public static bool Receive(SyncSocket commObj, byte[] buf, ref int length, int recvBlockSizeLimit, byte[] endMarks, byte[] headTrimChars = null)
        {
            length = 0;
            bool goOn = true;
            bool done = false;
            int trimLength = 0;
            bool headTrimDone = false;
            if (headTrimChars == null || headTrimChars.Length == 0)
            {
                headTrimDone = true;
            }
            int offset = 0;
            while (goOn && !done)
            {
                int thisLength = 0;
                // Each read is capped both by recvBlockSizeLimit and by the space left in buf.
                int maxSize = Math.Min(recvBlockSizeLimit, buf.Length - offset);
                goOn = commObj.Receive(buf, offset, maxSize, ref thisLength) && thisLength > 0;
                if (goOn)
                {
                    int n = 0;
                    while (n < thisLength && !done)
                    {
                        if (!headTrimDone)
                        {
                            // Leading bytes are counted, even across chunks, only until the first
                            // byte not in headTrimChars; later matching bytes are kept.
                            if (headTrimChars.Contains(buf[offset + n]))
                            {
                                trimLength++;
                            }
                            else
                            {
                                headTrimDone = true;
                            }
                        }
                        if (headTrimDone && n + 1 == thisLength)//不考虑endMark在block边界的情况，如果出现再改代码
                        {
                            if (endMarks.Length == 1 && endMarks.Contains(buf[offset + n]))
                            {
                                done = true;
                            }
                            else if (endMarks.Length == 2 && offset + n >= 1 && endMarks[0] == buf[offset + n - 1] && endMarks[1] == buf[offset + n])
                            {
                                done = true;
                            }
                        }
                        n++;
                    }
                    length += n;
                    if (!done)
                    {
                        offset += thisLength;
                    }
                }
                // Once buf is full with no end mark, the next read would get no space, so the loop
                // stops with false.
                if (!done && length >= buf.Length)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Recive datas too long"));
                    goOn = false;
                }
            }
            // Trimmed bytes are dropped by shifting the rest to index 0; with 2 leading trim bytes
            // and length 7, bytes 2 to 6 move to 0 to 4 and length becomes 5.
            if (goOn && trimLength != 0)
            {
                //有头部数据需要trim
                length -= trimLength;
                for (int n = 0; n < length; n++)
                {
                    buf[n] = buf[n + trimLength];
                }
            }
            return goOn;
        }

        /// <summary>
        /// Loops until size bytes have arrived; size 0 returns true without reading.
        /// </summary>
        public static bool Receive(SyncSocket commObj, byte[] buf, int offset,int size)
        {
            bool ok = true;
            int num = 0;
            while (num < size & ok)
            {
                int thisLength = 0;
                ok = commObj.Receive(buf, offset + num, size - num, ref thisLength);
                if (ok)
                {
                    num += thisLength;
                }
            }
            return ok;
        }
        /// <summary>
        /// For "#3012" followed by 12 data bytes, '3' (51 minus 48) says three length digits
        /// follow, and "012" gives dataLength 12. After the data, trimTailSize more bytes are read
        /// into the small buffer and discarded.
        /// </summary>
        public static bool ReceiveSCPIBlock(SyncSocket commObj, out byte[] buf, int trimTailSize, int batchDataSize)
        {
            buf = null;
            byte[] numCharBuf = new byte[32];
            bool ok = Receive(commObj, numCharBuf, 0, 2) && numCharBuf[0] == '#';
            if (ok)
            {
                int numLength = numCharBuf[1] - 48;
                // N = 0 (an indefinite-length block) is not read here and fails.
                ok = numLength >= 1 && numLength <= 9;
                if (ok)
                {
                    ok = Receive(commObj, numCharBuf, 0, numLength);
                }
                if (ok)
                {
                    int dataLength = 0;
                    for (int n = 0; n < numLength; n++)
                    {
                        // Any non-digit in the length field fails the whole read.
                        int digit = numCharBuf[n] - 48;
                        if (digit < 0 || digit > 9)
                        {
                            ok = false;
                            break;
                        }
                        dataLength = dataLength * 10 + digit;
                    }

                    // A zero length returns true with buf still null and no trailing bytes read.
                    if (ok && dataLength > 0)
                    {
                        buf = new byte[dataLength];
                        ok = Receive(commObj, buf, 0, dataLength);
                        if (ok)
                        {
                            ok = Receive(commObj, numCharBuf, 0, trimTailSize);
                        }
                    }
                }
            }
            return ok;
        }

        #region PA5000相关接口
        /// <summary>
        /// Reads into a length-byte buffer until a chunk ends in CRLF; a reply of exactly 0x00 0x0D
        /// 0x0A is treated as failure.
        /// </summary>
        public static bool ReceivePA5000Block_back(SyncSocket commObj, out byte[] buf, int length, int trimTailSize, int batchDataSize)
        {
            bool ok = false;
            int nLength = 0;
            buf = new byte[length];
            ok = Receive(commObj, buf, ref nLength, batchDataSize, new byte[] { 0x0d, 0x0a });
            if (ok)
            {
                if (nLength != length)
                {
                    if ((3 == nLength) && (0 == buf[0]) && (0x0d == buf[1] && 0x0a == buf[2]))
                    {
                        ok = false;
                    }
                }
                else
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Get Data Success!");
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Get Data Error!");
            }
            return ok;
        }

        /// <summary>
        /// Reads until exactly length bytes have arrived. A chunk of exactly the three bytes 0x00
        /// 0x0D 0x0A is taken as a no-data reply and makes the call return false.
        /// </summary>
        public static bool ReceivePA5000Block(SyncSocket commObj, out byte[] buf, int length, int batchDataSize)
        {
            buf = new byte[length];
            bool goOn = true;
            bool done = false;
            int offset = 0;
            while (goOn && !done)
            {
                int thisLength = 0;
                // maxSize shrinks to the bytes still missing, so the last read cannot run past
                // length.
                int maxSize = Math.Min(batchDataSize, length - offset);
                goOn = commObj.Receive(buf, offset, maxSize, ref thisLength) && thisLength > 0;
                if (goOn)
                {
                    if ((3 == thisLength) && (0 == buf[offset]) && (0x0d == buf[offset + 1] && 0x0a == buf[offset + 2]))
                    {
                        done = true;
                        goOn = false;
                    }
                    else if (offset + thisLength == length)
                    {
                        done = true;
                    }
                    if (!done)
                    {
                        offset += thisLength;
                    }
                }
                else
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Get Data Error!");
            }
            return goOn;
        }
        #endregion

    }
}
