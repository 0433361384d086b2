// Stands in for the M2Mqtt library: uPLibrary.Networking.M2Mqtt.MqttClient, an MQTT 3.1/3.1.1 client over
// plain TCP with the members the drivers call (Connect, Subscribe, Publish at QoS 0, Disconnect, the
// publish-received event). No TLS: a secure client is refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

using uPLibrary.Networking.M2Mqtt.Messages;

namespace uPLibrary.Networking.M2Mqtt
{
    public class MqttClient
    {
        public delegate void MqttMsgPublishEventHandler(object sender, MqttMsgPublishEventArgs e);

        /// <summary>
        /// Raised on the receiving thread for every PUBLISH of a subscribed topic.
        /// </summary>
        public event MqttMsgPublishEventHandler MqttMsgPublishReceived;

        private const int KeepAlivePeriod = 60;
        private const int Timeout = 30000;

        private readonly string brokerHostName;
        private readonly int brokerPort;
        private TcpClient tcp;
        private NetworkStream stream;
        private readonly object writeLock = new object();
        private Timer keepAliveTimer;
        private ushort messageId;
        private readonly HashSet<ushort> subAcks = new HashSet<ushort>();

        public MqttClient(string brokerHostName, int brokerPort, bool secure, X509Certificate caCert, X509Certificate clientCert, MqttSslProtocols sslProtocol)
        {
            // A secure client throws NotSupportedException in this stub, unlike M2Mqtt, which
            // opens the connection over SSL/TLS with the given certificates and protocol.
            if (secure)
            {
                throw new NotSupportedException("This M2Mqtt replacement has no TLS.");
            }
            this.brokerHostName = brokerHostName;
            this.brokerPort = brokerPort;
            ProtocolVersion = MqttProtocolVersion.Version_3_1_1;
        }

        public bool IsConnected { get; private set; }

        public MqttProtocolVersion ProtocolVersion { get; set; }

        public byte Connect(string clientId)
        {
            return Connect(clientId, null, null);
        }

        /// <summary>
        /// Opens the connection with a clean session and a 60 s keep-alive, and returns the CONNACK
        /// return code (0 = accepted). A refused or unreachable broker throws.
        /// </summary>
        public byte Connect(string clientId, string username, string password)
        {
            tcp = new TcpClient();
            tcp.Connect(brokerHostName, brokerPort);
            stream = tcp.GetStream();

            var body = new MemoryStream();
            bool v31 = ProtocolVersion == MqttProtocolVersion.Version_3_1;
            WriteString(body, v31 ? "MQIsdp" : "MQTT");
            body.WriteByte((byte)ProtocolVersion);
            // Clean session (0x02), user name (0x80) and password (0x40) when given.
            body.WriteByte((byte)(0x02 | (username != null ? 0x80 : 0) | (password != null ? 0x40 : 0)));
            WriteUInt16(body, KeepAlivePeriod);
            WriteString(body, clientId);
            if (username != null)
            {
                WriteString(body, username);
            }
            if (password != null)
            {
                WriteString(body, password);
            }
            Send(0x10, body);

            tcp.ReceiveTimeout = Timeout;
            byte header;
            byte[] connack = ReadPacket(out header);
            tcp.ReceiveTimeout = 0;
            if ((header >> 4) != 2 || connack.Length < 2)
            {
                Close();
                throw new IOException("The broker did not answer CONNECT with CONNACK.");
            }
            if (connack[1] != 0)
            {
                Close();
                return connack[1];
            }

            IsConnected = true;
            new Thread(ReceiveThread) { IsBackground = true, Name = "MqttClient receive" }.Start();
            // The timer sends PINGREQ every 60 s whatever other traffic flows, and no PINGRESP is
            // checked. M2Mqtt pings only after the link has been idle for the keep-alive period.
            keepAliveTimer = new Timer(_ => Ping(), null, KeepAlivePeriod * 1000, KeepAlivePeriod * 1000);
            return 0;
        }

        /// <summary>
        /// Subscribes the topics at the given QoS levels and waits for the broker's SUBACK.
        /// </summary>
        public ushort Subscribe(string[] topics, byte[] qosLevels)
        {
            ushort id = NextMessageId();
            var body = new MemoryStream();
            WriteUInt16(body, id);
            for (int i = 0; i < topics.Length; i++)
            {
                WriteString(body, topics[i]);
                body.WriteByte(qosLevels[i]);
            }
            lock (subAcks)
            {
                Send(0x82, body);
                DateTime end = DateTime.Now.AddMilliseconds(Timeout);
                while (!subAcks.Remove(id))
                {
                    if (!IsConnected || DateTime.Now >= end)
                    {
                        throw new IOException("The broker did not answer SUBSCRIBE with SUBACK.");
                    }
                    Monitor.Wait(subAcks, 100);
                }
            }
            return id;
        }

        /// <summary>
        /// Publishes at QoS 0 without retain; returns the message id given to the message.
        /// </summary>
        public ushort Publish(string topic, byte[] message)
        {
            ushort id = NextMessageId();
            var body = new MemoryStream();
            WriteString(body, topic);
            body.Write(message, 0, message.Length);
            Send(0x30, body);
            return id;
        }

        public void Disconnect()
        {
            try
            {
                Send(0xE0, new MemoryStream());
            }
            finally
            {
                Close();
            }
        }

        private void Close()
        {
            IsConnected = false;
            if (keepAliveTimer != null)
            {
                keepAliveTimer.Dispose();
            }
            tcp.Close();
        }

        private void Ping()
        {
            try
            {
                Send(0xC0, new MemoryStream());
            }
            catch (Exception)
            {
                // The receiving thread sees the broken link and marks the client disconnected.
            }
        }

        private void ReceiveThread()
        {
            try
            {
                while (IsConnected)
                {
                    byte header;
                    byte[] body = ReadPacket(out header);
                    switch (header >> 4)
                    {
                        case 3:
                            // Handlers run on this receiving thread in the stub, so a slow handler
                            // delays SUBACKs and later packets. M2Mqtt raises its events from a
                            // separate dispatch thread.
                            OnPublish(header, body);
                            break;
                        case 9:
                            lock (subAcks)
                            {
                                subAcks.Add((ushort)((body[0] << 8) | body[1]));
                                Monitor.PulseAll(subAcks);
                            }
                            break;
                    }
                }
            }
            catch (Exception)
            {
                // The link closed (by Disconnect or by the broker).
            }
            IsConnected = false;
        }

        private void OnPublish(byte header, byte[] body)
        {
            int topicLength = (body[0] << 8) | body[1];
            string topic = Encoding.UTF8.GetString(body, 2, topicLength);
            int pos = 2 + topicLength;
            byte qos = (byte)((header >> 1) & 0x03);
            // Only QoS 1 is acknowledged. A QoS 2 message gets no PUBREC in this stub, whereas
            // M2Mqtt completes the QoS 2 exchange with the broker.
            if (qos > 0)
            {
                // A QoS 1 message is acknowledged with PUBACK; the drivers subscribe at QoS 0 only.
                if (qos == 1)
                {
                    var ack = new MemoryStream();
                    ack.Write(body, pos, 2);
                    Send(0x40, ack);
                }
                pos += 2;
            }
            byte[] message = new byte[body.Length - pos];
            Array.Copy(body, pos, message, 0, message.Length);
            MqttMsgPublishReceived?.Invoke(this, new MqttMsgPublishEventArgs(topic, message, (header & 0x08) != 0, qos, (header & 0x01) != 0));
        }

        private ushort NextMessageId()
        {
            // Message ids run 1..65535; 0 is not a valid id.
            lock (writeLock)
            {
                messageId = (ushort)(messageId % ushort.MaxValue + 1);
                return messageId;
            }
        }

        private void Send(byte header, MemoryStream body)
        {
            var packet = new MemoryStream();
            packet.WriteByte(header);
            // Remaining length: 7 bits a byte, low bits first, high bit set while more follow.
            long length = body.Length;
            do
            {
                byte b = (byte)(length % 128);
                length /= 128;
                packet.WriteByte(length > 0 ? (byte)(b | 0x80) : b);
            }
            while (length > 0);
            body.WriteTo(packet);
            lock (writeLock)
            {
                packet.WriteTo(stream);
            }
        }

        private byte[] ReadPacket(out byte header)
        {
            header = ReadBytes(1)[0];
            int length = 0;
            int shift = 0;
            byte b;
            do
            {
                b = ReadBytes(1)[0];
                length |= (b & 0x7F) << shift;
                shift += 7;
            }
            while ((b & 0x80) != 0);
            return ReadBytes(length);
        }

        private byte[] ReadBytes(int count)
        {
            byte[] buf = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buf, read, count - read);
                if (n <= 0)
                {
                    throw new IOException("The broker closed the connection.");
                }
                read += n;
            }
            return buf;
        }

        private static void WriteString(MemoryStream body, string s)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(s);
            WriteUInt16(body, bytes.Length);
            body.Write(bytes, 0, bytes.Length);
        }

        private static void WriteUInt16(MemoryStream body, int value)
        {
            body.WriteByte((byte)(value >> 8));
            body.WriteByte((byte)value);
        }
    }
}
