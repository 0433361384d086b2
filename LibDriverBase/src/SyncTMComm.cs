/*
 * Carries out the five TMCTL hooks of SyncTMCommBase with a TMCTLComm object created in this
 * process. The base calls TMClose, TMSend, TMReceive and TMReceiveBlockData only while opened is
 * true, which needs a successful TMOpen, so tmctl is set whenever they run.
 */
using System;

using MelviRix.Log;
using MelviRix.TMCTL;

namespace MelviRix.Driver
{
    /// <summary>
    /// IComm over TMCTL (tmctl.dll) in this process: GPIB, USB, VXI-11, VISA-USB, socket.
    /// </summary>
    public class SyncTMComm : SyncTMCommBase
    {
        private TMCTLComm tmctl;

        protected override bool TMOpen(string address, int wire)
        {
            bool result = false;
            try
            {
                tmctl = new TMCTLComm();
                result = tmctl.Open(address, wire);
                // Example: the default timeout of 5000 ms gives 50 steps; a timeout under 100 ms
                // divides to 0 and is raised to 1 step, that is 100 ms.
                if (result)
                {
                    // TMCTL counts its timeout in 100 ms steps.
                    tmctl.SetTimeout(Math.Max(1, timeout / 100));
                }
            }
            catch (Exception ex)
            {
                // tmctl.dll is missing (DllNotFoundException) or failed.
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to open TMCTL. Param:{0}, Exception:{1}", address, ex.Message));
            }
            return result;
        }

        protected override void TMClose()
        {
            try
            {
                tmctl.Close();
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
            }
        }

        protected override bool TMSend(string msg)
        {
            return tmctl.Send(msg);
        }

        protected override bool TMReceive(out string msg)
        {
            return tmctl.Receive(out msg);
        }

        protected override bool TMReceiveBlockData(out byte[] buf, int trimTailSize, int batchDataSize)
        {
            return tmctl.ReceiveBlockData(out buf, trimTailSize, batchDataSize);
        }
    }
}
