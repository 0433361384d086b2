/*
 * Drives a Graphtec GL240/GL840 data logger over a text command link on an IComm, with each
 * command sent as an ASCII line ending in CR LF. The expected call order is Connect, ReadBasicInfo
 * (which learns the model and so the channel count), ReadChannelInfo (which records each channel's
 * input type and range), SetConfig with the resulting channel list, and then repeated ReadData
 * calls. ReadData gets one binary block of 16-bit raw values and scales each one with the type and
 * range that ReadChannelInfo stored. A single receive buffer is shared by the line reader and the
 * block reader, so each receive overwrites what the previous one left.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

using MelviRix.Data.Core;
using MelviRix.Log;
using EventLogEntryType = MelviRix.Log.EventLogEntryType;

namespace MelviRix.Driver
{
    public class GL840 : DeviceCommBase
    {
        #region connection control

        /// <summary>
        /// Only opens the link and logs the outcome; the reconnect flag and recipe are not used,
        /// and the Open result is returned either way.
        /// </summary>
        public override bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null)
        {
            var ret = comm.Open();
            if (ret)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Succeed to connect GL840 device.");
                return ret;
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to connect GL840 device.");
                return ret;
            }
        }

        public override bool Disconnect(IComm comm)
        {
            // Returns true after closing, whatever happened inside Close.
            comm.Close();
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Succeed to disconnect GL840 device.");
            return true;
        }

        public override bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            // Nothing is sent to the device; the stored channel list is what ReadData later loops
            // over, so this must be called with the detected channels before reading data.
            _commParam = param;
            _channels = channels;
            return true;
        }

        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            // devTypes and portNos are parallel arrays: each model at index i listens on
            // portNos[i].
            devTypes = new string[] { "GRAPHTEC-GL240", "GRAPHTEC-GL840" };
            portNos = new ushort[] { 8023, 8023 };
            configUrl = "http://{0}";
            id = 40052; // this will be updated by system
            return true;
        }

        public override bool ReadBasicInfo(IComm comm, out string serialNo, out System.TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            // These defaults are what the caller gets when a query fails or the interval reply
            // cannot be parsed, for example 1 second.
            serialNo = "";
            interval = new TimeSpan(0, 0, 1);
            fifoMode = false;
            timeCalib = false;

            var ret = "";
            var success = SendAndRecvOneLine(comm, "*IDN?", out ret, _timeout);
            if (success)
            {
                var comps = ret.Split(',');
                // The identity reply is comma-separated and needs at least three fields, with the
                // maker first and the model second, compared without regard to case.
                if (comps.Length > 2 && comps[0].ToUpper() == "GRAPHTEC" && (comps[1].ToUpper() == "GL240" || comps[1].ToUpper() == "GL840"))
                {
                    devType = comps[1].ToUpper();
                    // The model fixes chNum, which is the number of channels ReadChannelInfo will
                    // query: 10 for GL240 and 20 for GL840.
                    if (devType == "GL240")
                    {
                        this.chNum = 10;
                    }
                    else
                    {
                        this.chNum = 20;
                    }
                    success = SendAndRecvOneLine(comm, ":DATA:SAMP?", out ret, _timeout);
                    if (success)
                    {
                        var val = 0;
                        // "MS" is checked before "S" because a millisecond reply also ends in S.
                        // For example, "100MS" gives 100 ms and "2S" gives 2 seconds; a number
                        // that fails to parse leaves the 1 second default in place.
                        if (ret.EndsWith("MS"))
                        {
                            if (int.TryParse(ret.Substring(0, ret.Length - 2), out val))
                            {
                                interval = new TimeSpan(0, 0, 0, 0, val);
                            }
                            success = true;
                        }
                        else if (ret.EndsWith("S"))
                        {
                            if (int.TryParse(ret.Substring(0, ret.Length - 1), out val))
                            {
                                interval = new TimeSpan(0, 0, 0, val);
                            }
                            success = true;
                        }
                        else
                        {
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Can not analyze :DATA:SAMP? return string. ret:{0}", ret));
                        }
                    }
                    else
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Send :DATA:SAMP? command error in GL840.ReadBasicInfo.");
                    }
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Device type is error in GL840.ReadBasicInfo. Ret:{0}", ret));
                    success = false;
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Send *IDN? command error in GL840.ReadBasicInfo.");
            }
            // If *IDN? succeeds but the model does not match, success is set to false and the
            // method reports failure.
            return success;
        }

        public override bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            // The two lists are filled in channel order so that list index idx matches channel
            // idx+1. ConvertChADData depends on that alignment, so both are cleared before a fresh
            // scan.
            chInputType.Clear();
            chRangeType.Clear();
            channels = new List<ChannelInfo>();
            bool success = true;
            // The loop stops at the first failed query, so channels after the failing one are
            // neither queried nor listed.
            for (int idx = 0; idx < this.chNum && success; ++idx)
            {
                var chNo = idx + 1;
                var ret = "";
                var ret2 = "";
                var cmd = string.Format(":AMP:CH{0}:INP?", chNo);
                success = SendAndRecvOneLine(comm, cmd, out ret, _timeout);
                // If the input query failed, ret is empty, which falls through to the
                // unsupported-type branch.
                if (ret == "DC")
                {
                    // Check input mode first. DC, TEMP, RH
                    cmd = string.Format(":AMP:CH{0}:RANG?", chNo);
                    success = SendAndRecvOneLine(comm, cmd, out ret2, _timeout);
                    if (success)
                    {
                        chInputType.Add(ret);
                        chRangeType.Add(ret2);

                        // This is DC voltage channel, add voltage CH.
                        if (ret2.EndsWith("MV"))
                        {
                            double max = 100;
                            double.TryParse(ret2.Substring(0, ret2.Length - 2), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out max);
                            var vch = new ChannelInfo()
                            {
                                no = chNo,
                                tagNo = string.Format("CH{0:D02}", chNo),
                                tagComment = string.Format("CH{0:D02}", chNo),
                                decimalPoint = 3,
                                min = 0,
                                max = max,
                                unit = "mV",
                                type = 260,
                            };
                            channels.Add(vch);
                        }
                        else
                        {
                            double max = 100;
                            // The last character (the V) is removed before parsing, so "10V" gives
                            // max 10. TryParse writes 0 to max when parsing fails, which is why
                            // "1-5V" is corrected on the next lines.
                            double.TryParse(ret2.Substring(0, ret2.Length - 1), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out max);
                            var vch = new ChannelInfo()
                            {
                                no = chNo,
                                tagNo = string.Format("CH{0:D02}", chNo),
                                tagComment = string.Format("CH{0:D02}", chNo),
                                decimalPoint = 3,
                                min = 0,
                                max = max,
                                unit = "V",
                                type = 260,
                            };
                            // The 1-5V range cannot be parsed as one number, so its bounds are set
                            // directly to 1 and 5.
                            if(ret2 == "1-5V")
                            {
                                vch.min = 1;
                                vch.max = 5;
                            }
                            channels.Add(vch);
                        }
                    }
                }
                else if (ret == "TEMP") // T/C
                {
                    // Check input mode first. DC, TEMP, RH
                    cmd = string.Format(":AMP:CH{0}:TEMPR?", chNo);
                    success = SendAndRecvOneLine(comm, cmd, out ret2, _timeout);
                    if (success)
                    {
                        chInputType.Add(ret);
                        chRangeType.Add(ret2);

                        // Thermocouple channels get fixed 0 to 100 ℃ metadata whatever the
                        // reported range; the range string is kept only for value scaling.
                        var ch = new ChannelInfo()
                        {
                            no = chNo,
                            tagNo = string.Format("CH{0:D02}", chNo),
                            tagComment = string.Format("CH{0:D02}", chNo),
                            decimalPoint = 1,
                            min = 0,
                            max = 100,
                            unit = "℃",
                            type = 260,
                        };
                        channels.Add(ch);
                    }
                }
                else if (ret == "RH")
                {
                    // No range query is sent for humidity channels.
                    chInputType.Add(ret);
                    chRangeType.Add(ret2);
                    var ch = new ChannelInfo()
                    {
                        no = chNo,
                        tagNo = string.Format("CH{0:D02}", chNo),
                        tagComment = string.Format("CH{0:D02}", chNo),
                        decimalPoint = 2,
                        min = 0,
                        max = 100,
                        unit = "%",
                        type = 260,
                    };
                    channels.Add(ch);
                }
                else
                {
                    success = false;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Found unsupported channel type in GL840.ReadChannelInfo. Ret: " + ret);
                }
            }

            return success;
        }

        public override bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            var dt = DateTime.MinValue;
            var data = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;

            // Both the send result and the block receive result decide the return value.
            var ret = SendOneLine(comm, ":MEAS:OUTP:ONE?");
            if(ret)
            {
                // The block lands at the start of the shared buffer, which holds 2 bytes per
                // channel. With the 2048 byte limit, only the first 1024 channel slots can be
                // filled.
                ret = comm.ReceiveSCPIBlock(ref _recvBuffer, 0, 1024 * 2);
                if(ret)
                {
                    // The loop count comes from the list given to SetConfig, while scaling uses
                    // the lists built by ReadChannelInfo; a channel with no stored type converts
                    // to 0.
                    for(int idx = 0; idx < _channels.Count; ++idx)
                    {
                        var adVal = ConvertBufferData(_recvBuffer, idx * 2);
                        var realVal = ConvertChADData(idx, adVal);
                        // Dictionary keys are 1-based channel numbers, and each holds a
                        // one-element list.
                        data.Add(idx + 1, new List<double> { realVal });
                    }
                }
            }
            if (!ret)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "ReadData failed in GL840.ReadData()");
            }
            // No timestamp is read from the device, so dataTime is always DateTime.MinValue.
            dataTime = dt;
            dataDict = data;
            return ret;
        }

        public override int WriteData(IComm comm, Dictionary<int, double> dataDict)
        {
            // Nothing is sent to the device, and the method always reports 0.
            return 0;
        }
        #endregion

        #region lowlevel
        private readonly char[] trimChars = { '\0', '\n', '\r' };
        /// <summary>
        /// This buffer is reused by ReceiveLine and ReadData, so text or data from one call is only
        /// valid until the next receive.
        /// </summary>
        byte[] _recvBuffer = new byte[_bufSize];
        const int _bufSize = 1024 * 20;
        int _timeout = 3000;
        List<string> chInputType = new List<string>(); // detected channel input type. DC, TEMP, RH.
        List<string> chRangeType = new List<string>(); // detected channel range type. 0 ~ 100mV, 1~10V, etc const.
        string devType = ""; // detetRecorder Type: GL240 or GL840.
        int chNum = 20;

        /// <summary>
        /// This is scratch space reused by every conversion so that no array is allocated per
        /// sample.
        /// </summary>
        byte[] valBuf = new byte[2];
        short ConvertBufferData(byte[] buf, int index)
        {
            // The bytes are swapped before BitConverter reads them, so a pair stored high byte
            // first, such as 0x01, 0x02, is read as 0x0102 = 258 on a little-endian machine.
            valBuf[0] = buf[index + 1];
            valBuf[1] = buf[index];
            return BitConverter.ToInt16(valBuf, 0);
        }

        double ConvertChADData(int chIndex, short adValue)
        {
            // chIndexBase 0;

            double val = 0;
            // An index beyond the detected channels returns 0 instead of throwing.
            if(chIndex >= 0 && chIndex < chInputType.Count)
            {
                string inputType = chInputType[chIndex];
                string range = chRangeType[chIndex];

                if (inputType == "DC")
                {
                    // range handling.
                    if (range == "100MV" || range == "1V" || range == "10V" || range == "100V")
                    {
                        val = adValue / 2.0;
                    }
                    else if (range == "20MV" || range == "200MV" || range == "2V" || range == "20V")
                    {
                        val = adValue / 1.0;
                    }
                    else if (range == "50MV" || range == "500MV" || range == "5V" || range == "50V" || range == "1-5V")
                    {
                        val = adValue / 4.0;
                    }
                    else
                    {
                        val = adValue;
                    }

                    // display value unit handle. PrincipalUnit = mV/Digit
                    if (range == "20MV")
                    {
                        val /= 1000.0; // 10uV/digit
                    }
                    else if (range == "50MV" || range == "100MV" || range == "200MV")
                    {
                        val /= 100; // 100uV/digit
                    }
                    else if (range == "500MV")
                    {
                        val /= 10.0; // 1mV/digit
                    }
                    else if (range == "1V" || range == "2V")
                    {
                        val /= 10000;   // 10mV/digit
                    }
                    else if (range == "5V" || range == "10V" || range == "20V" || range == "1-5V")
                    {
                        val /= 1000;    // 100mV/digit
                    }
                    else if (range == "50V" || range == "100V")
                    {
                        val /= 100.0;   // 10V/Digit
                    }
                    else
                    {
                        val /= 1.0; // 1mV
                    }
                }
                else if (inputType == "TEMP")
                {
                    // 32765 and the error codes 0x8003 to 0x8008 mark an invalid reading and are
                    // reported as Double.MaxValue; any other value goes through the normal conversion.
                    if (adValue != 32765 && ((ushort)adValue < 0x8003 || (ushort)adValue > 0x8008)) // 7FFD normal. 8003 err open, 8004 err IMP, 8005 err Over, 8008 err Noisy
                    {

                        // ConvertRange to value handle.
                        if (range == "100")
                        {
                            val = adValue / 2.0;
                        }
                        else if (range == "500")
                        {
                            val = adValue / 4.0;
                        }
                        else
                        {
                            val = adValue / 1.0;
                        }

                        // display value unit handle. PrincipalUnit = 0.1'C/Digit
                        if (range == "100" || range == "200")
                        {
                            val /= 100.0; // 0.01'C;
                        }
                        else
                        {
                            val /= 10.0; // 0.1'C
                        }
                    }
                    else
                    {
                        val = Double.MaxValue;
                    }
                }
                else
                {
                    // Types other than DC and TEMP, which in practice means RH, are halved and
                    // then scaled to percent. For example, raw 10000 becomes 50.0.
                    val = adValue / 2.0; // eg: Percent RH
                    val /= 100.0; // 0.01%
                }
            }
            return val;
        }

        bool ReceiveLine(IComm comm, out string response, int timeout)
        {
            int readSize = 0;
            // The read stops at a line feed (0x0A). Replies of 2 bytes or fewer count as empty
            // text but still return the receive result.
            bool retVal = comm.Receive(_recvBuffer, ref readSize, timeout, new byte[] { 0x0A }, null);
            if(retVal && readSize > 2)
            {
                response = ASCIIEncoding.UTF8.GetString(_recvBuffer, 0, readSize);
                // The last two characters are dropped on the assumption that the line ends in CR
                // LF; for example, "DC\r\n" becomes "DC".
                response = response.Substring(0, response.Length - 2);
                return retVal;
            }
            response = "";
            return retVal;
        }

        bool SendOneLine(IComm comm, string command)
        {
            // send write command
            command += "\r\n";
            var cmdArr = Encoding.ASCII.GetBytes(command);
            return comm.Send(cmdArr, cmdArr.Length);
        }

        bool SendAndRecvOneLine(IComm comm, string command, out string response, int timeout)
        {
            response = "";
            // send command
            command += "\r\n";
            var cmdArr = Encoding.ASCII.GetBytes(command);
            var ret = comm.Send(cmdArr, cmdArr.Length);
            if(ret)
            {
                ret = ReceiveLine(comm, out response, timeout);
            }
            // When the reply is longer than the command without its CR LF, that many leading
            // characters are removed as an echoed prefix. A short reply such as "DC" is kept
            // unchanged.
            if(ret && response.Length > (command.Length - 2))
            {
                response = response.Substring((command.Length - 2));
            }
            return ret;
        }

        #endregion
    }

    static class GL840SoloTest
    {
        /// <summary>
        /// Runs the full sequence by hand against one device: SetConfig with no channels, Connect,
        /// ReadBasicInfo, ReadChannelInfo, SetConfig with the detected channels, then 50 reads
        /// printed to the console.
        /// </summary>
        internal static void TestGL840()
        {
            // GL840<->GL840Driver->SyncSocket
            CommParam commParam = new CommParam();
            commParam.CommType = CommType.Ethernet;
            commParam.Ethernet.Host = "192.168.0.1";
            commParam.Ethernet.Port = 8023;
            commParam.ExtData = "GRAPHTEC-GL840,admin,,";

            // create comm instance;
            IComm comm = new SyncSocket(commParam.Ethernet.Host, commParam.Ethernet.Port, 5000, commParam);

            // prepare channel config info
            List<ChannelInfo> chInfo = new List<ChannelInfo>();
            // This preset list is replaced by the detected channels when ReadChannelInfo runs.
            for (int idx = 0; idx < 20; ++idx)
            {
                var ch = new ChannelInfo()
                {
                    no = idx + 1,
                    min = 0,
                    max = 100,
                    decimalPoint = 3,
                    unit = "℃",
                };
                chInfo.Add(ch);
            }

            // GL840 instance;
            var recorder = new GL840();
            // Only the connection parameters matter at this point; the real channel list is
            // supplied after detection.
            recorder.SetConfig(comm, commParam, new TimeSpan(0, 0, 1), null);
            bool ret = recorder.Connect(comm, true, null);

            if (ret)
            {
                // this will get detected device channel info;
                var serial = "";
                var sampRate = new TimeSpan(0, 0, 0, 0, 100);
                var fifoMode = false;
                var timeCalib = false;
                ret = recorder.ReadBasicInfo(comm, out serial, out sampRate, out fifoMode, out timeCalib);

                // need some parameters, so should be retreived.
                if (ret)
                {
                    ret = recorder.ReadChannelInfo(comm, out chInfo);
                }
                if (ret)
                {
                    // This second SetConfig is what lets ReadData know how many channels to
                    // unpack.
                    ret = recorder.SetConfig(comm, commParam, sampRate, chInfo);
                }
                // read real value
                for (int idx = 0; idx < 50; ++idx)
                {
                    var dt = DateTime.MinValue;
                    Dictionary<int, List<double>> dataDict = null;
                    var sessionChanged = false;
                    var configChanged = false;

                    Stopwatch sw = new Stopwatch();
                    sw.Start();
                    ret = recorder.ReadData(comm, out dt, out dataDict, out configChanged, out sessionChanged);
                    if (ret)
                    {
                        sw.Stop();
                        var elapsed = sw.ElapsedMilliseconds;
                        if (dataDict != null)
                        {
                            // data display.
                            Console.Write("ChNum:{0}, DataNum{1},", dataDict.Count, dataDict.FirstOrDefault().Value.Count);
                            foreach (var kv in dataDict)
                            {
                                Console.Write("CH{0}:{1},", kv.Key, kv.Value[0]);
                            }
                            Console.WriteLine("");
                        }
                    }
                    // wait Some ms;
                    System.Threading.Thread.Sleep(80);
                }
                // Disconnect is reached only when Connect succeeded.
                recorder.Disconnect(comm);
            }
        }

    }
}
