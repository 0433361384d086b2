/*
 * Reads replies from an IComm link in three ways: up to an end-mark byte, a fixed byte count, or a
 * '#'-prefixed definite-length block as used by SCPI instruments. The block reader uses the
 * fixed-count reader for each of its parts. So each part keeps calling commObj.Receive until the
 * requested count arrives or a call fails.
 */
using System;
using System.Linq;

namespace MelviRix.Driver
{
    class CommHelper
    {
        /// <summary>
        /// 接收标准格式的数据
        /// </summary>
        /// <param name="commObj">通讯对象</param>
        /// <param name="buf">缓冲区</param>
        /// <param name="length">输入buf大小，返回实际收到的数据大小</param>
        /// <param name="recvBlockSizeLimit">每次最大接收数据大小</param>
        /// <param name="endMarks">结束符</param>
        /// <param name="headTrimChars">由headTrimChars转往实际数据过程中的字符将被弃除</param>
        /// <returns>返回true表示接收成功</returns>
        public static bool Receive(IComm commObj, byte[] buf, ref int length, int recvBlockSizeLimit, byte[] endMarks, byte[] headTrimChars = null)  
        {
            // length is the running count of bytes kept in buf. Until the final shift, that count
            // includes any leading trim bytes.
            length = 0;
            bool ret = true;
            bool found = false;
            // headTrimSize counts only the trim bytes before the first other byte. head stays true
            // across chunks once set, so later trim bytes are kept as data.
            int headTrimSize = 0;
            bool head = false;
            // 当没有头部过滤字符时，可知头部已过滤完毕
            if (headTrimChars == null || headTrimChars.Length == 0)
            {
                head = true;
            }

            int offset = 0;
            while (ret && !found)
            {
                int recvSize = 0;
                // Each read asks for at most recvBlockSizeLimit bytes, and never more than the
                // space left after offset.
                int blockSize = Math.Min(recvBlockSizeLimit, buf.Length - offset);
                // A call that succeeds but delivers zero bytes counts as a failure and ends the
                // loop.
                ret = commObj.Receive(buf, offset, blockSize, ref recvSize) && recvSize > 0;
                if (ret)
                {
                    int i = 0;
                    // The increment still runs after found is set, so i ends one past the end
                    // mark, and the mark itself is counted in length.
                    for(;i < recvSize && !found ;i++) 
                    { 
                        if (!head)
                        {
                            // 匹配头部过滤字符
                            if (!headTrimChars.Contains(buf[offset + i]))
                            {
                                // 头部检查已完成，后续再接收到过滤字符不判断
                                head = true;
                            }
                            else
                            {
                                headTrimSize++;
                            }
                        }
                        // 头部检查已完成，才开始判断静止符
                        if (head)
                        {
                            // 检查静止符
                            if (endMarks.Contains(buf[offset + i]))
                            {
                                found = true;
                            }
                        }
                    }
                    // 静止符以后的没用，丢弃
                    length += i;
                    // Bytes that arrived after the end mark in the same chunk are zeroed and
                    // dropped, so no later read gets them.
                    if (found)
                    {
                        for (; i < recvSize; i++)
                        {
                            buf[offset + i] = 0;
                        }
                    }
                    else
                    {
                        offset += recvSize;
                    }
                }

                // A full buffer with no end mark fails the read instead of asking for a zero-sized
                // block.
                if (!found && length >= buf.Length)
                {
                    ret = false;
                }
            }
            // Example: trim chars ' ', end mark '\n', input "  OK\n". This gives headTrimSize 2
            // and length 5, and after the shift buf starts with "OK\n" and length is 3. On failure
            // no shift is done.
            if (ret && headTrimSize != 0)
            {
                length -= headTrimSize;
                for (int i = 0; i < length; i++)
                {
                    buf[i] = buf[headTrimSize + i];
                }
            }
            return ret;
        }

        /// <summary>
        /// 按大小读取数据。
        /// </summary>
        /// <param name="commObj">通讯对象</param>
        /// <param name="buf">缓冲区</param>
        /// <param name="offset">偏移</param>
        /// <param name="size">接收的大小</param>
        /// <returns>返回true表示接收成功</returns>
        public static bool Receive(IComm commObj, byte[] buf, int offset, int size)
        {
            bool ret = true;
            int recv = 0;
            // Stops at the first failing call and returns false. Bytes already read stay in buf.
            while (recv < size & ret)
            {
                int r = 0;
                ret = commObj.Receive(buf, offset + recv, size - recv, ref r);
                if (ret)
                {
                    recv += r;
                }
            }
            return ret;
        }

        // 参考 https://tmctl.tminstruments.com/help_tmctl_manual/getdataformat.htm
        // #42B
        public static bool ReceiveSCPIBlock(IComm commObj, out byte[] buf, int trimTailSize, int batchDataSize)
        {
            buf = null;
            byte[] b = new byte[32];
            // The header is '#' plus one ASCII digit that gives how many length digits follow. For
            // example, "#3512" means three digits and 512 data bytes.
            bool ret = Receive(commObj, b, 0, 2) && b[0] == '#';
            // #
            if (ret)
            {
                // 长度字段的长度
                int szBytes = b[1] - '0';
                // The digit count must be 1 to 9; a zero (an indefinite-length block) fails.
                ret = szBytes >= 1 && szBytes <= 9 && Receive(commObj, b, 0, szBytes);
                if (ret)
                {
                    // 长度
                    int size = 0;
                    // Builds the decimal length one digit at a time. Any non-digit byte fails the
                    // read, leaving buf null.
                    for (int i = 0 ; i < szBytes ; i++)
                    {
                        int digit = b[i] - '0';
                        if (digit < 0 || digit > 9)
                        {
                            ret = false;
                            break;
                        }
                        size = size * 10 + digit;
                    }
                    // A zero length returns true with buf still null, and no tail bytes are read.
                    if (ret && size > 0)
                    {
                        buf = new byte[size];
                        ret = Receive(commObj, buf, 0, size);
                        if (ret)
                        {
                            // The trailing trimTailSize bytes after the data are read into the
                            // 32-byte scratch buffer and discarded, so the value must not exceed
                            // 32. A value of 0 reads nothing and succeeds.
                            ret = Receive(commObj, b, 0, trimTailSize);
                        }
                    }
                }
            }
            return ret;
        }
    }
}
