/*
 * Wraps one TCP socket as a connection that sends and receives whole packets, either opened by
 * Connect or adopted from a socket that is already connected. Outgoing payloads are framed by
 * PacketMaker and written in one Send. Incoming packets are rebuilt by a PacketFiller, which says
 * how many bytes it needs next; RecvData blocks until exactly that many arrive. The connection
 * state lives in _socket and _isConnected. A socket failure, a remote close or a framing error
 * calls Close, which resets both fields, so later calls see the connection as closed.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using MelviRix.Log;

namespace MelviRix.Osci.SimplenessComm
{
    public class CommConnection
    {
        /// <summary>
        /// 2097152 bytes is 2 * 1024 * 1024, i.e. 2 MiB.
        /// </summary>
        public static readonly int MAX_DATA_LEN = 2097152;

        public CommConnection()
        {
            _socket = null;
            _isConnected = false;
        }

        /// <summary>
        /// A null socket leaves both fields at their defaults, so the instance behaves as not
        /// connected.
        /// </summary>
        public CommConnection(Socket socket)
        {
            if (socket != null)
            {
                _socket = socket;
                _isConnected = true;
            }
        }

        /// <summary>
        /// Does nothing while a socket exists and returns the current state, so calling it on an
        /// open connection returns true without reconnecting.
        /// </summary>
        public bool Connect(string host, UInt16 port)
        {
            if (!_isConnected && _socket == null)
            {
                try
                {
                    IPAddress[] ipList = Dns.GetHostAddresses(host);
                    IPAddress ip = null;

                    // Only the first IPv4 address from DNS is used; IPv6 results are skipped.
                    foreach (IPAddress ipT in ipList)
                    {
                        if (ipT.AddressFamily == AddressFamily.InterNetwork)
                        {
                            ip = ipT;
                            break;
                        }
                    }

                    IPEndPoint ipep = new IPEndPoint(ip, port);
                    _socket = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                    try
                    {
                        _socket.Connect(ipep);
                        _isConnected = true;
                        // The 10000 ms timeouts are set only after a successful connect, so
                        // blocking Send and Receive calls fail after 10 seconds instead of
                        // hanging.
                        _socket.SendTimeout = 10000;
                        _socket.ReceiveTimeout = 10000;
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Connect to {0}:{1} succeed, socket: {2}.", host, port, _socket.Handle));
                    }
                    catch (SocketException se)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Connect to {0}:{1} failed.", host, port));
                        LogWriter.Instance.WriteToLog(se);
                    }
                    catch (Exception e)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Connect to {0}:{1} failed.", host, port));
                        LogWriter.Instance.WriteToLog(e);
                    }

                    // Dropping the failed socket makes the `_socket == null` guard pass again, so
                    // a later Connect can retry.
                    if (!_isConnected)
                    {
                        _socket = null;
                    }
                }
                catch (Exception e)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Connect to {0}:{1} function execute failed.", host, port));
                    LogWriter.Instance.WriteToLog(e);
                }
            }

            return _isConnected;
        }
        public bool IsConnected()
        {
            return _isConnected;
        }
        /// <summary>
        /// Always returns true; on a connection that is already closed it does nothing.
        /// </summary>
        public bool Close()
        {
            if (_isConnected && _socket != null)
            {
                try
                {
                    // Shutdown of both directions is tried first, and its failure is only logged,
                    // because the finally block must still close the socket and reset the state.
                    _socket.Shutdown(SocketShutdown.Both);
                }
                catch (Exception e)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Shutdown connection's socket {0} failed.", _socket.Handle));
                    LogWriter.Instance.WriteToLog(e);
                }
                finally
                {
                    // The endpoints are logged before Close, while the socket still has them.
                    WriteClosedLog(_socket);
                    _socket.Close();
                    _isConnected = false;
                    _socket = null;
                }
            }

            return true;
        }

        /// <summary>
        /// Succeeds only when connected, the packet could be built, and Send reports that every
        /// byte of the framed buffer was written.
        /// </summary>
        public bool SendPacket(int packetType, byte[] data)
        {
            bool isSucceed = false;

            if (IsConnected())
            {
                PacketMaker pm = new PacketMaker();
                if (pm.MakePacket(packetType, data))
                {
                    byte[] rawBuf = pm.GetPacketData();
                    try
                    {
                        isSucceed = _socket.Send(rawBuf) == rawBuf.Length;
                    }
                    catch (SocketException se)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Socket {0} send packet failed.", _socket.Handle));
                        LogWriter.Instance.WriteToLog(se);
                        // Socket errors and a disposed socket close the connection; any other
                        // exception below is only logged and leaves the connection open.
                        OnTransferError();
                    }
                    catch (ObjectDisposedException ode)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Socket {0} send packet failed.", _socket.Handle));
                        LogWriter.Instance.WriteToLog(ode);
                        OnTransferError();
                    }
                    catch (Exception e)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Socket {0} send packet failed.", _socket.Handle));
                        LogWriter.Instance.WriteToLog(e);
                    }
                }
            }

            return isSucceed;
        }
        /// <summary>
        /// Socket.Poll with SelectRead also returns true when the peer has closed, and the next
        /// receive then reads 0 bytes, which RecvData treats as a remote close. 0 microseconds
        /// checks without waiting.
        /// </summary>
        public bool HasIncomingData(int waitMicroSeconds = 0)
        {
            bool hasData = false;

            if (_isConnected)
            {
                hasData = _socket.Poll(waitMicroSeconds, SelectMode.SelectRead);
            }

            return hasData;
        }
        /// <summary>
        /// Each loop pass reads exactly the byte count the filler asks for next (for example a
        /// fixed header, then the body length that header gives). The result always comes from
        /// GetReceivedPacket, so a read that stops early yields whatever the filler reports for an
        /// incomplete packet.
        /// </summary>
        public bool RecvPacket(out int packetType, out byte[] data)
        {
            packetType = 0;
            data = null;

            PacketFiller filler = new PacketFiller();

            while (!filler.IsCompleted())
            {
                int desiredLen = filler.GetNextDesiredDataLength();
                byte[] recvBuf = new byte[desiredLen];

                if (!RecvData(recvBuf, desiredLen))
                {
                    break;
                }

                // Data that the filler rejects means the stream is out of step with the framing,
                // so the connection is closed instead of reading on.
                if (!filler.AppendData(recvBuf, desiredLen))
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Connection of socket {0} recv packet data format error.", _socket.Handle));
                    OnTransferError();
                    break;
                }
            }

            return filler.GetReceivedPacket(out packetType, out data);
        }
        /// <summary>
        /// Request/response exchange: the reply is read only if the send succeeded, and the out
        /// values stay 0 and null otherwise.
        /// </summary>
        public bool SendAndRecvPacket(int packetType, byte[] data, out int ackPacketType, out byte[] ackData)
        {
            ackPacketType = 0;
            ackData = null;

            bool isSucceed = SendPacket(packetType, data);
            if (isSucceed)
            {
                isSucceed = RecvPacket(out ackPacketType, out ackData);
                if (!isSucceed)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Recv data failed after send packet type: {0}.", packetType));
                }
            }

            return isSucceed;
        }

        /// <summary>
        /// Receive may return fewer bytes than asked, so the loop keeps advancing the offset until
        /// the buffer holds desiredLen bytes. Returns false on any shortfall.
        /// </summary>
        private bool RecvData(byte[] recvBuf, int desiredLen)
        {
            int recvedLen = 0;
            while (recvedLen < desiredLen)
            {
                // Covers a socket that was closed before this call or by an earlier step, since
                // Close sets _socket to null.
                if (_socket == null)
                {
                    break;
                }
                try
                {
                    int recved = _socket.Receive(recvBuf, recvedLen, desiredLen - recvedLen, SocketFlags.None);
                    if (recved != 0)
                    {
                        recvedLen += recved;
                    }
                    else
                    {
                        // A return of 0 from Receive means the peer shut down its side, so the
                        // connection is closed and the partial read fails.
                        OnRemoteClosed();
                        break;
                    }
                }
                catch (SocketException se)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Connection of socket {0} recv data failed.", _socket.Handle));
                    LogWriter.Instance.WriteToLog(se);
                    OnTransferError();
                    break;
                }
                catch (ObjectDisposedException ode)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Connection of socket {0} recv data failed.", _socket.Handle));
                    LogWriter.Instance.WriteToLog(ode);
                    OnTransferError();
                    break;
                }
                catch (Exception e)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Connection of socket {0} recv data failed.", _socket.Handle));
                    LogWriter.Instance.WriteToLog(e);
                }
            }
            return (recvedLen == desiredLen);
        }
        private void OnTransferError()
        {
            Close();
        }
        private void OnRemoteClosed()
        {
            Close();
        }
        /// <summary>
        /// Reading the endpoints can throw on a socket in a bad state; the empty catch keeps this
        /// logging from stopping Close.
        /// </summary>
        private void WriteClosedLog(Socket socket)
        {
            try
            {
                IPEndPoint localEp = socket.LocalEndPoint as IPEndPoint;
                IPEndPoint remoteEp = socket.RemoteEndPoint as IPEndPoint;
                if ((localEp != null) && (remoteEp != null))
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Connection closed, local: {0}:{1}, remote: {2}:{3}.", localEp.Address.ToString(), localEp.Port, remoteEp.Address.ToString(), remoteEp.Port));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Set and cleared together with _isConnected; while connected it is never null.
        /// </summary>
        private Socket _socket;
        private bool _isConnected;
    }
}
