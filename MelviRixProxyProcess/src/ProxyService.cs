/*
 * Implements IProxy as one service instance. The MX100 and DA100 methods pass their arguments
 * straight to the static DAQMX100 and DAQDA100 calls and return what those return. The TM methods
 * share one TMCTLComm kept in a field. TMOpen has to come first: before it, or after TMClose,
 * TMSend, TMReceive and TMReceiveBlockData return false, with empty or null output. Because the
 * instance is single, every client uses the same TM session.
 */
using System;
using System.ServiceModel;

using DAQAPI;
using MelviRix.TMCTL;

namespace MelviRix.Proxy
{
    /// <summary>
    /// IProxy in the proxy process: the MX100 and DA100 operations go to the vendor's DAQ API, the
    /// TM operations to one TMCTL session (tmctl.dll).
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class ProxyService : IProxy
    {
        /// <summary>
        /// Null until TMOpen and again after TMClose; the TM methods check it before each use.
        /// </summary>
        private TMCTLComm tmctl;

        public Int32 openMX100(String address, out Int32 errCode)
        {
            return DAQMX100.openMX100(address, out errCode);
        }

        public Int32 closeMX100(Int32 daqmx100)
        {
            return DAQMX100.closeMX100(daqmx100);
        }

        public Int32 measStartMX100(Int32 daqmx100)
        {
            return DAQMX100.measStartMX100(daqmx100);
        }

        public Int32 measStopMX100(Int32 daqmx100)
        {
            return DAQMX100.measStopMX100(daqmx100);
        }

        public Int32 toUnitSerialMX100(Int32 daqmx100, out String serialNo)
        {
            return DAQMX100.toUnitSerialMX100(daqmx100, out serialNo);
        }

        public Int32 statusFIFOIntervalMX100(Int32 daqmx100, Int32 fifoNo)
        {
            return DAQMX100.statusFIFOIntervalMX100(daqmx100, fifoNo);
        }

        public Int32 moduleTypeMX100(Int32 daqmx100, Int32 moduleNo)
        {
            return DAQMX100.moduleTypeMX100(daqmx100, moduleNo);
        }

        public Int32 moduleChNumMX100(Int32 daqmx100, Int32 moduleNo)
        {
            return DAQMX100.moduleChNumMX100(daqmx100, moduleNo);
        }

        public Int32 GetChannelInfoMX100(Int32 daqmx100, Int32 chNo, out Int32 deciPos, out double rangeMin, out double rangeMax, out double min, out double max, out String tagNo, out String tagComment, out String unit)
        {
            return DAQMX100.GetChannelInfoMX100(daqmx100, chNo, out deciPos, out rangeMin, out rangeMax, out min, out max, out tagNo, out tagComment, out unit);
        }

        /// <summary>
        /// In the shown DAQAPI this takes a new measurement, and measGetDataMX100 then reads values
        /// from that last measurement, so this call comes first.
        /// </summary>
        public Int32 measInstChMX100(Int32 daqmx100)
        {
            return DAQMX100.measInstChMX100(daqmx100);
        }

        /// <summary>
        /// The results come only through the out parameters; in the shown DAQAPI a fitted channel
        /// gives valid 1 and status 1, and any other channel gives 0, 0, 0.
        /// </summary>
        public void measGetDataMX100(Int32 daqmx100, Int32 chNo, out double value, out Int32 valid, out Int32 status)
        {
            DAQMX100.measGetDataMX100(daqmx100, chNo, out value, out valid, out status);
        }

        public Int32 openDA100(String address, out Int32 errCode)
        {
            return DAQDA100.openDA100(address, out errCode);
        }

        public Int32 closeDA100(Int32 daqda100)
        {
            return DAQDA100.closeDA100(daqda100);
        }

        public double unitIntervalDA100(Int32 daqda100)
        {
            return DAQDA100.unitIntervalDA100(daqda100);
        }

        public Int32 unitValidDA100(Int32 daqda100, Int32 unitNo)
        {
            return DAQDA100.unitValidDA100(daqda100, unitNo);
        }

        public Int32 moduleCodeDA100(Int32 daqda100, Int32 unitNo, Int32 moduleNo)
        {
            return DAQDA100.moduleCodeDA100(daqda100, unitNo, moduleNo);
        }

        public Int32 channelStatusDA100(Int32 daqda100, Int32 chType, Int32 chNo)
        {
            return DAQDA100.channelStatusDA100(daqda100, chType, chNo);
        }

        public Int32 toChannelUnitDA100(Int32 daqda100, Int32 chType, Int32 chNo, out String unit)
        {
            return DAQDA100.toChannelUnitDA100(daqda100, chType, chNo, out unit);
        }

        public Int32 channelPointDA100(Int32 daqda100, Int32 chType, Int32 chNo)
        {
            return DAQDA100.channelPointDA100(daqda100, chType, chNo);
        }

        /// <summary>
        /// As with the MX100 pair, call this before measGetDataDA100, which reads the values of the
        /// last measurement.
        /// </summary>
        public Int32 measInstChDA100(Int32 daqda100, Int32 chType)
        {
            return DAQDA100.measInstChDA100(daqda100, chType);
        }

        public void measGetDataDA100(Int32 daqda100, Int32 chType, Int32 chNo, out double value, out Int32 status)
        {
            DAQDA100.measGetDataDA100(daqda100, chType, chNo, out value, out status);
        }

        /// <summary>
        /// commType is 8 unless the caller passes another value; the result is whatever Open
        /// returns.
        /// </summary>
        public Boolean TMOpen(String host, Int32 commType = 8)
        {
            tmctl = new TMCTLComm();
            return tmctl.Open(host, commType);
        }

        public void TMClose()
        {
            if (tmctl != null)
            {
                tmctl.Close();
                // Clearing the field makes later TM calls return false instead of using a closed
                // session.
                tmctl = null;
            }
        }

        public Boolean TMReceiveBlockData(out Byte[] buf, Int32 trimTailSize = 0, Int32 batchDataSize = 2048)
        {
            // The out value must be set even when there is no session; && then skips
            // ReceiveBlockData, so the caller gets false and null. The trim and batch sizes, 0 and
            // 2048 by default, are passed on unchanged.
            buf = null;
            return tmctl != null && tmctl.ReceiveBlockData(out buf, trimTailSize, batchDataSize);
        }

        public Boolean TMReceive(out String buf)
        {
            // With no session the caller gets false and an empty string, not null as from
            // TMReceiveBlockData.
            buf = "";
            return tmctl != null && tmctl.Receive(out buf);
        }

        public Boolean TMSend(String msg)
        {
            return tmctl != null && tmctl.Send(msg);
        }
    }
}
