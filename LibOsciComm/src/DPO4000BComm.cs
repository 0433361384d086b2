using MelviRix.Osci;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using static MelviRix.Osci.InvariantNumber;

namespace MelviRix.Osci
{
    /// <summary>
    /// Link for the DPO4054B model only; screenshots, channel enable and reading the sample rate
    /// are not supported and return false.
    /// </summary>
    public class DPO4000BComm : IOscilloscopeComm
    {
        TMCTL.TMCTLComm _comm = null;
        readonly int DataWidth = 2; // wave data width in byte


        public DPO4000BComm()
        {
            _comm = null;
        }

        #region base implement
        /// <summary>
        /// Returns false if a connection already exists; unlike the DLM class, no header command is
        /// sent at open.
        /// </summary>
        public bool Open(string host)
        {
            bool ret = false;
            if (_comm == null)
            {
                _comm = new TMCTL.TMCTLComm();

                ret = _comm.Open(host, 8, (string modelStr) => {
                    return modelStr.StartsWith("DPO4054B");   
                });
                if (!ret)
                {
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

        public bool SetTriggereMode(string mode = "EDGe")
        {
            return _comm.Send("TRIGger:A:TYPe " + mode);
        }

        public bool SetTriggerPosition(double percent)
        {
            return _comm.Send("HORizontal:POSition " + percent.ToString("F1", CultureInfo.InvariantCulture));
        }

        #endregion

        #region scope channel control

        public bool SetChRange(string ch, RangeType range)
        {
            // This family divides by 1000, not 10000 like the DLM class, so the same RangeType
            // value gives a scale ten times larger.
            double div = ((int)range) / 1000.0;
            return _comm.Send(ConvertChNameToParam(ch) + ":SCALE " + div.ToString("F3", CultureInfo.InvariantCulture));
        }

        public bool SetChCoupling(string ch, CouplingMode coupling)
        {
            string cmStr = "";

            if(coupling == CouplingMode.Dc || coupling == CouplingMode.Ac)
            {
                cmStr = coupling.ToString();
            }
            else
            {
                // Any coupling other than DC or AC is sent as DCREJect.
                cmStr = "DCREJect";
            }

            return _comm.Send(ConvertChNameToParam(ch) + ":COUPling " + cmStr);
        }

        public bool SetChEnable(string ch, bool enable)
        {
            return false;
        }

        public bool SetChTrigger(string ch, double level)
        {
            // ConvertChNameToParam returns a bare name such as "CH2", used both as the source and
            // in the level command.
            bool result = _comm.Send("TRIGGER:A:EDGE:SOURCE " + ConvertChNameToParam(ch));

            if (result)
            {
                result = _comm.Send("TRIGger:A:LEVel:" + ConvertChNameToParam(ch) + " " + level.ToString("F1", CultureInfo.InvariantCulture));
            }

            return result;
        }

        /// <summary>
        /// Slope and hysteresis are ignored; only the source and level are set.
        /// </summary>
        public bool SetEdgeTrigger(string ch, EdgeTriggerType triggerType, double level, double hysteresis)
        {
            bool result = _comm.Send("TRIGger:A:TYPe EDGe");

            if (result)
            {
                result = SetChTrigger(ch, level);
            }

            return result;
        }

        public bool SetSampleRate(long sampleRate, long recordLength = 1000000)
        {
            // Sends 1/sampleRate as the horizontal scale; recordLength is ignored.
            double time = 1.0 / sampleRate;
            return _comm.Send("HORizontal:SCAle " + time.ToString(CultureInfo.InvariantCulture));
        }

        public bool GetSampleRate(out long sampleRate, out long recordLength)
        {
            sampleRate = 100000;
            recordLength = 100000;
            return false;
        }
        #endregion

        #region acq control

        /// <summary>
        /// Unlike the DLM class, returns false when a capture is already running.
        /// </summary>
        public bool StartSingleAcq()
        {
            bool result = false;
            bool acqing = false;
            if (_comm != null)
            {
                if(GetAcqState(out acqing))
                {
                    if(!acqing)
                        result = _comm.Send("ACQuire:STOPAfter SEQuence") && _comm.Send("ACQuire:STATE RUN");
                }
            }

            return result;
        }

        public bool StopAcq()
        {
            bool result = false;
            if (_comm != null)
            {
                result = _comm.Send("ACQuire:STATE STOP");
            }
            return result;
        }

        public bool GetAcqState(out bool isAcqing)
        {
            bool result = false;
            isAcqing = false;
            if (_comm != null && ToggleHeaderOnOff(false))
            {
                string run = "";
                if (_comm.QueryValue("ACQuire:STATE?", out run))
                {
                    // A STATE reply of "1" means running.
                    isAcqing = run == "1";
                    result = true;
                }
            }

            return result;
        }

        public bool ForceTrigger()
        {
            if (_comm != null)
            {
                return _comm.Send("TRIGger FORCe");
            }
            return false;
        }

        #endregion

        #region waveform read 

        public bool IsChWaveformExist(string ch, out bool exist)
        {
            bool ret = false;
            exist = false;
            if (_comm != null && _comm.Send(string.Format("DATa:SOUrce {0}", ConvertChNameToParam(ch)))) 
            {
                string existStr = "";
                if (_comm.QueryValue("WFMOutpre?", out existStr))
                {
                    // 通道存在时返回的字符串类似于："1;8;RP;INT;128;0;1.000E0;0,-5.000E-5;0.000E0;2.400E-2,"V";2.000E1,"V";5.000E-4;300;100000;1,0;-4.600E1;2.000E-2;NONE"
                    exist = existStr.Count(c => c == ';') > 15; // 通道不存在时，返回类似于："0;2;RI;ANA;1000;5.000E-7;-5.000E-5;0.000E0;-4.680E0,"V";8.000E-2,"V";0.000E0;300;0,1;-4.600E1;2.000E-2;NONE"

                    ret = true;
                }
            }
            return ret;
        }

        public bool GetWaveformDataLength(string ch, out long length)
        {
            length = 0;
            bool result = false;
            if (_comm != null && _comm.Send(string.Format("DATa:SOUrce {0}", ConvertChNameToParam(ch))))
            {
                string wfmOutput;
                if (ToggleHeaderOnOff(false) && _comm.QueryValue("WFMOutpre:WFId?", out wfmOutput))
                {
                    // Strips the quotes, then parses the fifth comma field without its last 7
                    // characters as the point count.
                    wfmOutput = wfmOutput.Substring(1, wfmOutput.Length - 2);
                    String[] wfmInfo = wfmOutput.Split(',');
                    result = long.TryParse(wfmInfo[4].Substring(0, wfmInfo[4].Length-7), out length);
                }
            }
            return result;
        }

        public bool GetWaveformXAxisParam(string ch, out DateTime startTime, out string unit, out double interval, out long triggerPos)
        {
            startTime = DateTime.MinValue;
            unit = "";
            interval = 1;
            triggerPos = 0;

            // A one-point slice is enough to select the source so the preamble queries refer to
            // this channel.
            bool result = SelectWaveformSlice(ch, 0, 1);

            if (result)
            {
                double xOffset = 0, xIncr = 0;
                string xUnit = "";
                result = ToggleHeaderOnOff(false) && _comm.QueryValue(":WFMOutpre:XZEro?", ParseInvariant, ref xOffset)
                    && _comm.QueryValue(":WFMOutpre:XINcr?", ParseInvariant, ref xIncr)
                    && _comm.QueryValue(":WFMOutpre:XUNit?", out xUnit);

                if (result)
                {
                    // Fails unless the x unit is the quoted "s".
                    result = xUnit == "\"s\"";

                    if (result)
                    {
                        unit = xUnit.Substring(1, xUnit.Length-2);
                        interval = xIncr;
                        // The trigger sample index is -XZEro/XINcr; for example, -5e-5 / 1e-6
                        // gives 50.
                        triggerPos = (long)Math.Round(((-1) * xOffset / xIncr));
                    }
                }
            }

            return result;
        }

        public bool GetWaveformYAxisParam(string ch, out double offset, out double scale)
        {
            offset = 0;
            scale = 1;
            double yOff = 0;
            bool result = SelectWaveformSlice(ch, 0, 1);
            if (result)
            {
                // A sample is (raw - YOFf) * YMUlt + YZEro, so the vertical position YOFf is
                // folded into offset.
                result = ToggleHeaderOnOff(false) && _comm.QueryValue(":WFMOutpre:YZEro?", ParseInvariant, ref offset)
                        && _comm.QueryValue(":WFMOutpre:YMUlt?", ParseInvariant, ref scale)
                        && _comm.QueryValue(":WFMOutpre:YOFf?", ParseInvariant, ref yOff);
                offset -= yOff * scale;
            }
            return result;
        }

        public bool GetWaveformYAxisUnit(string ch, out string unit)
        {
            unit = "";
            bool result = SelectWaveformSlice(ch, 0, 1);

            if (result)
            {
                result = ToggleHeaderOnOff(false) && _comm.QueryValue(":WFMOutpre:YUNit?", out unit);
                if (result)
                {
                    unit = unit.Substring(1, unit.Length-2);
                }
            }
            return result;
        }

        public bool GetWaveformData(string ch, long start, long end, out byte[] rawData)
        {
            rawData = null;

            bool result = false;
            if (_comm != null)
            {
                System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
                sw.Start();

                // The window runs from start to end, exclusive of end.
                result = SelectWaveformSlice(ch, start, end);

                if (result)
                {
                    byte[] data = null;
                    sw.Restart();
                    result = ToggleHeaderOnOff(false)
                        && _comm.Send("CURVe?")
                        && _comm.ReceiveBlockData(out data);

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

        public bool GetWaveformChList(out List<string> chList)
        {
            chList = null;

            bool result = false;
            if(_comm != null)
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
            return false;
        }


        #endregion

        #region private

        /// <summary>
        /// Names outside CH1 to CH4 silently fall back to CH1.
        /// </summary>
        private string ConvertChNameToParam(string ch)
        {
            string ret = "CH1";

            var supportChList = GetSupportChList();
            if(supportChList.Contains(ch))
            {
                ret = ch;
            }

            return ret;
        }

        bool ToggleHeaderOnOff(bool headerOn)
        {
            if (_comm != null)
            {


                return _comm.Send(string.Format("HEADER {0}", headerOn ? 1 : 0));
            }
            return false;
        }

        bool SelectWaveformSlice(string ch, long start, long end)
        {
            bool ret = false;
            if (_comm != null)
            {
                // select channel
                ret = _comm.Send(string.Format("DATa:SOUrce {0}", ConvertChNameToParam(ch)))
                    && _comm.Send(string.Format("DATa:STARt {0}", start + 1))
                    && _comm.Send(string.Format("DATa:STOP {0}", end))
                    && _comm.Send("DATa:ENCdg SRIbinary")
                    && _comm.Send(string.Format("DATa:WIDTH {0}", DataWidth));
            }
            return ret;
        }

        List<string> GetSupportChList()
        {
            return new List<string> { "CH1", "CH2", "CH3", "CH4" };
        }

        #endregion
    }
}
