/*
 * ProxyClient wraps the IProxy channel and hides the device handle. It stores the handle from a
 * successful MX100 or DA100 open and passes it into each later call. ProxyExecutor keeps one
 * ProxyClient built from a NET.TCP endpoint and runs caller actions against it. When an action
 * throws, the executor drops the client, raises FatalErrorEvent and logs, and the next Execute
 * rebuilds the client from the last address that opened successfully. Callers call Open once, then
 * Execute for each piece of work, and Close at the end.
 */
using MelviRix.Log;
using System;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace MelviRix.Proxy
{
    //*********************************************************
    ///　WCF通信に関するクラス
    //*********************************************************
    public class ProxyClient : ClientBase<IProxy>, IDisposable
    {
        /// <summary>
        /// One handle slot shared by the MX100 and DA100 calls: it is 0 until an open succeeds, and
        /// a successful open of either device replaces it.
        /// </summary>
        private Int32 handler;
        //コンストラクタ
        public ProxyClient()
        {
        }

        /// <summary>
        /// Uses the configured endpoint named ProxyService at the given address, with both binding
        /// timeouts set to 10 seconds.
        /// </summary>
        public ProxyClient(string uri)
            : base("ProxyService", uri)
        {
            Endpoint.Binding.SendTimeout = new TimeSpan(0, 0, 10);
            Endpoint.Binding.ReceiveTimeout = new TimeSpan(0, 0, 10);
        }

        /// <summary>
        /// The constructor ProxyExecutor uses; the same 10-second timeouts are applied to the
        /// endpoint's binding.
        /// </summary>
        public ProxyClient(System.ServiceModel.Description.ServiceEndpoint endpoint)
            : base(endpoint)
        {
            Endpoint.Binding.SendTimeout = new TimeSpan(0, 0, 10);
            Endpoint.Binding.ReceiveTimeout = new TimeSpan(0, 0, 10);
        }

        /// <summary>
        /// Counts as opened only when the handle is positive and errCode is 0; a failed open leaves
        /// the previous handle in place.
        /// </summary>
        public bool openMX100(string address, out int errCode)
        {
            int h = Channel.openMX100(address, out errCode);
            bool ok = (h > 0 && errCode == 0);
            if (ok)
            {
                handler = h;
            }
            return ok;
        }

        public int closeMX100()
        {
            // Sends the stored handle; before any successful open that handle is 0.
            return Channel.closeMX100(handler);
        }

        public int measStartMX100()
        {
            return Channel.measStartMX100(handler);
        }

        public int measStopMX100()
        {
            return Channel.measStopMX100(handler);
        }

        public int toUnitSerialMX100(out String serialNo)
        {
            return Channel.toUnitSerialMX100(handler, out serialNo);
        }

        public int statusFIFOIntervalMX100(int fifoNo)
        {
            return Channel.statusFIFOIntervalMX100(handler, fifoNo);
        }

        public int moduleTypeMX100(int moduleNo)
        {
            return Channel.moduleTypeMX100(handler, moduleNo);
        }

        public int moduleChNumMX100(int moduleNo)
        {
            return Channel.moduleChNumMX100(handler, moduleNo);
        }

        public int GetChannelInfo(int chNo, out Int32 deciPos, out double rangeMin, out double rangeMax, out double min, out double max, out String tagNo, out String tagComment, out String unit)
        {
            return Channel.GetChannelInfoMX100(handler, chNo, out deciPos, out rangeMin, out rangeMax, out min, out max, out tagNo, out tagComment, out unit);
        }

        public int measInstChMX100()
        {
            return Channel.measInstChMX100(handler);
        }

        public void measGetDataMX100(int chNo, out double value, out int valid, out int status)
        {
            Channel.measGetDataMX100(handler, chNo, out value, out valid, out status);
        }

        //
        // DA100
        //
        public bool openDA100(string address, out int errCode)
        {
            // Same success rule as openMX100, writing into the same handle slot.
            int h = Channel.openDA100(address, out errCode);
            bool ok = (h > 0 && errCode == 0);
            if (ok)
            {
                handler = h;
            }
            return ok;
        }

        public int closeDA100()
        {
            return Channel.closeDA100(handler);
        }

        public double unitIntervalDA100()
        {
            return Channel.unitIntervalDA100(handler);
        }

        public int unitValidDA100(int unitNo)
        {
            return Channel.unitValidDA100(handler, unitNo);
        }

        public int moduleCodeDA100(int unitNo, int moduleNo)
        {
            return Channel.moduleCodeDA100(handler, unitNo, moduleNo);
        }

        public int channelStatusDA100(int chType, int chNo)
        {
            return Channel.channelStatusDA100(handler, chType, chNo);
        }

        public int toChannelUnitDA100(int chType, int chNo, out String unit)
        {
            return Channel.toChannelUnitDA100(handler, chType, chNo, out unit);
        }

        public int channelPointDA100(int chType, int chNo)
        {
            return Channel.channelPointDA100(handler, chType, chNo);
        }

        public int measInstChDA100(int chType)
        {
            return Channel.measInstChDA100(handler, chType);
        }

        public void measGetDataDA100(int chType, int chNo, out double value, out int status)
        {
            Channel.measGetDataDA100(handler, chType, chNo, out value, out status);
        }

        //
        // TM500
        //
        public bool TMOpen(String host, int commType = 8)
        {
            // Passed straight through; the TM500 calls never use the stored handle.
            return Channel.TMOpen(host, commType);
        }

        public void TMClose()
        {
            Channel.TMClose();
        }

        public bool TMReceiveBlockData(out Byte[] buf, int trimTailSize = 0, int batchDataSize = 2048)
        {
            return Channel.TMReceiveBlockData(out buf, trimTailSize, batchDataSize);
        }

        public bool TMReceive(out String buf)
        {
            return Channel.TMReceive(out buf);
        }

        public bool TMSend(String msg)
        {
            return Channel.TMSend(msg);
        }
    }

    //*********************************************************
    ///　Proxy実行担当クラス
    //*********************************************************
    public class ProxyExecutor
    {
        /// <summary>
        /// Null before Open, after an action fails, and after Close; Execute rebuilds it on demand.
        /// </summary>
        ProxyClient client = null;
        /// <summary>
        /// Address of the last successful Open, which Execute uses to rebuild the client.
        /// </summary>
        String serverUri = "";
        /// <summary>
        /// Raised with null sender and arguments each time Execute catches an exception.
        /// </summary>
        public EventHandler FatalErrorEvent;

        /// <summary>
        /// Reuses the existing client when the address is unchanged and otherwise builds a new one.
        /// Returns true once a client is ready; any exception clears the client, logs and returns
        /// false, and serverUri keeps its previous value.
        /// </summary>
        public bool Open(String uri)
        {
            bool result = false;

            try
            {
                if (client == null || uri != serverUri)
                {
                    // endpointを作る
                    System.ServiceModel.Description.ContractDescription cd = System.ServiceModel.Description.ContractDescription.GetContract(typeof(IProxy));
 
                    // The binding settings are read from the configuration entry named
                    // TestServiceTcpBinding; a failure there ends in the catch below.
                    System.ServiceModel.NetTcpBinding wb = new System.ServiceModel.NetTcpBinding("TestServiceTcpBinding");
                    
                    System.ServiceModel.EndpointAddress ea = new System.ServiceModel.EndpointAddress(uri);

                    System.ServiceModel.Description.ServiceEndpoint sep = new System.ServiceModel.Description.ServiceEndpoint(cd, wb, ea);
                    client = new ProxyClient(sep);
                    serverUri = uri;
                }
                result = true;
            }
            catch (Exception e)
            {
                client = null;
                LogWriter.Instance.WriteToLog(EventLogEntryType.FailureAudit, string.Format("WCF connection error happened. Exception:{0}", e.Message));
            }
            return result;
        }

        public bool Execute(Action<ProxyClient> act)
        {
            bool result = false;

            try
            {
                // Lazy reconnect after an earlier failure cleared the client; if Open fails here
                // it logs on its own, result stays false and FatalErrorEvent is not raised.
                if (client == null && serverUri.Length > 0)
                {
                    Open(serverUri);
                }
                if (client != null)
                {
                    // The action runs on the calling thread; result becomes true only if it
                    // returns without throwing.
                    act(client);
                    result = true;
                }
            }
            catch (CommunicationException e)
            {
                if (client != null)
                {
                    // Abort rather than Close, since closing a faulted channel would throw again.
                    client.Abort();
                }
                client = null;
                OnFatalError(act.Method.Name);
                LogWriter.Instance.WriteToLog(EventLogEntryType.FailureAudit, string.Format("WCF communication error happened. Exception:{0}", e.Message));
            }
            catch (TimeoutException e)
            {
                if (client != null)
                {
                    client.Abort();
                }
                client = null;
                OnFatalError(act.Method.Name);
                LogWriter.Instance.WriteToLog(EventLogEntryType.FailureAudit, string.Format("WCF timeout happened. Exception:{0}", e.Message));
            }
            catch (Exception e)
            {
                // Any other exception, including one thrown by the action's own code, also drops
                // the client, so the next Execute reconnects.
                client = null;
                OnFatalError(act.Method.Name);
                LogWriter.Instance.WriteToLog(EventLogEntryType.FailureAudit, string.Format("WCF error happened. Exception:{0}", e.Message));
            }
            return result;
        }

        /// <summary>
        /// Closes gracefully when it can; a communication failure or timeout during Close falls
        /// back to Abort, and the client is null afterwards in every case.
        /// </summary>
        public void Close()
        {
            try
            {
                if (client != null)
                {
                    client.Close();
                }
                client = null;
            }
            catch (CommunicationException e)
            {
                client.Abort();
                client = null;
                LogWriter.Instance.WriteToLog(EventLogEntryType.FailureAudit, string.Format("WCF communication error happened. Exception:{0}", e.Message));
            }
            catch (TimeoutException e)
            {
                client.Abort();
                client = null;
                LogWriter.Instance.WriteToLog(EventLogEntryType.FailureAudit, string.Format("WCF timeout happened. Exception:{0}", e.Message));
            }
            catch (Exception e)
            {
                client = null;
                LogWriter.Instance.WriteToLog(EventLogEntryType.FailureAudit, string.Format("WCF error happened. Exception:{0}", e.Message));
            }
        }
        /// <summary>
        /// Called from each of Execute's three catch blocks; does nothing when no handler is
        /// attached.
        /// </summary>
        private void OnFatalError(string actionName = "")
        {
            if (FatalErrorEvent != null)
            {
                FatalErrorEvent(null, null);
            }
        }
    }
}
