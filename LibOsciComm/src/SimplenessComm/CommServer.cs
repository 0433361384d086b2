/*
 * Runs a TCP listener on a background task and turns each accepted socket into a CommConnection,
 * which it hands to NewConnectionHandler. StartServe binds, listens and starts the accept loop.
 * StopServe cancels the loop, waits for it to end, and only then closes the listening socket, so
 * the loop never polls a closed socket. The loop polls every 20 ms, so a stop request is seen
 * within about one poll interval.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MelviRix.Log;

namespace MelviRix.Osci.SimplenessComm
{
    public class CommServer
    {
        public CommServer(string host, UInt16 port)
        {
            _host = host;
            _port = port;
        }

        /// <summary>
        /// Runs on the accept task's thread and blocks the accept loop until it returns, so a slow
        /// handler delays the next accept.
        /// </summary>
        public Action<CommConnection> NewConnectionHandler { get; set; }

        /// <summary>
        /// Repeated calls while already serving do nothing and return true.
        /// </summary>
        public bool StartServe()
        {
            if (!_started)
            {

                try
                {
                    IPAddress ip = null;

                    if (_host != "0.0.0.0")
                    {
                        IPAddress[] ipList = Dns.GetHostAddresses(_host);
                        foreach (IPAddress ipT in ipList)
                        {
                            if (ipT.AddressFamily == AddressFamily.InterNetwork)
                            {
                                ip = ipT;
                                break;
                            }
                        }
                    }
                    else
                    {  
                        ip = IPAddress.Any;
                    }

                    IPEndPoint ipep = new IPEndPoint(ip, _port);
                    _socket = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                    try
                    {
                        _socket.Bind(ipep);
                        _socket.SendTimeout = 10000;
                        _socket.ReceiveTimeout = 10000;
                        // Up to 5 pending connections can queue before the accept loop takes them.
                        _socket.Listen(5);
                        _cancellationTokenSource = new CancellationTokenSource();
                        _acceptTask = Task.Factory.StartNew(() => { AcceptConnectionProcess(_cancellationTokenSource.Token); });
                        _started = true;
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Serve at {0}:{1} succeed, socket: {2}.", _host, _port, _socket.Handle));
                    }
                    catch (SocketException se)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Serve at {0}:{1} failed.", _host, _port));
                        LogWriter.Instance.WriteToLog(se);
                    }
                    catch (Exception e)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Serve at {0}:{1} failed.", _host, _port));
                        LogWriter.Instance.WriteToLog(e);
                    }

                    // On a failed bind or listen the socket is dropped, so StartServe can be
                    // called again.
                    if (!_started)
                    {
                        _socket = null;
                    }
                }
                catch (Exception e)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Serve at {0}:{1} function execute failed.", _host, _port));
                    LogWriter.Instance.WriteToLog(e);
                }
            }

            return _started;
        }
        /// <summary>
        /// Does nothing unless serving. The cancellation and wait come first, so the accept loop
        /// has stopped before the socket it polls is closed.
        /// </summary>
        public void StopServe()
        {
            if (_started && _socket != null)
            {
                try
                {
                    _cancellationTokenSource.Cancel();
                    _acceptTask.Wait();
                }
                catch (Exception e)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Stop accept task failed, {0}:{1}.", _host, _port));
                    LogWriter.Instance.WriteToLog(e);
                }
                finally
                {
                    _cancellationTokenSource = null;
                    _acceptTask = null;
                }

                try
                {
                    _socket.Close();
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Serve at {0}:{1} stopped succeed.", _host, _port));
                }
                catch (Exception e)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Serve at {0}:{1} stop execute failed.", _host, _port));
                    LogWriter.Instance.WriteToLog(e);
                }
                finally
                {
                    _socket = null;
                    _started = false;
                }
            }
        }

        /// <summary>
        /// Accept is called only after a poll shows a pending connection, so it does not block, and
        /// the token is checked again after the poll so no connection is accepted once stop has
        /// been requested. The poll waits 20000 microseconds, which is 20 ms.
        /// </summary>
        private void AcceptConnectionProcess(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    if (_socket.Poll(20000, SelectMode.SelectRead) && !cancellationToken.IsCancellationRequested)
                    {
                        Socket acceptedSocket = _socket.Accept();
                        if (acceptedSocket != null)
                        {
                            IPEndPoint remoteEp = acceptedSocket.RemoteEndPoint as IPEndPoint;
                            if (remoteEp != null)
                            {
                                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Got connection from {0}:{1}.", remoteEp.Address , remoteEp.Port));
                            }
                            CommConnection connection = new CommConnection(acceptedSocket);
                            if (NewConnectionHandler != null)
                            {
                                NewConnectionHandler(connection);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Accept process failed, {0}:{1}.", _host, _port));
                    LogWriter.Instance.WriteToLog(e);
                }
            }
        }

        private string _host;
        private UInt16 _port;
        private Socket _socket;
        private object _lockObj = new object();
        /// <summary>
        /// True only between a successful StartServe and the next StopServe.
        /// </summary>
        private bool _started;
        private Task _acceptTask;
        private CancellationTokenSource _cancellationTokenSource;
    }
}
