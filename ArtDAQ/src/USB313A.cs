/*
 * Acquires analog voltage from a 16-channel USB data-acquisition card through the ArtDAQ task API
 * and exposes it through the DeviceCommBase driver interface. SetConfig may replace the card name
 * and task name, and Connect then creates, configures and starts a task with them. The task handle
 * from Connect is used by every later ReadData call, and Disconnect stops and clears it. ReadData
 * returns per-channel sample lists. ReadBasicInfo derives the sampling interval from the same rate
 * that Connect configures.
 */
using MelviRix.Driver;
using MelviRix.Data.Core;
using MelviRix.Log;
using System;
using System.Collections.Generic;
using System.Text;

namespace ArtDAQ
{
    public class USB313A : DeviceCommBase
    {
        private string errorInfo = new string('0', 2048);

        private int error;


        /// <summary>
        /// Set by ArtDAQ_CreateTask in Connect and then passed to every later ArtDAQ call,
        /// including the stop and clear in Disconnect.
        /// </summary>
        private IntPtr taskHandle = (IntPtr)0;

        private string strTaskName = "task1";

        private string strCardName = "Dev1";

        private string strChannelName = "ai0:15";

        /// <summary>
        /// Samples per second, used both for the task's clock in Connect and for the interval
        /// reported by ReadBasicInfo.
        /// </summary>
        private int sampleRate = 1000;

        /// <summary>
        /// Samples requested per channel on each read; ReadData sizes its buffer as 16 times this.
        /// </summary>
        private int numSampsPerChan = 100;

        /// <summary>
        /// Each step needs the handle from the step before, so they run in a fixed order, and the
        /// first negative code logs the extended error text and returns false. With the defaults
        /// the physical channel string is "Dev1/ai0:15".
        /// </summary>
        public override bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null)
        {
            error = ArtDAQ.ArtDAQ_CreateTask(strTaskName, out taskHandle);
            if (error < 0)
            {
                string errorStr;
                GetErrorString(error, out errorStr);
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("Failed to create task, error code:{0}.", errorStr));
                return false;
            }
            string physicalChannel = strCardName + "/" + strChannelName;
            error = ArtDAQ.ArtDAQ_CreateAIVoltageChan(taskHandle, physicalChannel, "", -1, -10.0, 10.0, 10348, null);
            if (error < 0)
            {
                string errorStr;
                GetErrorString(error, out errorStr);
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("Failed to create channel, error code:{0}.", errorStr));
                return false;
            }
            error = ArtDAQ.ArtDAQ_CfgSampClkTiming(taskHandle, "", sampleRate, 10280, 10123, 1000);
            if (error < 0)
            {
                string errorStr;
                GetErrorString(error, out errorStr);
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("Failed to configure clock, error code:{0}.", errorStr));
                return false;
            }
            error = ArtDAQ.ArtDAQ_StartTask(taskHandle);
            if (error < 0)
            {
                string errorStr;
                GetErrorString(error, out errorStr);
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("Failed to start task, error code:{0}.", errorStr));
                return false;
            }
            return true;
        }

        public override bool Disconnect(IComm comm)
        {
            ArtDAQ.ArtDAQ_StopTask(taskHandle);
            ArtDAQ.ArtDAQ_ClearTask(taskHandle);
            return true;
        }

        /// <summary>
        /// Only the card and task names change here; Connect reads them, so this must be called
        /// before Connect. For example, Param "Dev2" gives channel "Dev2/ai0:15" and task
        /// "Dev2_task". An empty Param keeps the defaults.
        /// </summary>
        public override bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            this._commParam = param;
            this._channels = channels;
            if (_commParam.GeneralUsb.Param != "")
            {
                strCardName = this._commParam.GeneralUsb.Param;
                strTaskName = strCardName + "_task";
            }
            return true;
        }

        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[] { "ART-USB3131A" };
            portNos = new ushort[] { 80 };
            configUrl = "http://{0}";
            id = 0;
            // The second assignment is the value returned.
            id = 40067;
            return true;
        }

        public override bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            serialNo = "";
            // TimeSpan ticks are 100 ns, so 10,000,000 / 1000 = 10,000 ticks, which is 1 ms per
            // sample.
            int inter2 = 10000000 / sampleRate;
            interval = new TimeSpan(inter2);
            fifoMode = true;
            timeCalib = true;
            return true;
        }

        /// <summary>
        /// Describes 16 channels, 0 to 15, matching ai0:15 and the ±10 range used in Connect. For
        /// example, channel 7 gets tag "CH07".
        /// </summary>
        public override bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            channels = new List<ChannelInfo>();
            for (int no = 0; no <= 15; ++no)
            {
                ChannelInfo di = new ChannelInfo()
                {
                    no = no,
                    tagNo = string.Format("CH{0:D2}", no),
                    tagComment = string.Format("CH{0:D2}", no),
                    decimalPoint = 3,
                    min = -10,
                    max = 10,
                    unit = "",
                    type = (int)ChannelInfo.TYPE.T_TEMP,
                };
                channels.Add(di);
            }
            return true;
        }

        public override bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            dataDict = null;
            // With 100 samples per channel, this gives a buffer of 1,600 doubles for all 16
            // channels.
            uint nSampsPerChanTemp = (uint)(16 * numSampsPerChan);
            double[] readDataAvailbleTemp = new double[nSampsPerChanTemp];

            Int32 readed_sample_count = 0;

            error = ArtDAQ.ArtDAQ_ReadAnalogF64(taskHandle, numSampsPerChan, 10.0,
                0, readDataAvailbleTemp, nSampsPerChanTemp, out readed_sample_count, IntPtr.Zero);

            if (error < 0)
            {
                string errorStr;
                GetErrorString(error, out errorStr);
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("Failed to read data, error code:{0}.", errorStr));
                configChanged = false;
                sessionChanged = false;
                dataTime = DateTime.Now;
                return false;
            }

            dataDict = new Dictionary<int, List<double>>();

            for (int ch = 0; ch <= 15; ++ch)
            {
                List<double> dlist = new List<double>();
                // Samples are copied only when the per-channel count read equals the count
                // requested. Otherwise every channel gets an empty list, and the method still
                // returns true.
                if (readed_sample_count > 0 && numSampsPerChan == readed_sample_count)
                {
                    // The buffer is indexed as channel-grouped blocks, so channel 2 takes indices
                    // 200 through 299.
                    for (int k = ch * numSampsPerChan; k <= (ch * numSampsPerChan + (numSampsPerChan-1)); ++k)
                    {
                        dlist.Add(readDataAvailbleTemp[k]);
                    }
                }
                dataDict.Add(ch, dlist);
            }

            configChanged = false;
            sessionChanged = false;
            dataTime = DateTime.Now;
            return true;
        }



        /// <summary>
        /// Only the sign of errorCode is checked. The text comes from ArtDAQ_GetExtendedErrorInfo,
        /// and all 2,048 bytes are decoded with Encoding.Default and also written to the console.
        /// </summary>
        void GetErrorString(int errorCode, out string errorStr)
        {
            if (errorCode < 0)
            {
                byte[] errorInformation = new byte[2048];
                ArtDAQ.ArtDAQ_GetExtendedErrorInfo(errorInformation, 2048);
                string strerrorInformation = Encoding.Default.GetString(errorInformation);
                errorStr = strerrorInformation;
                Console.WriteLine("错误信息为:{0}", strerrorInformation);
                return;
            }
            errorStr = "no error";
            return;
        }

    }
}
