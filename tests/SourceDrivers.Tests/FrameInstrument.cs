using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;

using Modbus.Utility;

namespace SourceDrivers.Tests
{
    /// <summary>
    /// The 3CTest RSG binary protocol: 0x7E-framed, 0x7D-escaped 15-byte packets of five zero
    /// bytes, a big-endian command word (bit 1: query), a 4-byte parameter and a CRC-16. A set
    /// stores the parameter under its command word, a query is answered with the stored one;
    /// command 13 enters remote control and 14 leaves it (query 13 reads it).
    /// </summary>
    public class FrameInstrument : FakeInstrument
    {
        public const int Remote = 13 << 24;

        public Dictionary<int, byte[]> Settings { get; } = new Dictionary<int, byte[]>();

        public static int Word(int l1, int l2, int l3, int l4, int l5 = 0)
        {
            return (l1 << 24) | (l2 << 18) | (l3 << 14) | (l4 << 10) | (l5 << 6);
        }

        protected override void Serve(Stream stream)
        {
            var frame = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                if (b != 0x7E)
                {
                    frame.Add((byte)b);
                    continue;
                }
                if (frame.Count > 0)
                {
                    Answer(stream, Unescape(frame));
                }
                frame.Clear();
            }
        }

        private void Answer(Stream stream, byte[] packet)
        {
            // The driver sends the CRC low byte first.
            byte[] crc = ModbusUtility.CalculateCrc(packet.Take(13).ToArray());
            if (packet.Length != 15 || crc[0] != packet[13] || crc[1] != packet[14])
            {
                return;
            }
            int word = (packet[5] << 24) | (packet[6] << 16) | (packet[7] << 8) | packet[8];
            int key = word & ~0x02;
            byte[] param = packet.Skip(9).Take(4).ToArray();
            lock (Settings)
            {
                if ((word & 0x02) == 0)
                {
                    if (key == Remote || key == 14 << 24)
                    {
                        Settings[Remote] = BitConverter.GetBytes(key == Remote ? 1 : 0);
                    }
                    else
                    {
                        Settings[key] = param;
                    }
                    return;
                }
                byte[] value;
                param = Settings.TryGetValue(key, out value) ? value : new byte[4];
            }
            byte[] reply = packet.Take(9).Concat(param).ToArray();
            crc = ModbusUtility.CalculateCrc(reply);
            // The driver checks the reply's CRC high byte first.
            reply = reply.Concat(new[] { crc[1], crc[0] }).ToArray();
            var framed = new List<byte>() { 0x7E };
            foreach (byte x in reply)
            {
                if (x == 0x7E || x == 0x7D)
                {
                    framed.Add(0x7D);
                    framed.Add((byte)(x ^ 0x20));
                }
                else
                {
                    framed.Add(x);
                }
            }
            framed.Add(0x7E);
            stream.Write(framed.ToArray(), 0, framed.Count);
        }

        private static byte[] Unescape(List<byte> frame)
        {
            var packet = new List<byte>();
            for (int i = 0; i < frame.Count; i++)
            {
                packet.Add(frame[i] == 0x7D && i + 1 < frame.Count ? (byte)(frame[++i] ^ 0x20) : frame[i]);
            }
            return packet.ToArray();
        }
    }
}
