/*
 * Wraps one oscilloscope connection behind the IOsciConfig calls. Open picks an IOscilloscopeComm
 * implementation from the device type, and every later call forwards to it under a shared lock,
 * returning false while no connection is held. A waveform read goes from GetLastWaveform to
 * GetLastWaveformData. That path asks the device for its channel list and record length, builds a
 * MemDataProvider with tags and per-channel scale and offset, then pulls each channel in
 * 100000-sample chunks into memory. When Setup has given a non-empty data file path, the same
 * chunks are also written through a WVF file writer that is opened before the transfer and closed
 * after it. The trigger sample number is read last, and any failure discards the in-memory result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using MelviRix.Log;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Data.WVFFile;


namespace MelviRix.Osci
{
    /// <summary>
    /// Holds at most one device connection; _comm being null is the disconnected state that every
    /// public device call checks before forwarding.
    /// </summary>
    public class WaveformOsciController : IOsciConfig
    {
        /// <summary>
        /// Starts disconnected with file output off; _lockObj is created here because every device
        /// exchange serializes on it.
        /// </summary>
        public WaveformOsciController()
        {
            _comm = null;
            _dataFilePath = "";
            _lockObj = new object();
        }

        /// <summary>
        /// Does nothing and returns false when a connection is already held, so Close must come
        /// first to switch devices. Device types not matched below fall back to DLMComm, the same
        /// as DLMX. After a failed Open the comm object is dropped, so IsConnected stays false and
        /// later calls return false.
        /// </summary>
        public bool Open(string host, OsciDeviceType devType = OsciDeviceType.DPO4000B)
        {
            bool retVal = false;
            lock(_lockObj)
            {
                if(_comm == null)
                {
                    if(devType == OsciDeviceType.DPO4000B)
                    {
                        _comm = new DPO4000BComm();
                        retVal = _comm.Open(host);
                    }
                    else if (devType == OsciDeviceType.DPO4000ND)
                    {
                        _comm = new DHO4804Comm();
                        retVal = _comm.Open(host);
                    }
                    else if (devType == OsciDeviceType.DLMX)
                    {
                        _comm = new DLMComm();
                        retVal = _comm.Open(host);
                    }
                    else if (devType == OsciDeviceType.PQNormal)
                    {
                        _comm = new PQOsciComm();
                        retVal = _comm.Open(host);
                    }
                    else if (devType == OsciDeviceType.Simulator)
                    {
                        _comm = new OscilloscopeSimulatorComm();
                        retVal = _comm.Open(host);
                    }
                    else
                    {
                        _comm = new DLMComm();
                        retVal = _comm.Open(host);
                    }

                    if(!retVal)
                    {
                        _comm = null;
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Does nothing when no connection is held; otherwise closes the device link and clears
        /// _comm so Open can run again, possibly with another device type.
        /// </summary>
        public void Close()
        {
            lock (_lockObj)
            {
                if (_comm != null)
                {
                    _comm.Close();
                    _comm = null;
                }
            }
        }

        /// <summary>
        /// Reports only that Open succeeded and Close has not been called since; the device itself
        /// is not queried.
        /// </summary>
        public bool IsConnected()
        {
            bool retVal = false;

            lock (_lockObj)
            {
                retVal = _comm != null;
            }

            return retVal;
        }

        /// <summary>
        /// Stores the output path and tag names used by later waveform reads, outside the lock. An
        /// empty path turns file writing off (see NeedWriteFile), and a null or short tag list
        /// makes MakeTagName fall back to device channel names.
        /// </summary>
        public void Setup(string dataFilePath = "", List<string> tagNameList = null)
        {
            _dataFilePath = dataFilePath;
            _tagNameList = tagNameList;
        }

        public bool StartSingleAcq()
        {
            bool retVal = false;

            lock (_lockObj)
            {
                retVal = _comm != null && _comm.StartSingleAcq();
                // After a successful start the thread sleeps 200 ms while still holding the lock,
                // so any other call on this controller also waits out that pause.
                if (retVal)
                {
                    System.Threading.Thread.Sleep(200);
                }
            }

            return retVal;
        }

        public bool GetAcqState(out bool isAcq)
        {
            isAcq = false;
            bool retVal = false;

            lock (_lockObj)
            {
                // When no connection is held, isAcq keeps the false set above and the call returns
                // false.
                retVal = _comm != null && _comm.GetAcqState(out isAcq);
            }

            return retVal;
        }

        public bool StopAcq()
        {
            bool retVal = false;

            lock (_lockObj)
            {
                retVal = _comm != null && _comm.StopAcq();
            }

            return retVal;
        }

        public bool ForceTrigger()
        {
            bool retVal = false;

            lock (_lockObj)
            {
                retVal = _comm != null && _comm.ForceTrigger();
            }

            return retVal;
        }

        public bool SetChCoupling(string ch, CouplingMode coupling)
        {
            bool retVal = false;

            lock (_lockObj)
            {
                retVal = _comm != null && _comm.SetChCoupling(ch, coupling);
            }

            return retVal;
        }

        public bool SetChEnable(string ch, bool enable)
        {
            bool retVal = false;

            lock (_lockObj)
            {
                retVal = _comm != null && _comm.SetChEnable(ch, enable);
            }

            return retVal;
        }

        public bool SetEdgeTrigger(string ch, EdgeTriggerType triggerType, double level, double hysteresis)
        {
            bool retVal = false;

            lock (_lockObj)
            {
                retVal = _comm != null && _comm.SetEdgeTrigger(ch, triggerType, level, hysteresis);
            }

            return retVal;
        }

        /// <summary>
        /// There are three outcomes. It returns false when disconnected or when the channel list
        /// query fails. It returns true with waveformExist false and a null provider when the
        /// device reports no channels. Otherwise it returns the result of the full transfer, and
        /// waveformExist is true even if that transfer fails.
        /// </summary>
        public bool GetLastWaveform(out bool waveformExist, out MemDataProvider waveformDataProvider, out long triggerDataNo)
        {
            waveformExist = false;
            waveformDataProvider = null;
            triggerDataNo = 0;
            bool retVal = false;

            lock (_lockObj)
            {
                if (_comm != null)
                {
                    List<string> chList = null;
                    if (_comm.GetWaveformChList(out chList))
                    {
                        if (chList.Count > 0)
                        {
                            waveformExist = true;
                            retVal = GetLastWaveformData(chList, out waveformDataProvider, out triggerDataNo);
                        }
                        else
                        {
                            waveformExist = false;
                            retVal = true;
                        }
                    }
                }
            }

            return retVal;
        }

        public bool GetDeviceImage(string path)
        {
            bool retVal = false;

            lock (_lockObj)
            {
                if (_comm != null)
                {
                    retVal = _comm.GetDeviceImage(path);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Behaves like TestCommand: buf holds the device reply, or is empty when no connection is
        /// held.
        /// </summary>
        public bool SendCommand(string cmd, out string buf)
        {
            bool retVal = false;

            lock (_lockObj)
            {
                if (_comm != null)
                {
                    retVal = _comm.TestCommand(cmd, out buf);
                }
                else
                {
                    buf = "";
                }
            }

            return retVal;
        }

        /// <summary>
        /// Sends without reading a reply; returns false when disconnected.
        /// </summary>
        public bool SendCommand(string cmd)
        {
            bool retVal = false;

            lock (_lockObj)
            {
                if (_comm != null)
                {
                    retVal = _comm.TestSendCommand(cmd);
                }
            }

            return retVal;
        }

        public bool SetTriggereMode(string mode = "Simple")
        {
            bool retVal = false;

            lock (_lockObj)
            {
                if(_comm != null)
                {
                    retVal = _comm.SetTriggereMode(mode);
                }
            }

            return retVal;
        }

        public bool SetTriggerPosition(double percent)
        {
            bool retVal = false;

            lock (_lockObj)
            {
                if (_comm != null)
                {
                    retVal = _comm.SetTriggerPosition(percent);
                }
            }

            return retVal;
        }

        public bool SetChRange(string ch, RangeType range)
        {
            bool retVal = false;

            lock (_lockObj)
            {
                if (_comm != null)
                {
                    retVal = _comm.SetChRange(ch, range);
                }
            }

            return retVal;
        }

        public bool SetChTrigger(string ch, double level)
        {
            bool retVal = false;

            lock (_lockObj)
            {
                if (_comm != null)
                {
                    retVal = _comm.SetChTrigger(ch, level);
                }
            }

            return retVal;
        }

        /// <summary>
        /// recordLength defaults to 1000000 samples when the caller gives only a rate.
        /// </summary>
        public bool SetSampleRate(long sampleRate, long recordLength = 1000000)
        {
            bool retVal = false;

            lock (_lockObj)
            {
                if (_comm != null)
                {
                    retVal = _comm.SetSampleRate(sampleRate, recordLength);   
                }
            }

            return retVal;
        }

        public IDataProvider GetDataProvider()
        {
            return null;
        }

        public bool SetupMode()
        {
            return true;
        }

        public bool SendConfig(OsciDevice device)
        {
            return true;
        }

        public bool SendInitSetting(OsciDevice device)
        {
            return true;
        }

        public bool TestCommand(string cmd, out string buf)
        {
            bool retVal = false;

            lock (_lockObj)
            {
                // Without an open connection, this returns false with an empty buffer.
                if (_comm != null)
                {
                    retVal = _comm.TestCommand(cmd, out buf);
                }
                else
                {
                    buf = "";
                }
            }

            return retVal;
        }

        public bool ChannelsShowOrHide(List<OsciChannel> showCHannels, List<OsciChannel> hideCHannels)
        {
            return true;
        }

        /// <summary>
        /// Always returns true. The device starts as the demo device. When the sample-rate query
        /// fails or no connection is held, both queried values fall back to 100000 before being
        /// copied onto it. Only the query runs under the lock.
        /// </summary>
        public bool RecvConfig(string[] allowedModel, out OsciDevice device)
        {
            device = OsciDevice.CreateDemoDevice();

            bool retVal = false;
            long recordLen = 0;
            long sampleRate = 0;

            lock (_lockObj)
            {
                // Without an open connection, the query counts as failed.
                retVal = _comm != null && _comm.GetSampleRate(out recordLen, out sampleRate);
            }

            if (!retVal)
            {
                recordLen = 100000;
                sampleRate = 100000;
            }

            device.SampleRate = recordLen;
            device.RecordTime = sampleRate;

            return true;
        }

        /// <summary>
        /// Runs inside the lock taken by GetLastWaveform. The order is: length, then the providers
        /// and file writer, then every chunk of every channel, then the trigger position, and
        /// finally closing the writer. The writer is closed on success and failure alike. A failure
        /// nulls the in-memory provider so callers never receive a partly filled one.
        /// </summary>
        private bool GetLastWaveformData(List<string> chList, out MemDataProvider waveformDataProvider, out long triggerDataNo)
        {
            waveformDataProvider = null;
            WVFFileDataProvider fileDataprovider = null;
            triggerDataNo = 0;
            bool retVal = false;

            if (_comm != null)
            {
                long dataLength = 0;

                if (GetWaveformDataLen(chList, out dataLength))
                {
                    if (ConstructMemDataProvider(chList, dataLength, out waveformDataProvider))
                    {
                        OpenFileWriter(waveformDataProvider, out fileDataprovider);

                        // 100k 分割
                        long step = 100000;
                        retVal = true;
                        // Channels are read one after another, each in chunks. For a dataLength of
                        // 250000, the requested start/end pairs are 0/100000, 100000/200000 and
                        // 200000/250000. The first failing chunk sets retVal false and ends both
                        // loops.
                        for (int i = 0; i < chList.Count && retVal; ++i)
                        {
                            long start = 0;
                            while (start < dataLength && retVal)
                            {
                                long end = Math.Min(start + step, dataLength);
                                byte[] buffer = null;
                                if (_comm.GetWaveformData(chList[i], start, end, out buffer))
                                {
                                    // Each chunk lands at its start offset in channel i of the
                                    // in-memory provider and, when file output is on, in the same
                                    // channel of the file writer.
                                    waveformDataProvider.AppendData(i, start, buffer);
                                    AppendDataToFileWriter(fileDataprovider, i,  start, buffer);
                                }
                                else
                                {
                                    retVal = false;
                                }
                                start += step;
                            }
                        }

                        if (retVal)
                        {
                            // The trigger sample number is read only after every chunk has
                            // arrived.
                            retVal = GetWaveformTriggerPos(chList, out triggerDataNo);
                        }
                        CloseFileWriter(fileDataprovider);

                        if (!retVal)
                        {
                            waveformDataProvider = null;
                        }
                    }
                }
            }

            return retVal;
        } 

        /// <summary>
        /// The first channel's length is used for every channel, so all channels are allocated and
        /// read to that length. chList must be non-empty; GetLastWaveform only calls this path with
        /// at least one channel.
        /// </summary>
        private bool GetWaveformDataLen(List<string> chList, out long len)
        {
            len = 0;

            return _comm != null && _comm.GetWaveformDataLength(chList.First(), out len);
        }

        /// <summary>
        /// Keeps only the trigger sample number from the first channel's X-axis parameters and
        /// drops the origin time, unit and interval returned with it.
        /// </summary>
        private bool GetWaveformTriggerPos(List<string> chList, out long triggerDataNo)
        {
            triggerDataNo = 0;
            bool retVal = false;

            if (_comm != null)
            {
                string unit = null;
                double interval = 0;
                DateTime oriTime = default(DateTime);
                retVal = _comm.GetWaveformXAxisParam(chList.First(), out oriTime, out unit, out interval, out triggerDataNo);
            }

            return retVal;
        }

        /// <summary>
        /// Copies the tags, origin number, origin time, interval and each channel's scale and
        /// offset from the in-memory provider. It runs after ConstructMemDataProvider has set those
        /// scales, so the file carries the same calibration as memory.
        /// </summary>
        private void ConstructFileDataProvider(MemDataProvider memDataprovider,
            out WVFFileDataProvider fileDataProvider)
        {
            List<TagInfo> tags = memDataprovider.Tags;
            var scales = new List<double>();
            var offsets = new List<double>();
            for (int i = 0; i < memDataprovider.TagNum; ++i)
            {
                var channel = memDataprovider.GetChannel(i) as FastChannelData;
                scales.Add(channel.Scale);
                offsets.Add(channel.Offset);
            }
            fileDataProvider = new WVFFileDataProvider(tags, memDataprovider.OriginNo,
                memDataprovider.OriginTime, memDataprovider.Interval,
                100000, scales, offsets, "");
        }

        /// <summary>
        /// Builds the in-memory container in three steps: tags from MakeTagList, the time axis from
        /// the first channel's X-axis parameters, then per-channel Y scale and offset. The X unit
        /// must be exactly "s"; any other unit is logged and the build fails. A start time of
        /// DateTime.MinValue is replaced with the current local time, and the origin number is 0.
        /// </summary>
        private bool ConstructMemDataProvider(List<string> chList, long dataLength, out MemDataProvider waveformDataProvider)
        {
            waveformDataProvider = null;

            bool retVal = false;

            if (_comm != null)
            {
                List<TagInfo> tags = null;
                if (MakeTagList(chList, out tags))
                {
                    string unit = "";
                    double interval = 1.0;
                    long triggerDataNo = 0;
                    DateTime startTime = default(DateTime);

                    if (_comm.GetWaveformXAxisParam(chList.First(), out startTime, out unit, out interval, out triggerDataNo))
                    {
                        if (unit == "s")
                        {
                            if (startTime == DateTime.MinValue)
                            {
                                startTime = DateTime.Now;
                            }

                            waveformDataProvider = new MemDataProvider(tags, 0, startTime, interval, (int)dataLength, false, true);

                            retVal = true;
                            for (int i = 0; i < chList.Count && retVal; ++i)
                            {
                                var channel = waveformDataProvider.GetChannel(i) as FastChannelData;
                                // A channel that is not a FastChannelData is left unscaled without
                                // stopping the loop. A failed Y-axis query stops the loop and
                                // fails the whole build.
                                if (channel != null)
                                {
                                    double scale = 0;
                                    double offset = 0;
                                    retVal = _comm.GetWaveformYAxisParam(chList[i], out offset, out scale);
                                    if (retVal)
                                    {
                                        channel.Scale = scale;
                                        channel.Offset = offset;
                                    }
                                }
                            }
                            
                        }
                        else
                        {
                            LogWriter.Instance.WriteToLog(EventLogEntryType.ERROR,
                                string.Format("XAxis unit should be 's', received unit is {0}.", unit));
                        }

                        // Discards the provider when the unit was wrong or a Y-axis query failed,
                        // so only a fully configured container is handed back.
                        if (!retVal)
                        {
                            waveformDataProvider = null;
                        }
                    }
                    else
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.ERROR, "GetWaveformXAxisParam failed.");
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// File output is on only when Setup gave a non-empty data file path.
        /// </summary>
        private bool NeedWriteFile()
        {
            return (_dataFilePath.Length > 0);
        }

        /// <summary>
        /// The file provider is always built from the in-memory one, but a writer is opened only
        /// when file output is on. The sample folder is the data file path without its extension,
        /// so out/run1.wvf gives out/run1, which is created if missing. An exception is logged and
        /// leaves fileDataProvider null, so later appends and the close are skipped while the
        /// waveform read goes on.
        /// </summary>
        private void OpenFileWriter(MemDataProvider memDataProvider, out WVFFileDataProvider fileDataProvider)
        {
            fileDataProvider = null;
            ConstructFileDataProvider(memDataProvider, out fileDataProvider);

            if (fileDataProvider != null && NeedWriteFile())
            {
                try
                {
                    String path = Path.GetDirectoryName(_dataFilePath);
                    String fileName = Path.GetFileNameWithoutExtension(_dataFilePath);
                    String dataPath = Path.Combine(path, fileName);
                    if (!Directory.Exists(dataPath))
                    {
                        Directory.CreateDirectory(dataPath);
                    }

                    fileDataProvider.OpenWriter(_dataFilePath, dataPath);
                }
                catch (Exception e)
                {
                    fileDataProvider = null;

                    LogWriter.Instance.WriteToLog(EventLogEntryType.ERROR, "OpenFileWriter Error! " + e.Message);
                }
            }
        }

        /// <summary>
        /// Skipped when no writer exists or file output is off. Otherwise the chunk goes through
        /// the MemDataProvider AppendData path with the same channel index and offset as the
        /// in-memory copy.
        /// </summary>
        private void AppendDataToFileWriter(WVFFileDataProvider fileDataProvider, int channelIndex, long dataNo, Byte[] buffer)
        {
            if (fileDataProvider != null && NeedWriteFile())
            {
                // 波形データファイルへの書き込み処理
                ((MemDataProvider)fileDataProvider).AppendData(channelIndex, dataNo, buffer);
            }
        }

        /// <summary>
        /// Close errors are logged and not rethrown, so file problems do not change the result of
        /// the waveform read.
        /// </summary>
        private void CloseFileWriter(WVFFileDataProvider fileDataProvider)
        {
            if (fileDataProvider != null && NeedWriteFile())
            {
                try
                {
                    fileDataProvider.CloseWriter();
                }
                catch (Exception e)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.ERROR, "CloseFileWriter Error! " + e.Message);
                }
            }
        }

        /// <summary>
        /// Builds one tag per channel in list order, with a 0-based index, a 1-based device channel
        /// number and the unit read from the device's Y axis. It stops at the first channel whose
        /// unit query fails and returns false, leaving a shorter list.
        /// </summary>
        private bool MakeTagList(List<string> chList, out List<TagInfo> tags)
        {
            tags = new List<TagInfo>(chList.Count);

            bool retVal = true;
            for(int i = 0; i < chList.Count && retVal; ++i)
            {
                string tagName = MakeTagName(chList, i);
                string unit = "";
                retVal = (_comm != null && _comm.GetWaveformYAxisUnit(chList[i], out unit));
                if (retVal)
                {
                    TagInfo tagInfo = new TagInfo()
                    {
                        index = (short)i,
                        devIndex = 0,
                        devChNo = i + 1,
                        dataType = 1028,
                        decimalPoint = 6,
                        tagNo = tagName,
                        tagComment = tagName,
                        channelInfo = new ChannelInfo(){
                            no = i + 1,
                            type = 260,
                            decimalPoint = 6,
                            min = -30000,
                            max = 30000,
                            origMin= 0,
                            origMax= 0,
                            rangeMin = 0,
                            rangeMax = 0,
                            tagNo = tagName,
                            tagComment = tagName,
                            unit = unit,
                            alarmTypes = new short[4],
                            alarmValues = new double[4]
                        }
                    };
                    for (int j = 0; j < 4; ++j)
                    {
                        tagInfo.channelInfo.alarmTypes[j] = 0;
                        tagInfo.channelInfo.alarmValues[j] = 0;
                    }

                    tags.Add(tagInfo);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Names are taken from the Setup list by position; with two names and three channels, the
        /// third tag uses the device channel name.
        /// </summary>
        private string MakeTagName(List<string> chList, int index)
        {
            string tagName = "";

            if (_tagNameList != null && index < _tagNameList.Count)
            {
                tagName = _tagNameList[index];
            }
            else
            {
                tagName = chList[index];
            }

            return tagName;
        }

        /// <summary>
        /// Null while disconnected; set only by a successful Open and cleared by Close.
        /// </summary>
        private IOscilloscopeComm _comm;
        /// <summary>
        /// An empty value means no file output; NeedWriteFile reads it for every chunk.
        /// </summary>
        private string _dataFilePath;
        /// <summary>
        /// Optional display names indexed like the device channel list; may be null.
        /// </summary>
        private List<string> _tagNameList;

        /// <summary>
        /// Guards _comm and every device exchange; the private helpers that use _comm rely on the
        /// caller already holding it.
        /// </summary>
        private object _lockObj;
    }
}
