/*
 * Builds one outgoing packet in the layout PacketFiller parses: the header, then the data, then an
 * 'N','Y' tail. MakePacket stores the result in a field that GetPacketData returns, so each call
 * replaces the previous packet.
 */
using System;

namespace MelviRix.Osci.SimplenessComm
{
    class PacketMaker
    {
        byte[] _packedData;

        public PacketMaker()
        {
        }


        public bool MakePacket(int packetType, byte[] data)
        {
            // Null data is sent as an empty body. The header then carries length 0 and the packet
            // is 12 bytes, which PacketFiller handles through its null-data mode.
            int dataLength = data != null ? data.Length : 0;
            byte[] packetHeader = MakePacketHeader(packetType, dataLength);
            byte[] packetTail = MakePacketTail();

            // Example: 3 data bytes give 3 + 10 + 2 = 15 bytes, with the tail copied to offsets 13
            // and 14.
            int packetLength = dataLength + packetHeader.Length + packetTail.Length;
            byte[] packetData = new byte[packetLength];

            Buffer.BlockCopy(packetHeader, 0, packetData, 0, packetHeader.Length);

            if (data != null)
            {
                Buffer.BlockCopy(data, 0, packetData, packetHeader.Length, data.Length);
            }

            Buffer.BlockCopy(packetTail, 0, packetData, packetLength - packetTail.Length, packetTail.Length);

            _packedData = packetData;

            return true;
        }

        /// <summary>
        /// Returns null until MakePacket has run.
        /// </summary>
        public byte[] GetPacketData()
        {
            return _packedData;
        }


        // packet format
        // packetHeader = "NY" (2 bytes) + packetType (4 bytes) + dataLen (4 bytes)
        // packetData
        // packetTail = "NY" (2 bytes)
        byte[] MakePacketHeader(int packetType, int dataLen)
        {
            byte[] packetHeader = new byte[10];
            packetHeader[0] = (byte)'N';
            packetHeader[1] = (byte)'Y';

            Buffer.BlockCopy(BitConverter.GetBytes(packetType), 0, packetHeader, 2, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(dataLen), 0, packetHeader, 6, 4);

            return packetHeader;
        }

        byte[] MakePacketTail()
        {
            return new byte[2] { (byte)'N', (byte)'Y' };
        }
    }
}
