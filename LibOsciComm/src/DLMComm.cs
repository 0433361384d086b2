/*
 * Drives a family of oscilloscopes through a TMCTL connection by sending text commands, with each
 * public method returning true only if every send or query it makes succeeds. Open identifies the
 * model through a callback, and that choice of series changes several later steps: the timebase
 * commands, how acquisition starts, which status bit means running, the Y scale divisor and how
 * channels are listed. Channel names such as "CH3" or "CH3_2" are turned into command paths or
 * numbers by three parsers. Waveform reads select a trace and sample range, then fetch 16-bit
 * words, which the overloads turn into shorts and then into scaled doubles.
 */
using MelviRix.Osci;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using static MelviRix.Osci.InvariantNumber;

namespace MelviRix.Osci
{
    public class DLMComm : IOscilloscopeComm
    {
        /// <summary>
        /// Holds the open connection, or null when closed. Open, Close and Open's failure path set
        /// it; many methods check it, but the trigger, range, coupling, enable, sample rate and
        /// test methods use it directly and need a prior successful Open.
        /// </summary>
        TMCTL.TMCTLComm _comm = null;
        /// <summary>
        /// Set by the model callback in Open; it picks the sample-rate commands, the acquisition
        /// status bit, the divisor and how the channel list is built.
        /// </summary>
        bool isDLSeries = false;
        /// <summary>
        /// Bytes per sample in a waveform reply; 2 matches the WORD format that SelectWaveformSlice
        /// requests.
        /// </summary>
        readonly int DataWidth = 2; // wave data width in byte
        /// <summary>
        /// Divisor that turns the instrument's RANGE reply into a per-count Y scale; Open sets it
        /// to 2400 or 3200 depending on the model.
        /// </summary>
        double division = 3200;
        /// <summary>
        /// Model string stored by Open; GetSupportChList reads it to choose how many slots to scan.
        /// </summary>
        string deviceModel = "";

        public DLMComm()
        {
            _comm = null;
        }

        #region base implement
        /// <summary>
        /// Connects only while no connection is held, so a second Open on an open instance returns
        /// false and keeps the existing connection. The callback accepts the model only if its
        /// string starts with one of the six listed prefixes. For three of those prefixes it also
        /// sets the series flag and the 2400 divisor; the others clear the flag and use 3200.
        /// </summary>
        public bool Open(string host)
        {
            bool ret = false;
            if (_comm == null)
            {
                _comm = new TMCTL.TMCTLComm();

                ret = _comm.Open(host,8, (string modelStr) => {
                    bool s = modelStr.StartsWith("710130") || modelStr.StartsWith("DLM30") ||
                    modelStr.StartsWith("DLM50") || modelStr.StartsWith("DL350") ||
                    modelStr.StartsWith("DL850") || modelStr.StartsWith("DL950");

                    if (s)
                    {
                        deviceModel = modelStr;
                        if (modelStr.StartsWith("DL350") || modelStr.StartsWith("DL850") || modelStr.StartsWith("DL950"))
                        {
                            isDLSeries = true;
                            division = 2400;
                            return s;
                        }
                        isDLSeries = false;
                        division = 3200;
                    }
                    return s;
                });

                if (ret)
                {
                    // Turns response headers off so that later queries return bare values the
                    // parsers can read.
                    _comm.Send("communicate:header off");
                }
                else
                {
                    // Dropping the failed connection lets a later Open try again, since Open only
                    // connects while _comm is null.
                    _comm = null;
                }
            }

            return ret;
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
        /// Sends a raw command and reads one reply; no reply is read if the send fails.
        /// </summary>
        public bool TestCommand(string cmd, out string buf)
        {
            buf = "";
            bool result = _comm.Send(cmd);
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
        #endregion

        #region osci trigger

        public bool SetTriggereMode(string mode = "Simple")
        {
            return _comm.Send(":TRIGger:TYPE " + mode);
        }

        public bool SetTriggerPosition(double percent)
        {
            // Formats the percentage with one decimal in the invariant culture, e.g. 12.34 becomes
            // "12.3", so the decimal point does not depend on the local culture.
            return _comm.Send(":TRIGGER:POSITION " + percent.ToString("F1", CultureInfo.InvariantCulture));
        }

        #endregion

        #region osci control

        /// <summary>
        /// Sends a volts-per-division value taken from the RangeType value divided by 10000. For
        /// example, 5000 gives 0.5, which is sent as ":channel1:vdiv 0.500". A value of zero or
        /// below sends nothing and returns false.
        /// </summary>
        public bool SetChRange(string ch, RangeType range)
        {
            bool ret = false;
            string paramCh = ConvertChNameToParam(ch);
            double div = CalcDiv(range);

            if (div > 0)
            {
                ret = _comm.Send(paramCh + "vdiv " + div.ToString("F3", CultureInfo.InvariantCulture));
            }
            
            return ret;
        }

        public bool SetChCoupling(string ch, CouplingMode coupling)
        {
            string paramCh = ConvertChNameToParam(ch);
            // Sends the enum member's name as the coupling argument.
            return _comm.Send(paramCh + "coupling " + coupling.ToString());
        }

        public bool SetChEnable(string ch, bool enable)
        {
            string paramCh = ConvertChNameToParam(ch);
            return _comm.Send(paramCh + "DISPlay " + (enable ? "1" : "0"));
        }

        public bool SetChTrigger(string ch, double level)
        {
            string ChName = ConvertChNameToParam(ch);

            // The channel path is spliced into the middle of the command, so "CH1" yields
            // ":TRIGger:source:channel1:level 0.5" for a level of 0.5.
            return _comm.Send(":TRIGger:source" + ChName +  "level " + level.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Selects simple triggering, then source, slope and level, with each step sent only if the
        /// previous one succeeded. ParseChNo returns 0 for a main number it cannot parse, so the
        /// source command is skipped and the previous source stays. Any trigger type other than
        /// rising or falling is sent as BISLope. The hysteresis argument is not sent.
        /// </summary>
        public bool SetEdgeTrigger(string ch, EdgeTriggerType triggerType, double level, double hysteresis)
        {
            bool result = _comm.Send(":TRIGger:TYPE Simple");

            int mainCh = 0, subCh = 0;
            ParseChNo(ch, out mainCh, out subCh);

            if (result && mainCh > 0)
            {
                if (subCh > 0)
                {
                    result = _comm.Send(string.Format(":TRIGger:SIMPle:SOURce {0},{1}",mainCh ,subCh));
                }
                else
                {
                    result = _comm.Send(string.Format(":TRIGger:SIMPle:SOURce {0}", mainCh));
                }
            }

            string slopeMode;
            if (triggerType == EdgeTriggerType.RisingEdge)
            {
                slopeMode = "RISE";
            }
            else if (triggerType == EdgeTriggerType.FallingEdge)
            {
                slopeMode = "FALL";
            }
            else
            {
                slopeMode = "BISLope";
            }

            if (result)
            {
                result = _comm.Send(":TRIGGER:SIMPLE:SLOPE " + slopeMode);
            }

            if (result)
            {
                result = _comm.Send(":TRIGGER:SIMPLE:LEVEL " + level.ToString(CultureInfo.InvariantCulture));
            }

            return result;
        }
        #endregion

        #region sample rate

        /// <summary>
        /// On the series flagged in Open, sets record length and sample rate directly. On the other
        /// models, it sets the time per division to record length / sample rate / 10. For example,
        /// 1,000,000 points at 1,000,000 S/s gives 0.1, sent as "0.1S", so ten divisions span the
        /// whole record.
        /// </summary>
        public bool SetSampleRate(long sampleRate, long recordLength = 1000000)
        {
            bool result = true;

            if (isDLSeries)
            {
                result = _comm.Send(":acquire:rlength " + recordLength.ToString());
                if (result)
                {
                    result = _comm.Send(":timebase:srate " + sampleRate.ToString());
                }
            }
            else
            {
                double recordTime = (double)recordLength/(double)sampleRate/10;
                result = _comm.Send(":acquire:rlength " + recordLength.ToString())
                    && _comm.Send(":timebase:tdiv " + recordTime.ToString(CultureInfo.InvariantCulture) + "S");
            }

            return result;
        }

        /// <summary>
        /// Fills in 100000 for both outputs when a query fails. The sample rate is queried only
        /// after the record length query succeeds. Both replies are parsed as doubles and rounded
        /// to the nearest whole number.
        /// </summary>
        public bool GetSampleRate(out long sampleRate, out long recordLength)
        {
            sampleRate = 100000;
            recordLength = 100000;

            double rl = 0, sr = 0;
            bool result = _comm.QueryValue(":acquire:rlength?", ParseInvariant, ref rl);

            if (result)
            {
                recordLength = (long)Math.Round(rl);
                result = _comm.QueryValue(":timebase:srate?", ParseInvariant, ref sr);
                if (result)
                {
                    sampleRate = (long)Math.Round(sr);
                }
            }

            return result;
        }

        #endregion

        #region acq control

        /// <summary>
        /// Checks the run state first, so an instrument that is already acquiring gets no commands.
        /// On the flagged series, the acquisition mode is set to TRIGGER before single-trigger mode
        /// and START are sent.
        /// </summary>
        public bool StartSingleAcq()
        {
            bool result = false;
            bool acqing = false;
            if (_comm != null)
            {
                if (GetAcqState(out acqing))
                {
                    if (!acqing)
                    {
                        if (isDLSeries)
                        {
                            result = _comm.Send(":acquire:mmode TRIGGER");
                        }
                        else
                        {
                            result = true;
                        }

                        if(result)
                            result = _comm.Send(":TRIGger:MODE SINgle") && _comm.Send(":START");
                    }
                    else
                    {
                        result = true; // 已经在采集，则认为采集成功启动
                    }
                }
            }

            return result;
        }

        public bool StopAcq()
        {
            bool result = false;
            if (_comm != null)
            {
                result = _comm.Send(":STOP");
            }
            return result;
        }

        /// <summary>
        /// Turns headers off so the status reply is a plain integer for ushort.TryParse. The
        /// running flag is bit 0x1000 on the series flagged in Open and bit 0x1 on the others. If
        /// the query fails, isAcqing stays false and the method returns false.
        /// </summary>
        public bool GetAcqState(out bool isAcqing)
        {
            bool result = false;
            isAcqing = false;
            if (_comm != null && ToggleHeaderOnOff(false))
            {
                ushort status = 0;
                if (ToggleHeaderOnOff(false) && _comm.QueryValue(":STATus:CONDition?", ushort.TryParse, ref status))
                {
                    if (isDLSeries)
                    {
                        isAcqing = (status & 0x1000) > 0;
                    }
                    else
                    {
                        isAcqing = (status & 0x1) > 0;
                    }
                    result = true;
                }
            }

            return result;
        }

        public bool ForceTrigger()
        {
            if (_comm != null)
            {
                return _comm.Send(":MTRIGGER");
            }
            return false;
        }

        #endregion

        #region waveform read 

        /// <summary>
        /// A channel counts as having a waveform when its DISPLAY query returns exactly 1.
        /// </summary>
        public bool IsChWaveformExist(string ch, out bool exist)
        {
            bool ret = false;
            exist = false;
            if (_comm != null)
            {
                int exStatus = 0;
                ret = ToggleHeaderOnOff(false) 
                    && _comm.QueryValue(ConvertChNameToParam(ch) + "DISPLAY?",
                    int.TryParse, ref exStatus);
                if (ret)
                {
                    exist = exStatus == 1;
                }
            }
            return ret;
        }

        public bool GetWaveformDataLength(string ch, out long length)
        {
            length = 0;
            bool result = false;
            if(_comm != null)
            {
                long dataLen = 0;
                // Asks for the waveform length as a single instrument-wide value; the channel
                // argument is not part of the query.
                result = ToggleHeaderOnOff(false) && _comm.QueryValue(":WAVeform:LENGth?", long.TryParse, ref dataLen);
                if (result)
                {
                    length = dataLen;
                }
            }
            return result;
        }

        /// <summary>
        /// The sample interval is the reciprocal of the waveform sample rate, e.g. 1,000,000 gives
        /// 1e-6. The start time and unit keep their defaults.
        /// </summary>
        public bool GetWaveformXAxisParam(string ch, out DateTime startTime, out string unit, out double interval, out long triggerPos)
        {
            startTime = DateTime.MinValue;
            unit = "s";
            interval = 1;
            triggerPos = 0;

            double sr = 1;
            bool result = ToggleHeaderOnOff(false) 
                && _comm.QueryValue(":WAVEFORM:SRATE?", ParseInvariant, ref sr)
                && _comm.QueryValue(":WAVEFORM:TRIGGER?", long.TryParse, ref triggerPos);

            if (result)
            {
                interval = 1.0 / sr;
            }
            return result;
        }

        /// <summary>
        /// Selects a two-sample slice on the requested trace so the OFFSET and RANGE queries apply
        /// to that channel. This changes the instrument's selected slice, so a waveform read must
        /// select its own range again, as GetWaveformData does. For example, a RANGE of 8 with the
        /// 3200 divisor gives a scale of 0.0025 per count.
        /// </summary>
        public bool GetWaveformYAxisParam(string ch, out double offset, out double scale)
        {
            offset = 0;
            scale = 1;
            bool result = SelectWaveformSlice(ch, 0, 2);
            if (result)
            {
                result = ToggleHeaderOnOff(false) && _comm.QueryValue(":WAVEFORM:OFFSET?", ParseInvariant, ref offset)
                        && _comm.QueryValue(":WAVEFORM:RANGE?", ParseInvariant, ref scale);
                if (result)
                {
                    scale = scale / division;
                }
            }
            return result;
        }

        /// <summary>
        /// Drops the first and last character of the reply. The unit falls back to "V" when it
        /// comes out empty, and also when the query fails.
        /// </summary>
        public bool GetWaveformYAxisUnit(string ch, out string unit)
        {
            unit = "";
            bool result = ToggleHeaderOnOff(false) 
                && _comm.QueryValue(ConvertChNameToParam(ch) + "LSCALE:UNIT?" , out unit);
            if (result)
            {
                unit = unit.Substring(1, unit.Length-2);
            }
            if (unit.Length <= 0)
            {
                unit = "V";
            }
            return result;
        }

        /// <summary>
        /// Selects the trace and range, requests the block and checks that its size is (end -
        /// start) * DataWidth. For example, start 0 and end 1000 must give 2000 bytes, or the call
        /// returns false with rawData left null.
        /// </summary>
        public bool GetWaveformData(string ch,  long start, long end, out byte[] rawData)
        {
            rawData = null;

            bool result = false;
            if (_comm != null)
            {
                System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
                sw.Start();

                result = SelectWaveformSlice(ch, start, end);

                if (result)
                {
                    byte[] data = null;
                    sw.Restart();
                    result = ToggleHeaderOnOff(false)
                        && _comm.Send(":WAVeform:SEND?")
                        && _comm.ReceiveBlockData(out data, 1);

                    if (result)
                    {
                        result = data.Length == (end - start) * DataWidth;

                        if (result)
                        {
                            if (DataWidth == 2)
                            {
                                rawData = data;
                            }
                            else if (DataWidth == 1)
                            {
                                // The single-byte path sign-extends each byte to a short and
                                // copies the shorts into a byte array in host memory order. This
                                // gives callers the same two-bytes-per-sample layout as the WORD
                                // path.
                                short[] tmp = data.Select(b => (short)(sbyte)b).ToArray();
                                rawData = new byte[tmp.Length * 2];
                                Buffer.BlockCopy(tmp, 0, rawData, 0, rawData.Length);
                            }
                            else
                            {
                                throw new NotSupportedException();
                            }
                        }
                    }
                }
            }

            return result;
        }

        public bool GetWaveformData(string ch, long start, long end, out short[] datas)
        {
            datas = null;

            bool result = false;
            byte[] data = null;

            // BitConverter reads each pair in the host's byte order, so the received bytes are
            // taken to be in that order already.
            if (GetWaveformData(ch, start, end, out data))
            {
                // 2个字节一个单位
                datas = new short[end - start];
                for (int i = 0; i < (end - start); i++)
                {
                    datas[i] = BitConverter.ToInt16(data, i * 2);
                }
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Reads the raw samples first and the Y parameters second, because the Y query reselects a
        /// short slice on the instrument. Each value is raw * scale + offset. For example, raw 1600
        /// with scale 0.0025 and offset 0 gives 4.0.
        /// </summary>
        public bool GetWaveformData(string ch, long start, long end, out double[] datas)
        {
            datas = null;
            bool result = false;

            if (_comm != null)
            {
                short[] data = null;
                result = GetWaveformData(ch, start, end, out data);

                if (result)
                {
                    double yoffset = 0;
                    double yscale = 0;

                    System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
                    sw.Start();
                    result = GetWaveformYAxisParam(ch, out yoffset, out yscale);

                    if (result)
                    {
                        datas = data.Select(s => s * yscale + yoffset).ToArray();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Asks every candidate from GetSupportChList whether it has a waveform. The first failed
        /// query stops the loop and returns false, but channels found before it stay in chList.
        /// </summary>
        public bool GetWaveformChList(out List<string> chList)
        {
            chList = null;

            bool result = false;
            if (_comm != null)
            {
                chList = new List<string>();

                var allChNames = GetSupportChList();
                bool exist = false;
                result = true;
                foreach(string chName in allChNames)
                {
                    if(IsChWaveformExist(chName, out exist))
                    {
                        if (exist)
                        {
                            chList.Add(chName);
                        }
                    }
                    else
                    {
                        result = false;
                        break;
                    }
                }
            }

            return result;
        }
        #endregion
        #region image

        public bool GetDeviceImage(string path)
        {
            bool ret = false;
            if (_comm != null)
            {
                byte[] data = null;
                ret = ToggleHeaderOnOff(false) && _comm.Send(":IMAGE:SEND?");

                if (ret)
                {
                    // Waits a fixed four seconds after requesting the image before reading the
                    // block, which blocks the calling thread for that long.
                    Thread.Sleep(4000);
                    ret = _comm.ReceiveBlockData(out data, 1);
                }

                // An empty reply leaves ret true even though no file is written; a failed write is
                // logged and returns false.
                if (ret && data != null && data.Length != 0)
                {
                    try
                    {
                        File.WriteAllBytes(path, data);
                        ret = true;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                        ret = false;
                    }
                }
            }

            return ret;
        }

        #endregion

        #region private

        /// <summary>
        /// Sends the header setting as 1 or 0. Most query paths call this with false before
        /// querying, so replies come back without headers.
        /// </summary>
        bool ToggleHeaderOnOff(bool headerOn)
        {
            if (_comm != null)
            {
                return _comm.Send(string.Format(":COMMUNICATE:HEADER {0}", headerOn ? 1 : 0));
            }
            return false;
        }

        /// <summary>
        /// The end index is exclusive: end - 1 is sent as the last sample, so the range 0 to 2
        /// covers samples 0 and 1. WORD format is requested so each sample arrives as two bytes,
        /// matching DataWidth.
        /// </summary>
        bool SelectWaveformSlice(string ch, long start, long end)
        {
            bool ret = false;
            if (_comm != null)
            {
                // select channel
                ret = _comm.Send(string.Format(":WAVEFORM:TRACE {0}", GetChNoStr(ch)))
                    && _comm.Send(string.Format(":WAVEFORM:START {0}", start))
                    && _comm.Send(string.Format(":WAVeform:END {0}", end - 1))
                    && _comm.Send(":WAVEFORM:FORMAT WORD");
            }
            return ret;
        }

        /// <summary>
        /// On the series flagged in Open, asks each slot for its module: 4 slots when the stored
        /// model starts with "DL350", otherwise 16. Only modules in IsSupportModule's list are
        /// kept, and the two module codes named below add two sub-channel names each. The first
        /// failed query ends the scan. The other models always list CH1 to CH4 without querying.
        /// </summary>
        List<string> GetSupportChList()
        {
            List<string> chList = new List<string>();

            if (isDLSeries)
            {
                // 先判断插件类型
                bool result = true;
                int maxModule = deviceModel.StartsWith("DL350") ? 4 : 16;
                for (int slotNo = 1; slotNo <= maxModule && result; slotNo++)
                {
                    string module = "";
                    string basePath = string.Format(":channel{0}:", slotNo);
                    result = _comm.QueryValue(basePath + "module?", out module);
                    if(result && IsSupportModule(module))
                    {
                        if (module == "M720254" || module == "M720256")
                        {
                            chList.Add(string.Format("CH{0}_1", slotNo));
                            chList.Add(string.Format("CH{0}_2", slotNo));
                        }
                        else
                        {
                            chList.Add(string.Format("CH{0}", slotNo));
                        }                        
                    }
                }
            }
            else
            {
                for (int i = 1; i <= 4; i++)
                {
                    chList.Add(string.Format("CH{0}", i));
                }
            }
            return chList;
        }

        /// <summary>
        /// Expects a two-character prefix before the number. For example, "CH3_2" gives "3,2" and
        /// "CH5" gives "5"; any part that fails to parse falls back to 1. Only the last character
        /// is read as the sub-channel number.
        /// </summary>
        static string GetChNoStr(string ch)
        {
            string ret = "";

            int index = ch.IndexOf('_');
            if (index > 0)
            {
                int mainCh = 1, subCh = 1, tmpV = 1;
                if(int.TryParse(ch.Substring(2, index -2), out tmpV))
                {
                    mainCh = tmpV;
                }

                if (int.TryParse(ch.Substring(ch.Length -1), out tmpV))
                {
                    subCh = tmpV;
                }

                ret = string.Format("{0},{1}", mainCh, subCh);
            }
            else
            {
                int mainCh = 1, tmpV = 1;
                if (int.TryParse(ch.Substring(2), out tmpV))
                {
                    mainCh = tmpV;
                }

                ret = string.Format("{0}", mainCh);
            }

            return ret;
        }

        /// <summary>
        /// Uses the same parsing and fallback to 1 as GetChNoStr, but builds a command path. For
        /// example, "CH3_2" gives ":channel3:schannel2:" and "CH5" gives ":channel5:".
        /// </summary>
        static string ConvertChNameToParam(string ch)
        {
            string ret = "";

            int index = ch.IndexOf('_');
            if (index > 0)
            {
                int mainCh = 1, subCh = 1, tmpV = 1;
                if (int.TryParse(ch.Substring(2, index - 2), out tmpV))
                {
                    mainCh = tmpV;
                }

                if (int.TryParse(ch.Substring(ch.Length - 1), out tmpV))
                {
                    subCh = tmpV;
                }

                ret = string.Format(":channel{0}:schannel{1}:", mainCh, subCh);
            }
            else
            {
                int mainCh = 1, tmpV = 1;
                if (int.TryParse(ch.Substring(2), out tmpV))
                {
                    mainCh = tmpV;
                }

                ret = string.Format(":channel{0}:", mainCh);
            }

            return ret;
        }

        /// <summary>
        /// Parses like the two methods above but leaves 0 for any part that fails to parse, which
        /// lets SetEdgeTrigger tell an unparsed main channel from channel 1.
        /// </summary>
        static void ParseChNo(string ch, out int mainChNo, out int subChNo)
        {
            mainChNo = 0;
            subChNo = 0;

            int index = ch.IndexOf('_');
            if (index > 0)
            {
                int tmpV = 1;
                if (int.TryParse(ch.Substring(2, index - 2), out tmpV))
                {
                    mainChNo = tmpV;
                }

                if (int.TryParse(ch.Substring(ch.Length - 1), out tmpV))
                {
                    subChNo = tmpV;
                }
            }
            else
            {
                int tmpV = 1;
                if (int.TryParse(ch.Substring(2), out tmpV))
                {
                    mainChNo = tmpV;
                }
            }
        }

        /// <summary>
        /// Module support is an exact, case-sensitive match against this fixed list.
        /// </summary>
        static bool IsSupportModule(string module)
        {
            string[] supportModules = new string[]
            {
                "M720212",
                "M720211",
                "M720250",
                "M701251",
                "M720256",
                "M720254",
                "M701255",
                "M720268",
                "M701260",
                "M701250",
                "M701251"
            };
            return supportModules.Contains(module);
        }

        /// <summary>
        /// Inverse of CalcDiv, scaling by 10000 and truncating, e.g. 0.5 gives the RangeType value
        /// 5000.
        /// </summary>
        static RangeType CalcRange(double div)
        {
            return (RangeType)(int)(div * 10000);
        }

        static double CalcDiv(RangeType range)
        {
            return (int)range / 10000.0;
        }

        #endregion
    }


}
