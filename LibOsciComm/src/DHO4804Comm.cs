/*
 * Controls a four-channel oscilloscope by sending text commands through a TMCTLCommDelayWrapper
 * held in _comm, translating calls from IOscilloscopeComm into SCPI-style strings. Open creates
 * the wrapper and switches the timebase to main, non-roll mode, and Close drops it; methods that
 * test _comm return false while it is null. Channel names such as "CH1" are cut with Substring(2),
 * so only the text after the first two characters reaches the instrument. Waveform reads are
 * layered: the byte[] overload selects RAW mode, sets the slice, reads one block with retries and
 * subtracts YREFerence; the short[] overload reinterprets those bytes; the double[] overload
 * scales them with GetWaveformYAxisParam.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using MelviRix.Log;
using MelviRix.TMCTL;
using System.Collections.Generic;
using System.Diagnostics;
using EventLogEntryType = MelviRix.Log.EventLogEntryType;
using static MelviRix.Osci.InvariantNumber;

namespace MelviRix.Osci
{
    public class DHO4804Comm : IOscilloscopeComm
    {
        /// <summary>
        /// Null while closed; set by a successful Open and cleared by Close or by a failed Open.
        /// </summary>
        private TMCTLCommDelayWrapper _comm;

        /// <summary>
        /// Bytes per sample in block data; 2 matches the WORD format that SelectWaveformSlice and
        /// GetWaveformYAxisParam select, and GetWaveformData branches on it.
        /// </summary>
        private readonly int DataWidth = 2;
        public DHO4804Comm()
        {
            _comm = null;
        }
        /// <summary>
        /// Only acts when nothing is open, so a second Open returns false and leaves the existing
        /// connection as it was.
        /// </summary>
        public bool Open(string host)
        {
            var result = false;
            if (_comm == null)
            {
                _comm = new TMCTLCommDelayWrapper(50, true);
                result = _comm.Open(host, 8, null);
                if (result)
                {
                    // With &&, a failed first command stops the second from being sent.
                    result = _comm.Send(":TIMebase:MODE MAIN");
                    result = result && _comm.Send(":TIMebase:ROLL 0");
                }
                // A failed setup closes and drops the wrapper so a later Open can start over.
                if (!result)
                {
                    _comm.Close();
                    _comm = null;
                }
            }
            return result;
        }
        public void Close()
        {
            if (_comm != null)
            {
                _comm.Close();
                _comm = null;
            }
        }

        /// <summary>
        /// Sends one command and reads one reply; it needs an open connection, since _comm is used
        /// directly.
        /// </summary>
        public bool TestCommand(string cmd, out string buf)
        {
            buf = "";
            var result = _comm.Send(cmd);
            if (result)
            {
                result = _comm.Receive(out buf);
            }
            return result;
        }

        public bool TestSendCommand(string cmd)
        {
            return _comm.Send(cmd);
        }

        public bool SetTriggereMode(string mode = "EDGE")
        {
            return _comm.Send(":TRIGger:MODE " + mode);
        }

        /// <summary>
        /// Treats the screen as ten scale units wide: scale 0.001 and percent 20 give 0.001 * 10 *
        /// (0.5 - 0.2) = 0.003. The offset is only sent if the scale query succeeded.
        /// </summary>
        public bool SetTriggerPosition(double percent)
        {
            double range = 0;
            bool result = _comm.QueryValue(":TIMebase:MAIN:SCALe?", ParseInvariant, ref range);
            var offset = range * 10 * (0.5 - percent * 0.01);
            if (result)
            {
                result &= _comm.Send(":TIMebase:MAIN:OFFSet " + offset.ToString(CultureInfo.InvariantCulture));
            }
            return result;
        }

        /// <summary>
        /// The enum's integer value is divided by 1000 and by 4: a value of 8000 gives a scale of
        /// 2. Non-short-circuit &amp; sends all three commands even if one fails, and the channel
        /// offset is reset to 0.
        /// </summary>
        public bool SetChRange(string ch, RangeType range)
        {
            double rangeV = (int)range / 1000.0 / 4.0;
            var result = _comm.Send(":CHANnel" + ch.Substring(2) + ":SCALe " + rangeV.ToString(CultureInfo.InvariantCulture));

            double scale = 0;
            result = result & _comm.QueryValue(":CHANnel" + ch.Substring(2) + ":SCALe?", ParseInvariant, ref scale);
            result = result & _comm.Send(":CHANnel" + ch.Substring(2) + ":OFFSet 0");

            return result;
        }

        public bool SetChEnable(string ch, bool enable)
        {
            return _comm.Send(":CHANnel" + ch.Substring(2) + ":DISPlay " + (enable ? "ON" : "OFF"));
        }

        /// <summary>
        /// &amp; (not &amp;&amp;) sends the level even when setting the source fails.
        /// </summary>
        public bool SetChTrigger(string ch, double level)
        {
            return _comm.Send(":TRIGger:EDGE:SOURce CHANnel" + ch.Substring(2)) & _comm.Send(":TRIGger:EDGE:LEVel " + level.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The sample rate is never sent itself; it only sets the main scale, recordLength / 10 /
        /// sampleRate. For example 1,000,000 points at 100,000,000 samples per second give 0.001
        /// per scale unit across ten units.
        /// </summary>
        public bool SetSampleRate(long sampleRate, long recordLength = 1000000)
        {
            var range = recordLength / 10.0 / sampleRate;
            var result = false;
            // Memory depth is written only after the waveform mode is read back as RAW.
            if (_comm != null && _comm.Send(":WAVeform:MODE RAW"))
            {
                string buf;
                result = _comm.QueryValue(":WAVeform:MODE?", out buf);
                if (buf == "RAW")
                {
                    result &= _comm.Send(":ACQuire:MDEPth " + recordLength);
                }
                else
                {
                    result = false;
                }
            }
            if (result)
            {
                result &= _comm.Send(":TIMebase:MAIN:SCALe " + range.ToString(CultureInfo.InvariantCulture));
            }

            return result;
        }

        /// <summary>
        /// Both outputs start at 100000 and keep that value when their query fails; recordLength
        /// can be updated while sampleRate keeps its default.
        /// </summary>
        public bool GetSampleRate(out long sampleRate, out long recordLength)
        {
            sampleRate = 100000;
            recordLength = 100000;
            var ret = false;
            if (_comm != null)
            {
                double mdepth = 0;
                ret = _comm.QueryAndParseValue(":ACQuire:MDEPth?", ParseInvariant, ref mdepth);
                if (ret)
                {
                    recordLength = (long)Math.Round(mdepth);
                    double srate = 0;
                    ret = _comm.QueryAndParseValue(":ACQuire:SRATe?", ParseInvariant, ref srate);
                    if (ret)
                    {
                        sampleRate = (long)Math.Round(srate);
                    }
                }
            }
            return ret;
        }

        public bool StartSingleAcq()
        {
            bool ret = false;
            if (_comm != null)
            {
                ret = _comm.Send(":TRIGger:SWEep SINGle");
            }
            return ret;
        }

        public bool StopAcq()
        {
            bool ret = false;
            if (_comm != null)
            {
                ret = _comm.Send(":STOP");
            }
            return ret;
        }

        /// <summary>
        /// Any reply other than "STOP" counts as acquiring.
        /// </summary>
        public bool GetAcqState(out bool isAcqing)
        {
            bool ret = false;
            isAcqing = false;
            if (_comm != null)
            {
                string state;
                ret = _comm.QueryValue(":TRIGger:STATus?", out state);
                if (ret)
                {
                    isAcqing = state == "STOP" ? false : true;
                }
            }
            return ret;
        }

        /// <summary>
        /// Forcing is only attempted when the sweep mode reads back as NORM or SING; any other
        /// reply returns false without sending :TFORce.
        /// </summary>
        public bool ForceTrigger()
        {
            if (_comm != null)
            {
                string state;
                if(_comm.QueryValue(":TRIGger:SWEep?", out state))
                {
                    if(state == "NORM" || state == "SING")
                    {
                        if(_comm != null)
                        {
                            return _comm.Send(":TFORce");
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The display flag is parsed as an int and only 1 means the channel exists; a failed query
        /// or parse returns false with exist left false.
        /// </summary>
        public bool IsChWaveformExist(string ch, out bool exist)
        {
            var result = false;
            exist = false;
            if (_comm != null)
            {
                int flag = 0;
                if (_comm.QueryValue(":CHANnel" + ch.Substring(2) + ":DISPlay?", int.TryParse, ref flag))
                {
                    exist = flag == 1;
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// ch is not used: the length is the acquisition memory depth, rounded by Convert.ToInt64.
        /// </summary>
        public bool GetWaveformDataLength(string ch, out long length)
        {
            length = 0;
            var result = false;
            double dur = 0;
            if (_comm != null)
            {
                if (_comm.QueryValue(":ACQuire:MDEPth?", ParseInvariant, ref dur))
                {
                    length = Convert.ToInt64(dur);
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// startTime and unit keep their initial values. The trigger index inverts
        /// SetTriggerPosition: scale 0.001 gives a width of 0.01, and offset 0.003 with depth
        /// 1,000,000 gives (0.5 - 0.3) * 1,000,000 = 200,000.
        /// </summary>
        public bool GetWaveformXAxisParam(string ch, out DateTime startTime, out string unit, out double interval, out long triggerPos)
        {
            startTime = DateTime.MinValue;
            unit = "s";
            interval = 1;
            triggerPos = 0;

            var result = true;
            double mainScale = 1, srate = 1;
            result = result & _comm.QueryValue(":TIMebase:MAIN:SCALe?", ParseInvariant, ref mainScale);
            double mainOffset = 0;
            result = result & _comm.QueryValue(":TIMebase:MAIN:OFFSet?", ParseInvariant, ref mainOffset);

            double tmp = 0;
            double promain = 0;
            result = result & _comm.QueryValue(":TIMebase:MAIN:SCALe?", ParseInvariant, ref tmp);
            promain = tmp * 10;
            double mdepth = 0;
            // & runs both the depth and sample-rate queries even if the first fails.
            result = result & _comm.QueryValue(":ACQuire:MDEPth?", ParseInvariant, ref mdepth) & _comm.QueryValue(":ACQuire:SRATe?", ParseInvariant, ref srate);
            if (result)
            {
                interval = 1 / srate;
                triggerPos = Convert.ToInt64((0.5 - mainOffset / promain) * mdepth);
            }
            return result;
        }

        /// <summary>
        /// WORD format is selected before the Y parameters are read, matching the format used for
        /// the data. A value becomes s * scale + offset = (s - YORigin) * YINCrement; with
        /// increment 0.001, origin 100 and s 600 that is 0.5.
        /// </summary>
        public bool GetWaveformYAxisParam(string ch, out double offset, out double scale)
        {
            offset = 0;
            scale = 1;

            double yIncr = 0;
            var result = _comm.Send(":WAVeform:FORMat WORD") & _comm.QueryValue(":WAVeform:YINCrement?", ParseInvariant, ref yIncr);
            int yorign = 0;
            result = result & _comm.QueryValue(":WAVeform:YORigin?", int.TryParse, ref yorign);
            if (result)
            {
                scale = yIncr;
                offset = -1 * yorign * yIncr;
            }
            return result;
        }

        /// <summary>
        /// Only the first character of the reply is kept, so "VOLT" becomes "V".
        /// </summary>
        public bool GetWaveformYAxisUnit(string ch, out string unit)
        {
            unit = "";
            var result = false;
            if (_comm!= null && _comm.QueryValue(":CHANnel" + ch.Substring(2) + ":UNITs?", out unit))
            {
                unit = unit.Substring(0, 1);
                return true;
            }
            return result;
        }

        /// <summary>
        /// Reads samples start to end of channel ch as signed 16-bit values in the host's byte
        /// order, two bytes each. On any failure result is false and the problem is logged.
        /// </summary>
        public bool GetWaveformData(string ch, long start, long end, out byte[] rawData)
        {
            rawData = null;
            bool result = false;
            if (_comm != null)
            {
                if(_comm.Send(":WAVeform:MODE RAW"))
                {
                    string mode;
                    result = _comm.QueryValue(":WAVeform:MODE?", out mode);
                    result = result && mode == "RAW";

                    if (result)
                    {
                        // The instrument range runs start..end inclusive after this shift, so
                        // caller start 0 and end 1000 request points 1 to 1000, that is end -
                        // start points, 2000 bytes.
                        start = start + 1;
                        Stopwatch sw = Stopwatch.StartNew();
                        result = SelectWaveformSlice(ch, start, end);
                        Trace.WriteLine(string.Format("DHO4804 set data range config cost {0} ms.", sw.ElapsedMilliseconds));
                        if (result)
                        {
                            byte[] byteBuf = null;

                            sw.Restart();
                            // Up to five attempts, each failure logged and followed by a
                            // one-second pause, the last one included.
                            var cnt = 5;
                            do
                            {
                                result = _comm.Send(":WAV:DATA?") && _comm.ReceiveBlockData(out byteBuf, 0, 1280, false);
                                if(!result)
                                {
                                    cnt--;
                                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, $"DHO4804 receive block data failed, remain retry times: {cnt}.");
                                    LogWriter.Instance.Flush();
                                    Thread.Sleep(1000);
                                }
                            } while (!result && cnt > 0);

                            Trace.WriteLine(string.Format("DHO4804 receive data cost {0} ms.",sw.ElapsedMilliseconds));

                            if (result)
                            {
                                // Measured with the shifted start, this equals 2 * (end - start)
                                // of the caller's values.
                                result = byteBuf.Length == (end - start + 1) * DataWidth;
                                if (result)
                                {
                                    if (DataWidth == 2)
                                    {
                                        // The YREFerence query failing makes result false, but the
                                        // conversion still runs with yRef 0 and rawData is still
                                        // filled.
                                        int yRef = 0;
                                        result &= _comm.QueryValue(":WAVeform:YREFerence?", int.TryParse, ref yRef);

                                        var tmpUShortArray = new ushort[end - start + 1];
                                        for (int i = 0; i < (end - start + 1); i++)
                                        {
                                            // Each pair of bytes is read as an unsigned word in
                                            // the host's byte order.
                                            tmpUShortArray[i] = BitConverter.ToUInt16(byteBuf, i * 2);
                                        }

                                        short[] tmpShortArray = null;
                                        try
                                        {
                                            // Convert.ToInt16 throws OverflowException when k -
                                            // yRef leaves the short range; the catch below turns
                                            // that into false. Word 40000 with yRef 32768 gives
                                            // 7232.
                                            tmpShortArray = tmpUShortArray.Select((k) => { return Convert.ToInt16(k - yRef); }).ToArray();
                                            // The signed values are written back into an array of
                                            // the same length as the received block.
                                            byte[] tmpByteArray = new byte[byteBuf.Length];
                                            for (int i = 0; i < tmpShortArray.Length; i++)
                                            {
                                                Buffer.BlockCopy(BitConverter.GetBytes(tmpShortArray[i]), 0, tmpByteArray, i * 2, 2);
                                            }
                                            rawData = tmpByteArray;
                                        }
                                        catch (Exception e)
                                        {
                                            LogWriter.Instance.WriteToLog(EventLogEntryType.Error, $"Data convert failed, yRef: {yRef}.");
                                            LogWriter.Instance.WriteToLog(e);
                                            result = false;
                                        }
                                    }
                                    else if (DataWidth == 1)
                                    {
                                        // Each byte is sign-extended to a short, so the output has
                                        // twice as many bytes as were received.
                                        short[] tmpdata = byteBuf.Select((b) => { return (short)((sbyte)b); }).ToArray();
                                        rawData = new byte[tmpdata.Length * 2];
                                        Buffer.BlockCopy(tmpdata, 0, rawData, 0, rawData.Length);
                                    }
                                    else
                                    {
                                        throw new NotSupportedException();
                                    }
                                }
                                else
                                {
                                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, $"DHO4804 receive wave block data length is not desired, recv: {byteBuf.Length}, desired: {(end - start + 1) * DataWidth}.");
                                }
                            }
                            else
                            {
                                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, $"DHO4804 receive block data failed.");
                            }
                        }
                        else
                        {
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "DHO4804 select data slice failed.");
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Yields end - start values, matching the byte count of the byte[] overload; rawData needs
        /// no null check because it is filled whenever that call returns true.
        /// </summary>
        public bool GetWaveformData(string ch, long start, long end, out short[] datas)
        {
            datas = null;
            bool result = false;

            byte[] rawData = null;
            if(GetWaveformData(ch, start, end, out rawData))
            {
                datas = new short[end - start];
                for(int i = 0; i < (end - start); i ++)
                {
                    datas[i] = BitConverter.ToInt16(rawData, i * 2);
                }
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Scales the short samples with the channel's Y offset and scale; when that lookup fails
        /// it returns false and datas stays null.
        /// </summary>
        public bool GetWaveformData(string ch, long start, long end, out double[] datas)
        {
            datas = null;
            bool result = false;
            if (_comm != null)
            {
                short[] rawData = null;
                result = GetWaveformData(ch, start, end, out rawData);
                if (result)
                {
                    double yoffset = 0;
                    double yscale = 0;
                    var sw = new Stopwatch();
                    sw.Start();
                    result = GetWaveformYAxisParam(ch, out yoffset, out yscale);
                    if (result)
                    {
                        datas = rawData.Select((s) => { return (((double)s) * yscale) + yoffset; }).ToArray();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Probes CH1 to CH4 and keeps the ones whose display is on. On a query failure the list
        /// keeps the channels found before it.
        /// </summary>
        public bool GetWaveformChList(out List<string> chList)
        {
            chList = null;
            bool result = false;
            if (_comm != null)
            {
                chList = new List<string>();

                var clist = GetSupportChList();
                bool oneExist = false;
                result = true;
                foreach (var ch in clist)
                {
                    if (IsChWaveformExist(ch, out oneExist))
                    {
                        if (oneExist)
                        {
                            chList.Add(ch);
                        }
                    }
                    else
                    {
                        result = false;//存在一个通道操作失败，则获取通道列表操作失败                       
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Waits four seconds between the image request and reading the block.
        /// </summary>
        public bool GetDeviceImage(string path)
        {
            bool result = false;
            if (_comm != null)
            {
                byte[] buf = null;
                result = _comm.Send(":SAVE:IMAGe:DATA?");
                if (result)
                {
                    Thread.Sleep(4000);
                    result = _comm.ReceiveBlockData(out buf, 1, 2048, false);
                }
                // An empty or missing image leaves the file unwritten. A write error is printed,
                // and the result becomes false.
                if (result && buf != null && buf.Length != 0)
                {
                    try
                    {
                        File.WriteAllBytes(path, buf);
                        result = true;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                        result = false;
                    }
                }
            }
            return result;
        }

        #region private functions

        /// <summary>
        /// Sets source, inclusive start and stop, and WORD format; &amp;= sends every command even
        /// after an earlier one fails.
        /// </summary>
        private bool SelectWaveformSlice(string ch, long start, long end)
        {
            var result = false;

            if(_comm != null)
            {
                result = _comm.Send(string.Format(":WAVeform:SOURce CHANnel{0}", ch.Substring(2)));
                result &= _comm.Send(":WAVeform:STARt " + start);
                result &= _comm.Send(":WAVeform:STOP " + end);
                result &= _comm.Send(":WAVeform:FORMat WORD");
            }

            return result;
        }

        /// <summary>
        /// 固定的4个通道
        /// </summary>
        /// <returns></returns>
        private List<string> GetSupportChList()
        {
            return new List<string>()
            {
                "CH1", "CH2", "CH3", "CH4"
            };
        }
        #endregion

        /// <summary>
        /// The enum member name is sent unchanged as the coupling keyword.
        /// </summary>
        public bool SetChCoupling(string ch, CouplingMode coupling)
        {
            return _comm.Send(":CHANnel" + ch.Substring(2) + ":COUPling " + coupling.ToString());
        }

        /// <summary>
        /// EDGE maps to RFALl; any other value sends no slope command but still sets source and
        /// level. A failed mode or slope command skips SetChTrigger.
        /// </summary>
        public bool SetEdgeTrigger(string ch, EdgeTriggerType triggerType, double level, double hysteresis)
        {
            var result = _comm.Send(":TRIGger:MODE EDGE");
            switch (triggerType)
            {
                case EdgeTriggerType.POSITIVE:
                    result &= _comm.Send(":TRIGger:EDGE:SLOPe POSitive");
                    break;
                case EdgeTriggerType.NEGATIVE:
                    result &= _comm.Send(":TRIGger:EDGE:SLOPe NEGative");
                    break;
                case EdgeTriggerType.EDGE:
                    result &= _comm.Send(":TRIGger:EDGE:SLOPe RFALl");
                    break;
                default:
                    break;
            }

            if (result)
            {
                result = SetChTrigger(ch, level);
            }
            return result;
        }
    }
}
