/*
 * Rebuilds one framed packet from byte chunks read off a stream. The frame is a 10-byte header of
 * 'N','Y', a 4-byte type and a 4-byte data length, then that many data bytes, then a 2-byte
 * 'N','Y' tail. The caller asks GetNextDesiredDataLength how many bytes to read, passes exactly
 * that count to AppendData, and repeats until IsCompleted. GetReceivedPacket then checks the tail
 * and hands out the type and data. Reset must run before the next packet, because each buffer is
 * filled only while it is still null.
 */
using MelviRix.Osci.SimplenessComm;
using System;

namespace MelviRix.Osci.SimplenessComm
{
    class PacketFiller
    {
        private static readonly int HeaderSize = 10;// packet头位数

        private static readonly int TailSize = 2;// packet尾位数

        byte[] _header;
        byte[] _data;
        byte[] _tail;

        /// <summary>
        /// Set when the header declares a length of zero or less. An empty _data array then stands
        /// in, so the next step asks for the tail.
        /// </summary>
        bool _isNullDataMode;

        public PacketFiller()
        {
        }

        public void Reset()
        {
            _header = null;
            _data = null;
            _tail = null;
            _isNullDataMode = false;
        }

        /// <summary>
        /// Picks the stage from whichever buffers are still null. Example: a header declaring
        /// length 5 gives 5, then 2 after the data, then 0 once the tail is stored. A header not
        /// starting with 'N','Y' also gives 0, so IsCompleted reports true and GetReceivedPacket
        /// returns false because no tail was stored.
        /// </summary>
        public int GetNextDesiredDataLength()
        {
            // packet = header = (data) = tail

            int desiredDataLength = 0;

            if (_header == null)
            {
                desiredDataLength = HeaderSize;
            }
            else if (_data == null && !_isNullDataMode)
            {
                int packetType = 0;
                int dataLen = 0;
                if (ExtractPacketHeader(_header, out packetType, out dataLen))
                {
                    if (dataLen > 0)
                    {
                        desiredDataLength = dataLen;
                    }
                    else
                    {
                        _isNullDataMode = true;
                        _data = new byte[0];    // fake _data
                        desiredDataLength = TailSize;
                    }
                }
                else
                {
                    // wrong header format
                    desiredDataLength = 0;
                }
            }
            else if (_tail == null)
            {
                desiredDataLength = TailSize;
            }

            return desiredDataLength;
        }

        public bool AppendData(byte[] buffer, int len)
        {
            bool ok = false;

            // A chunk of any other size is rejected and nothing is stored, so the caller must read
            // exactly the requested count. buffer must hold at least len bytes from index 0.
            if (GetNextDesiredDataLength() == len)
            {
                if (_header == null)
                {
                    _header = new byte[len];
                    Buffer.BlockCopy(buffer, 0, _header, 0, len);
                }
                else if (_data == null && !_isNullDataMode)
                {
                    _data = new byte[len];
                    Buffer.BlockCopy(buffer, 0, _data, 0, len);
                }
                else if (_tail == null)
                {
                    _tail = new byte[len];
                    Buffer.BlockCopy(buffer, 0, _tail, 0, len);
                }

                ok = true;
            }

            return ok;
        }

        public bool IsCompleted()
        {
            return GetNextDesiredDataLength() == 0;
        }

        public bool GetReceivedPacket(out int packetType, out byte[] data)
        {
            bool ok = false;
            // The type is filled in from the header even when false is returned.
            packetType = ExtractPacketType();
            data = null;
            if (_tail != null && CheckPacketTail(_tail))
            {
                data = _data;
                ok = true;
            }

            return ok;
        }

        private bool ExtractPacketHeader(byte[] header, out int packetType, out int length)
        {
            bool ok = false;
            length = 0;
            packetType = 0;

            if (header[0] == (byte)'N' && header[1] == (byte)'Y')
            {
                // BitConverter reads in the machine's byte order, the same order PacketMaker
                // writes with BitConverter.GetBytes.
                packetType = BitConverter.ToInt32(header, 2);
                length = BitConverter.ToInt32(header, 6);
                ok = true;
            }

            return ok;
        }

        private int ExtractPacketType()
        {
            int packetType = 0;

            if (_header != null && _header.Length == HeaderSize)
            {
                packetType = BitConverter.ToInt32(_header, 2);
            }

            return packetType;
        }

        private bool CheckPacketTail(byte[] tail)
        {
            return tail[0] == (byte)'N' && tail[1] == (byte)'Y';
        }

    }
}
