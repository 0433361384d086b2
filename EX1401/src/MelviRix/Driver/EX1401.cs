/*
 * Drives the digitizer through its COM interop object over a VISA TCP/IP resource, and turns each
 * read into per-channel sample lists with a timestamp taken from the device. Connect creates and
 * initializes the object, stops any running measurement, caches the sample rate and starts
 * acquisition. ReadData then reads batches of records, sets its time anchor on the first batch and
 * hands the raw arrays to ParseData, which splits them by channel and marks invalid or over-range
 * points. Device calls go through TryExecute, which logs COM errors and closes the session so that
 * ReadData can reinitialize it. EX1401Proxy reports the same driver info under its own id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RALSANO.VTEXDigitizer.Interop;
using MelviRix.Data.Core;
using MelviRix.Log;
using Ivi.Driver.Interop;
using MelviRix.Driver.LibDriverProxyClient;
using System.Diagnostics;
using System.Runtime.InteropServices;
using EventLogEntryType = MelviRix.Log.EventLogEntryType;

namespace MelviRix.Driver
{
    public class  EX1401: DeviceCommBase
    {	        
	    /// <summary>
	    /// Created anew by each Connect and set to null by Disconnect; the other methods that touch
	    /// the device expect it to be set.
	    /// </summary>
	    private VTEXDigitizer		digitizer;
		/// <summary>
		/// Samples per second. It is replaced by the device value in Connect, and ReadBasicInfo
		/// divides by it.
		/// </summary>
		private int					sampleRate = 10000;
		/// <summary>
		/// The time anchor. DateTime.MinValue means no batch has been timed since the last Connect,
		/// so the next successful ReadData sets a new anchor.
		/// </summary>
		private DateTime			originTime = DateTime.MinValue;
		/// <summary>
		/// Device time in seconds (whole plus fractional part) of the last record in the batch that
		/// set the anchor.
		/// </summary>
		private double				originSec = 0;
       	/// <summary>
       	/// Kept so that ReadData can rebuild the same resource string when it reinitializes after a
       	/// failed read.
       	/// </summary>
       	private string              address = "";
        /// <summary>
        /// Counts consecutive ReadData failures. It is reset by a successful read and by Connect.
        /// </summary>
        private int                 readErrorNum = 0;

        public override bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null)
        {
            digitizer = new VTEXDigitizer();
            // The display address may hold more comma-separated fields; only the first is used in
            // the VISA TCP/IP instrument resource name.
            address = comm.GetDisplayAddress().Split(',').First();
            string resource_string = "TCPIP::" + address + "::INSTR";

            // Initialize gets IdQuery and Reset both true here, so a fresh connect resets the
            // instrument, unlike the reinitialize done in ReadData.
            bool ret = TryExecute(() =>
            {
                //Initialize
                ((IVTEXDigitizer)digitizer).Initialize(resource_string, true, true, "");


                //Load saved configuration
                digitizer.Configuration.LoadSavedConfiguration();

                //Abort if measurement is running
                if (digitizer.Measurement.State != VTEXDigitizerMeasurementStateEnum.VTEXDigitizerMeasurementStateIdle)
                {
                    // Any state other than Idle, including the waiting and settling states, leads
                    // to an Abort, so the settings below are applied to a stopped measurement.
                    digitizer.Measurement.Abort();
                    MelviRix.Log.LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Abort EX1401 measurement.");
                }
                // SampleRate is a double, and the cast truncates it, so 2500.7 becomes 2500.
                sampleRate = (int)digitizer.Measurement.Sampling.SampleRate;

                digitizer.Measurement.NumRecordsPerTrigger = 0;

                // Clearing the anchor makes the first ReadData after a connect set a new anchor
                // and report sessionChanged.
                originTime = DateTime.MinValue;
                originSec = 0;
                // Acquisition is started only after all settings above; ReadData reads from this
                // running measurement.
                digitizer.Measurement.Initiate();
            });

            if(ret)
            {
                MelviRix.Log.LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Connect EX1401[{0}] OK.", resource_string));
            }
            else
            {
                MelviRix.Log.LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Connect EX1401[{0}] failed!", resource_string));
            }

            // The failure counter is cleared whether or not the connect succeeded.
            readErrorNum = 0;
            return ret;
        }

        public override bool Disconnect(IComm comm)
        {
            Stopwatch sw = Stopwatch.StartNew();
            string ip = comm.GetDisplayAddress().Split(',').First();
            string resource_string = "TCPIP::" + ip + "::INSTR";

            // Abort and Close run in one TryExecute, so if Abort throws, the Close here is
            // skipped. On a COMException, TryExecute itself closes a session that is still
            // initialized.
            bool ret = TryExecute(() =>
            {
                MelviRix.Log.LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Start disconnect EX1401[{0}].", resource_string));

                digitizer.Measurement.Abort();
                digitizer.Close();
            });

            // The object is dropped even when closing failed, so the next Connect always starts
            // with a new COM object.
            digitizer = null;

            MelviRix.Log.LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Disconnect EX1401[{0}], time cost: {1} ms.", resource_string, sw.ElapsedMilliseconds));
            sw.Stop();
            return ret;
        }

        /// <summary>
        /// Same device type, port and URL template as EX1401Proxy, but with id 0. The {0} in the
        /// URL is a format placeholder.
        /// </summary>
        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[]{"AMETEK-EX1401"};
            portNos = new ushort[]{80};
            configUrl = "http://{0}";
            id = 0;
            return true;
        }

        public override bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            // The serial number is not read from the device.
            serialNo = "";

            // 10000000 / sampleRate is the sample period in 100-ns ticks, which is what the
            // TimeSpan(long) constructor takes. At 10000 samples/s this is 1000 ticks, or 0.1 ms;
            // integer division truncates, so 3000 samples/s gives 3333 ticks.
            int ms = 10000000/ sampleRate;
            interval = new TimeSpan(ms);
            fifoMode = true;
            timeCalib = true;

            return true;
        }

        public override bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            channels = new List<ChannelInfo>();

            // A fixed list of 16 channels numbered 1 to 16 and tagged CH01 to CH16 by the D2
            // format. ParseData keeps data only for numbers found in _channels, so when this list
            // is the configured one, parsed channel numbers must fall in 1 to 16.
            for (int i = 1; i <= 16; i++)
            {
                ChannelInfo channel = new ChannelInfo();
                channel.no = i;
                channel.tagNo = "CH" + string.Format("{0:D2}", i);
                channel.tagComment = "CH" + string.Format("{0:D2}", i);
                channel.decimalPoint = 6;
                channel.min = 0;
                channel.max = 100;
                channel.unit = "℃";
                channel.type = 260;
                channels.Add(channel);
            }

            return true;
        }

        public override bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            configChanged = false;  // no use for now
            sessionChanged = false;
            DateTime time = DateTime.Now;
            Dictionary<int, List<double>> datas = new Dictionary<int, List<double>>();
            bool changed = false;

            bool ret = TryExecute(() =>
            {
                int NumRecords = 0;
                string Channels = "";
                double[] Data = new double[0];
                double[] TimestampSeconds = new double[0];
                double[] TimestampFractional = new double[0];
                string AdditionalData = "";

                // Waits up to 3000 ms for up to 3 records. The arrays passed in are empty, and the
                // call replaces them.
                digitizer.Measurement.Read(3000, 3, ref NumRecords, ref Channels, ref Data, ref TimestampSeconds, ref TimestampFractional, ref AdditionalData);

                // A read that returns no records still counts as success: the time stays the PC
                // clock and the dictionary stays empty.
                if (NumRecords > 0 && TimestampSeconds.Length > 0)
                {
                    // Only the last record's timestamp is used, so the returned time belongs to
                    // the end of the batch.
                    int last = TimestampSeconds.Length - 1;
                    // Example: the anchoring batch ended at device time 100.25 s, and a later
                    // batch ends at 102.75 s. The later batch is stamped originTime plus 2.5 s, so
                    // PC clock changes after the anchor do not move the timestamps.
                    if (originTime == DateTime.MinValue)
                    {
                        // 使用Delta 计算时间
                        originTime = DateTime.Now;
                        originSec = TimestampSeconds[last] + TimestampFractional[last];
                        time = originTime;
                        // sessionChanged is true only for the batch that sets the anchor.
                        changed = true;
                    }
                    else
                    {
                        // 使用Delta 计算时间
                        time = originTime.AddSeconds((TimestampSeconds[last] + TimestampFractional[last]) - originSec);
                    }

                    // ParseData divides by NumRecords, which the check above keeps above zero.
                    datas = ParseData(NumRecords, Channels, ref Data, ref TimestampSeconds, ref TimestampFractional, AdditionalData);
                }
            });

            if (ret)
            {
                dataTime = time;
                dataDict = datas;
                readErrorNum = 0;
                sessionChanged = changed;
            }
            else
            {
                dataTime = DateTime.Now;
                dataDict = new Dictionary<int, List<double>>();
                // Failures 1 to 3 in a row try a reinitialize and return its result, so ReadData
                // can return true with an empty dictionary. The 4th failure returns false and
                // clears the counter, so the cycle starts over.
                readErrorNum++;
                MelviRix.Log.LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("ReadData failed, readErrorNum:{0}", readErrorNum));
                if(readErrorNum>3)
                {
                    ret = false;
                    readErrorNum = 0;
                }
                else
                {
                    string resource_string = "TCPIP::" + address + "::INSTR";
                    // Reset is false here, unlike in Connect. Only Initialize is called: the
                    // measurement is not initiated again and the time anchor is kept.
                    ret = TryExecute(() =>
                    {
                        //Initialize
                        ((IVTEXDigitizer)digitizer).Initialize(resource_string, true, false, "");
                    });

                    if (ret)
                    {
                        MelviRix.Log.LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Reconnect EX1401[{0}] OK.", resource_string));
                    }
                    else
                    {
                        MelviRix.Log.LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Reconnect EX1401[{0}] failed!", resource_string));
                    }
                }
            }



            return ret;
        }

        /// <summary>
        /// Returns true only when the action completes. Only COMException is caught; any other
        /// exception reaches the caller.
        /// </summary>
        private bool TryExecute(Action action)
        {
            bool ret = false;
            try
            {
                action.Invoke();
                ret = true;
            }
            catch(COMException e)
            {
                // For these two error codes, the driver's own error queue is read if the session
                // is still open; any other COM error logs only the exception message.
                if(e.ErrorCode == -2147192831 || e.ErrorCode == -2147205103)
                {
                    if(digitizer.Initialized)
                    {
                        string errorMinstr = "";
                        int errorCode = 0;
                        digitizer.Utility.ErrorQuery(ref errorCode, ref errorMinstr);
                        MelviRix.Log.LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Error Code {0}", errorCode));
                        MelviRix.Log.LogWriter.Instance.WriteToLog(EventLogEntryType.Information, errorMinstr);
                    }
                    else
                    {
                        MelviRix.Log.LogWriter.Instance.WriteToLog(EventLogEntryType.Information, e.Message);
                    }
                }
                else
                {
                    MelviRix.Log.LogWriter.Instance.WriteToLog(EventLogEntryType.Information, e.Message);
                }

                //重连前先刷新
                if (digitizer.Initialized)
                {
                    // Runs after logging for every caught COMException. Initialized is checked
                    // first because the failing call may have been Initialize itself.
                    digitizer.Close();
                }
            }
            return ret;
        }

        /// <summary>
        /// Needs NumRecords &gt; 0. Channels holds the channel names of every record in turn, and
        /// only the first chNum names are parsed; for example, 3 records of 2 channels give 6 names
        /// and chNum 2.
        /// </summary>
        private Dictionary<int, List<double>> ParseData(int NumRecords, string Channels, ref double[] Data, ref double[] TimestampSeconds, ref double[] TimestampFractional, string AdditionalData)
        {
            string[] chNames = Channels.Split(',');
            int chNum = chNames.Length / NumRecords;

            int[] chNos = new int[chNum];
            for (int c = 0; c < chNum; c++)
            {
                string name = chNames[c];
                // The channel number is read from three characters past the first '!' to the end
                // of the name. With no '!', IndexOf returns -1 and parsing starts at index 2.
                // int.Parse throws on text that is not a number, and TryExecute does not catch
                // that exception.
                int index = name.IndexOf('!') + 3;
                string numbStr = name.Substring(index, name.Length - index);
                chNos[c] = int.Parse(numbStr);
            }

            // One flag per record per channel, at index record * chNum + channel. A flag whose
            // text is never found stays false, which marks that data invalid.
            bool[] validData = new bool[NumRecords * chNum];

            int step = 0;
            int start = 0;
            int end = 0;
            string strToFind = "Valid Data";

            do
            {
                // Each search starts one past the previous match position, so the first search
                // starts at index 1.
                start = AdditionalData.IndexOf(strToFind, start + 1);
                if (start > 0)
                {
                    // Skips the key and two more characters, then takes the text up to the next
                    // comma, trimmed and lower-cased, as the flag.
                    start += strToFind.Length + 2;
                    end = AdditionalData.IndexOf(",", start);
                    if (end > 0)
                    {
                        string sTemp = AdditionalData.Substring(start, end - start).Trim().ToLower();
                        validData[step++] = sTemp == "true";
                    }
                }
            }
            while ((start > 0) && (end > 0) && (step < NumRecords * chNum));

            // Over-Range flags are parsed the same way, but each value ends at the next '}'
            // instead of a comma.
            bool[] overRangeData = new bool[NumRecords * chNum];

            step = 0;
            start = 0;
            end = 0;
            strToFind = "Over-Range";

            do
            {
                start = AdditionalData.IndexOf(strToFind, start + 1);
                if (start > 0)
                {
                    start += strToFind.Length + 2;
                    end = AdditionalData.IndexOf("}", start);
                    if (end > 0)
                    {
                        string sTemp = AdditionalData.Substring(start, end - start).Trim().ToLower();
                        overRangeData[step++] = sTemp == "true";

                    }
                }
            }
            while ((start > 0) && (end > 0) && (step < NumRecords * chNum));

            Dictionary<int, List<double>> dict = new Dictionary<int, List<double>>();
            // Every parsed channel gets a list, including those skipped below, which stay empty.
            // dict.Add throws if two names parse to the same number.
            foreach (int chNo in chNos)
            {
                dict.Add(chNo, new List<double>());
            }

            // Data is laid out record by record, then channel by channel within a record, then
            // point by point. Example: 3 records, 2 channels and 12 values give totalPoint 4 and
            // eachPoint 2; record 1, channel 1, point 0 is Data[1*4 + 1*2 + 0] = Data[6].
            int totalPoint = Data.Length / NumRecords;
            int eachPoint = totalPoint / chNum;
            for (int i = 0; i < NumRecords; i++)
            {
                for (int c = 0; c < chNum; c++)
                {
                    int chNo = chNos[c];
                    // Channels whose number has no entry in _channels get no data.
                    if (_channels.Where(ch => ch.no == chNo).FirstOrDefault() != null)
                    {
                        List<double> datas = dict[chNo];
                        for (int p = 0; p < eachPoint; p++)
                        {
                            double value = Data[i * totalPoint + c * eachPoint + p];
                            // Invalid points become NaN and valid over-range points become
                            // Double.MaxValue; when both flags are set, the validity check wins.
                            if (!validData[i * chNum + c])
                            {
                                value = Double.NaN;
                            }
                            else if (overRangeData[i * chNum + c])
                            {
                                value = Double.MaxValue;
                            }
                            datas.Add(value);
                        }
                    }
                }
            }

            return dict;
        }
    }

    /// <summary>
    /// Reports the same device type, port and URL as EX1401 but with its own id. The base
    /// constructor receives the driver file name and driver name.
    /// </summary>
    public class EX1401Proxy : ProxyDeviceBase
    {
        public EX1401Proxy()
            : base("EX1401.dll","EX1401",false,false)
        {
        }

        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[] { "AMETEK-EX1401" };
            portNos = new ushort[] { 80 };
            configUrl = "http://{0}";
            id = 40031;
            return true;
        }

        protected override string MakeCommIdForPipeAddr(IComm comm)
        {
            // Only the first comma-separated field of the address goes into the id, so the same
            // address always maps to the same id.
            string ip = comm.GetDisplayAddress().Split(',').First();
            return "AMETEK_EX1401_" + ip;
        }
    }
}
