/*
 * Runs each TMCTL operation of SyncTMCommBase in a separate proxy process. TMOpen starts that
 * process, connects the executor to it over net.tcp on localhost, and opens the instrument link
 * remotely; the other operations go through the same executor. A forwarded call succeeds only when
 * both Execute and the remote operation return true. TMClose and a failed TMOpen close the
 * executor and stop the process.
 */
using System;
using System.Diagnostics;

using MelviRix.Log;
using MelviRix.Proxy;
using EventLogEntryType = MelviRix.Log.EventLogEntryType;

namespace MelviRix.Driver
{
    /// <summary>
    /// IComm over TMCTL run inside the proxy process (Drivers\Proxy\ProxyProcess.exe, reached by
    /// WCF net.tcp through the TM operations of IProxy): GPIB and the TMCTL Ethernet link.
    /// </summary>
    public class SyncTMCommProxy : SyncTMCommBase
    {
        private ProxyExecutor executor = new ProxyExecutor();
        private ushort portNo = 0;
        private Process proxy = null;

        protected override bool TMOpen(string address, int wire)
        {
            // The && chain short-circuits: the executor is opened only after the proxy has
            // started, and the remote TMOpen on the next line runs only when both succeeded.
            bool result = ProxyHelper.StartProxy(out portNo, out proxy)
                && executor.Open(string.Format("net.tcp://localhost:{0}", portNo));
            bool opened = false;
            result = result && executor.Execute(p => { opened = p.TMOpen(address, wire); }) && opened;
            if (!result)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to open TMCTL in proxy. Param:{0}", address));
                StopProxy();
            }
            return result;
        }

        protected override void TMClose()
        {
            executor.Execute(p => p.TMClose());
            StopProxy();
        }

        protected override bool TMSend(string msg)
        {
            bool result = false;
            return executor.Execute(p => { result = p.TMSend(msg); }) && result;
        }

        protected override bool TMReceive(out string msg)
        {
            bool result = false;
            string s = "";
            // An out parameter cannot be captured by a lambda, so the lambda writes into locals.
            // msg and buf get those values after Execute, and keep the initial values if the
            // remote call did not run.
            bool ok = executor.Execute(p => { result = p.TMReceive(out s); }) && result;
            msg = s;
            return ok;
        }

        protected override bool TMReceiveBlockData(out byte[] buf, int trimTailSize, int batchDataSize)
        {
            bool result = false;
            byte[] b = null;
            bool ok = executor.Execute(p => { result = p.TMReceiveBlockData(out b, trimTailSize, batchDataSize); }) && result;
            buf = b;
            return ok;
        }

        private void StopProxy()
        {
            executor.Close();
            if (proxy != null)
            {
                ProxyHelper.StopProxy(portNo, proxy);
                // Cleared so that a later TMClose after a failed open does not stop the process a
                // second time.
                proxy = null;
            }
        }
    }
}
