// Stands in for NModbus4's Modbus.Device masters (ModbusMaster, ModbusSerialMaster, ModbusIpMaster):
// Modbus RTU, ASCII and TCP framing over a serial port or a TCP connection, for the read and write
// functions the drivers use. A slave's exception reply throws InvalidOperationException; a broken or
// silent link throws IOException/TimeoutException, as the library's own transports do.
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Modbus.Utility;

namespace Modbus.Device
{
    /// <summary>
    /// A Modbus master: builds request PDUs and parses the replies; the framing is the subclass's.
    /// </summary>
    public abstract class ModbusMaster : IDisposable
    {
        protected readonly Stream stream;
        private readonly IDisposable link;

        protected ModbusMaster(Stream stream, IDisposable link)
        {
            this.stream = stream;
            this.link = link;
        }

        /// <summary>
        /// numberOfPoints is not range-checked in this stub. NModbus4 throws ArgumentException for
        /// counts outside 1 to 2000 on coils and inputs, and outside 1 to 125 on registers.
        /// </summary>
        public bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadBits(slaveAddress, 1, startAddress, numberOfPoints);
        }

        public bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadBits(slaveAddress, 2, startAddress, numberOfPoints);
        }

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadWords(slaveAddress, 3, startAddress, numberOfPoints);
        }

        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadWords(slaveAddress, 4, startAddress, numberOfPoints);
        }

        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            byte[] pdu = new byte[6 + data.Length * 2];
            pdu[0] = 16;
            PutWord(pdu, 1, startAddress);
            PutWord(pdu, 3, (ushort)data.Length);
            pdu[5] = (byte)(data.Length * 2);
            for (int i = 0; i < data.Length; i++)
            {
                PutWord(pdu, 6 + i * 2, data[i]);
            }
            Transact(slaveAddress, pdu);
        }

        public void Dispose()
        {
            link?.Dispose();
        }

        private bool[] ReadBits(byte slave, byte function, ushort start, ushort count)
        {
            byte[] reply = Transact(slave, ReadRequest(function, start, count));
            return Enumerable.Range(0, count).Select(i => (reply[2 + i / 8] & (1 << (i % 8))) != 0).ToArray();
        }

        private ushort[] ReadWords(byte slave, byte function, ushort start, ushort count)
        {
            byte[] reply = Transact(slave, ReadRequest(function, start, count));
            return Enumerable.Range(0, count).Select(i => (ushort)((reply[2 + i * 2] << 8) | reply[3 + i * 2])).ToArray();
        }

        private static byte[] ReadRequest(byte function, ushort start, ushort count)
        {
            byte[] pdu = new byte[5];
            pdu[0] = function;
            PutWord(pdu, 1, start);
            PutWord(pdu, 3, count);
            return pdu;
        }

        private byte[] Transact(byte slave, byte[] pdu)
        {
            // The request goes out once with no retry, whereas NModbus4's transport retries a
            // failed transaction, three times by default.
            byte[] reply = SendReceive(slave, pdu);
            if ((reply[0] & 0x80) != 0)
            {
                // An exception reply throws InvalidOperationException in this stub, while NModbus4
                // throws its SlaveException carrying the function and exception codes.
                throw new InvalidOperationException(string.Format("Modbus slave {0} exception {1} on function {2}.", slave, reply.Length > 1 ? reply[1] : 0, pdu[0]));
            }
            if (reply[0] != pdu[0])
            {
                throw new IOException(string.Format("Modbus reply of function {0} to function {1}.", reply[0], pdu[0]));
            }
            return reply;
        }

        /// <summary>
        /// Sends one request PDU to the slave and returns the reply PDU (function code first).
        /// </summary>
        protected abstract byte[] SendReceive(byte slave, byte[] pdu);

        protected static void PutWord(byte[] buf, int offset, ushort value)
        {
            buf[offset] = (byte)(value >> 8);
            buf[offset + 1] = (byte)value;
        }

        protected byte[] ReadExactly(int count)
        {
            byte[] buf = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buf, read, count - read);
                if (n <= 0)
                {
                    throw new IOException("Modbus link closed.");
                }
                read += n;
            }
            return buf;
        }

        /// <summary>
        /// Length of the reply PDU after its function code and first byte, from those two bytes.
        /// </summary>
        protected static int RestOfPdu(byte function, byte first)
        {
            if ((function & 0x80) != 0)
            {
                return 0;
            }
            return function <= 4 ? first : 3;
        }
    }

    /// <summary>
    /// Modbus RTU (binary, CRC-16) or ASCII (':' hex LRC CRLF) framing, on a serial port or a socket.
    /// </summary>
    public class ModbusSerialMaster : ModbusMaster
    {
        private readonly bool ascii;

        private ModbusSerialMaster(Stream stream, IDisposable link, bool ascii) : base(stream, link)
        {
            this.ascii = ascii;
        }

        public static ModbusSerialMaster CreateRtu(SerialPort serialPort)
        {
            return new ModbusSerialMaster(serialPort.BaseStream, serialPort, false);
        }

        public static ModbusSerialMaster CreateAscii(SerialPort serialPort)
        {
            return new ModbusSerialMaster(serialPort.BaseStream, serialPort, true);
        }

        public static ModbusSerialMaster CreateRtu(TcpClient tcpClient)
        {
            return new ModbusSerialMaster(tcpClient.GetStream(), tcpClient, false);
        }

        public static ModbusSerialMaster CreateAscii(TcpClient tcpClient)
        {
            return new ModbusSerialMaster(tcpClient.GetStream(), tcpClient, true);
        }

        protected override byte[] SendReceive(byte slave, byte[] pdu)
        {
            byte[] frame = new[] { slave }.Concat(pdu).ToArray();
            return ascii ? AsciiTransact(frame) : RtuTransact(frame);
        }

        private byte[] RtuTransact(byte[] frame)
        {
            byte[] request = frame.Concat(ModbusUtility.CalculateCrc(frame)).ToArray();
            stream.Write(request, 0, request.Length);
            byte[] head = ReadExactly(3);
            byte[] reply = head.Concat(ReadExactly(RestOfPdu(head[1], head[2]) + 2)).ToArray();
            byte[] body = reply.Take(reply.Length - 2).ToArray();
            if (!ModbusUtility.CalculateCrc(body).SequenceEqual(reply.Skip(reply.Length - 2)))
            {
                throw new IOException("Modbus RTU reply with a wrong CRC.");
            }
            return body.Skip(1).ToArray();
        }

        private byte[] AsciiTransact(byte[] frame)
        {
            byte[] request = Encoding.ASCII.GetBytes(":" + Hex(frame) + Hex(new[] { Lrc(frame) }) + "\r\n");
            stream.Write(request, 0, request.Length);
            var line = new StringBuilder();
            int b;
            while ((b = ReadExactly(1)[0]) != '\n')
            {
                line.Append((char)b);
            }
            string text = line.ToString().Trim().TrimStart(':');
            byte[] reply = Enumerable.Range(0, text.Length / 2).Select(i => Convert.ToByte(text.Substring(i * 2, 2), 16)).ToArray();
            byte[] body = reply.Take(reply.Length - 1).ToArray();
            if (reply.Length < 3 || Lrc(body) != reply[reply.Length - 1])
            {
                throw new IOException("Modbus ASCII reply with a wrong LRC.");
            }
            return body.Skip(1).ToArray();
        }

        private static string Hex(byte[] bytes)
        {
            return string.Concat(bytes.Select(x => x.ToString("X2")));
        }

        private static byte Lrc(byte[] bytes)
        {
            return (byte)(-bytes.Sum(x => x));
        }
    }

    /// <summary>
    /// Modbus TCP: each request carries an MBAP header (transaction id, protocol 0, length, unit id).
    /// </summary>
    public class ModbusIpMaster : ModbusMaster
    {
        private ushort transactionId;

        private ModbusIpMaster(TcpClient tcpClient) : base(tcpClient.GetStream(), tcpClient)
        {
        }

        public static ModbusIpMaster CreateIp(TcpClient tcpClient)
        {
            return new ModbusIpMaster(tcpClient);
        }

        protected override byte[] SendReceive(byte slave, byte[] pdu)
        {
            byte[] request = new byte[7 + pdu.Length];
            PutWord(request, 0, ++transactionId);
            PutWord(request, 4, (ushort)(pdu.Length + 1));
            request[6] = slave;
            pdu.CopyTo(request, 7);
            stream.Write(request, 0, request.Length);
            while (true)
            {
                byte[] header = ReadExactly(7);
                int length = (header[4] << 8) | header[5];
                byte[] reply = ReadExactly(length - 1);
                // A late reply to an earlier request is dropped.
                if (((header[0] << 8) | header[1]) == transactionId)
                {
                    return reply;
                }
            }
        }
    }
}
