/*
 * Drives data acquisition units over a raw socket or a TM link, polling a running scan and
 * reporting the latest reading of each channel. SetConfig stores the converted connection settings
 * that Connect and the send and receive helpers read, so it must run first. Connect opens the
 * link, makes each reading carry relative time, channel and alarm fields, and starts the scan.
 * ReadBasicInfo records the model in devType and the scan interval in _devInterval; these later
 * change how replies are parsed and how old cached data may be. ReadChannelInfo builds channels
 * from the scan list, and ReadData drains stored readings into a per-channel cache that it returns
 * only while no entry is too old.
 */
using System;

using MelviRix.Data.Core;
using ChType = MelviRix.Data.Core.ChannelType;
using System.IO.Ports;
using System.Collections.Generic;
using MelviRix.Driver;
using MelviRix.Log;
using System.Globalization;
using System.Text;
using System.Linq;


namespace MelviRix.Driver
{
    public class Keysight : DeviceCommBase
    {
        const int _bufSize = 20480;
        /// <summary>
        /// Joins successive error-queue entries in the text that Check_Error returns.
        /// </summary>
        const string endMark = "\r\n";
        byte[] _recvBuffer = new byte[_bufSize];

        IComm tmComm;

        /// <summary>
        /// Scan interval, replaced by ReadBasicInfo from TRIGger:TIMer?; ReadData scales it into
        /// the age limit for cached readings.
        /// </summary>
        TimeSpan _devInterval = new TimeSpan(0, 0, 10);

        /// <summary>
        /// Latest reading of one channel together with the time it was taken.
        /// </summary>
        class ChDataCache
        {
            public DateTime Timestamp;
            public double Value;

            public ChDataCache(DateTime timestamp, double value)
            {
                Timestamp = timestamp;
                Value = value;
            }
        }

        /// <summary>
        /// Keyed by the channel number inside each reading. Every R? reading overwrites its
        /// channel's entry, so the cache holds only the newest value per channel; Connect clears
        /// it.
        /// </summary>
        Dictionary<int, ChDataCache> _chDataCacheDict = new Dictionary<int, ChDataCache>();

        /// <summary>
        /// Passed to RecvString on Ethernet reads in RecvOneLineString.
        /// </summary>
        readonly byte[] headTrimBytes = { 0, 0x0a, 0x0d };
        
        /// <summary>
        /// Model field from *IDN?, set by ReadBasicInfo and empty until then. The two DAQ model
        /// strings switch the date parsing in ReadData and the block reader in RecvBlockData.
        /// </summary>
        string devType = "";

        /// <summary>
        /// Uses the _commParam stored by SetConfig; an Ethernet setting replaces the TM link with a
        /// socket to the configured host and port.
        /// </summary>
        public override bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null)
        {
            tmComm = new SyncTMComm();
            bool bRet = false;

            if (_commParam != null)
            {
                ((SyncTMComm)tmComm).Setup(_commParam, 5000);

                bRet = true;
            }
            else
            {
                MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Error, "_commParam is null.");
            }

            if (_commParam.CommType == CommType.Ethernet)
            {
                tmComm = new SyncSocket(_commParam.Ethernet.Host, (int)_commParam.Ethernet.Port, 5000, _commParam);
            }
            if (bRet)
            {
                bRet = tmComm.Open();
            }
 
            if (bRet)
            {

                // ABORt stops any scan already running before the reading format is changed.
                bRet = SendOneLineString(tmComm, "ABORt");

                if (bRet)
                {
                    // These formats make every reading carry a relative time, a channel number and
                    // an alarm after its value: the four comma-separated fields ReadData parses
                    // per reading.
                    bRet = SendOneLineString(tmComm, "FORMat:READing:TIME:TYPE RELative");
                    bRet = SendOneLineString(tmComm, "FORMat:READing:TIME ON");
                    bRet = SendOneLineString(tmComm, "FORMat:READing:CHANnel ON");
                    bRet = SendOneLineString(tmComm, "FORMat:READing:ALARm ON");

                    if (bRet)
                    {
                        // INITiate starts the scan whose stored readings ReadData later collects.
                        bRet = SendOneLineString(tmComm, "INITiate");
                    }

                    // 重新连接时需要把缓存清空，重新测量
                    _chDataCacheDict.Clear();
                }

                // A failed setup closes the link again.
                if (!bRet)
                {
                    tmComm.Close();
                }
            }
            else
            {
                MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Error, "Failed to connect device.");
            }

            return bRet;
        }

        public String Check_Error(IComm comm)//轮询错误队列
        {
            bool isError = false;
            String err="";
            try
            {
                string e = "";
                // Reads SYSTem:ERRor? until an empty reply or one starting with +0. An error entry
                // E followed by a +0 entry gives err = E, CRLF, then the +0 entry, so the returned
                // text includes the final no-error line. A failed query leaves e empty, which also
                // ends the loop.
                SendAndRecv(tmComm, "SYSTem:ERRor?", out e);
                err = e;
                while (e != "" && (!e.StartsWith("+0,")))//依次读取错误信息
                {
                    isError = true;
                    SendAndRecv(tmComm, "SYSTem:ERRor?", out e);
                    err = err + endMark + e;

                    // The whole accumulated text is logged on each pass, so earlier entries repeat
                    // in later log lines.
                    MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Error, "发生错误:" + err);

                }
                if (isError)
                {
                    SendOneLineString(tmComm, "*CLS");//若读到错误立刻清除错误队列
                }

            }
            catch (Exception)
            {
                // Only an exception reaches this log; err keeps whatever was read before it.
                MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Error, "获取错误信息失败.");
            }
            return err;
        }

        public override bool Disconnect(IComm comm)
        {
            // Stops the scan before closing; the send result is ignored, and true is always
            // returned.
            SendOneLineString(tmComm, "ABORt");
            tmComm.Close();

            MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Info, "Succeed to disconnect device.");

            return true;
        }

        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            // Types and ports pair by index, so the first type uses 5024 and the other three use
            // 5025.
            devTypes = new string[] { "KEYSIGHT-34970A", "KEYSIGHT-34972A","KEYSIGHT-DAQ970A", "KEYSIGHT-DAQ973A" };
            portNos = new ushort[] { 5024,5025,5025,5025 };
            configUrl = "http://{0}";
            id = 40043;

            return true;
        }

        public override bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            // Fails when *IDN? returns nothing or fewer than three fields, or when TRIGger:TIMer?
            // cannot be queried. The interval out value then stays at 10 seconds and _devInterval
            // keeps its previous value.
            fifoMode = false;
            timeCalib = false;
            serialNo = "";
            string sampling = "";
            interval = new TimeSpan(0, 0, 10);
            string strRecv1 = "";
            bool bRet1 = SendAndRecv(tmComm, "*IDN?", out strRecv1);

            if (bRet1 && (strRecv1.Length > 0))
            {
                string[] idn = strRecv1.Split(',');

                if (idn.Length > 2)
                {
                    // devType gets the model field that ReadData and RecvBlockData compare
                    // against.
                    devType = idn[1];
                    serialNo = idn[2];
                }
                else
                {
                    bRet1 = false;
                }
            }
            else
            {
                bRet1 = false;
            }
            

            if (bRet1&&SendAndRecv(tmComm, "TRIGger:TIMer?", out sampling))
            {
                // The value is written with the invariant culture, so '.' separates the fraction.
                string[] samps = this.ChangeDataToD(sampling).ToString(CultureInfo.InvariantCulture).Split('.'); ;
                // Whole seconds are split into hours, minutes and seconds within one day, and the
                // fraction becomes milliseconds. A reply of 10.5 seconds gives samps 10 and 5, so
                // 0 h, 0 m, 10 s and 500 ms.
                int Norm = int.Parse(samps[0]);
                int Extend = 0;
                int h = Norm % (24 * 3600) / 3600; ;
                int m = Norm % 3600 / 60; ;
                int s = Norm % 60; ;

                if (samps.Length == 2)
                {
                    // The fraction is padded or cut to three digits, so 5 becomes 500 ms and 1234
                    // becomes 123 ms.
                    Extend = int.Parse(samps[1].PadRight(3, '0').Substring(0, 3));
                }

                interval = new TimeSpan(0, h, m, s, Extend);
                _devInterval = interval;
            }
            else
            {
                bRet1 = false;
            }

            return bRet1;
        }

        public override bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            // Asks for the scan list, then queries each listed channel's configuration and builds
            // a NumberInCell channel named after its channel address, so 101 becomes channel 101
            // tagged CH101.
            bool res = false;
            List<ChannelInfo> chs = new List<ChannelInfo>();

            try
            {
                //获取所有的在扫描列表中的通道
                string strRecv1 = "";

                // The scan list arrives as a definite-length block read through the comm's own
                // block reader.
                if (SendOneLineString(tmComm, "ROUTe:SCAN?") && RecvBlockData(tmComm, out strRecv1, false) && !string.IsNullOrWhiteSpace(strRecv1))
                {
                    //得到的是(@101,102,103),所以截取101,102,103
                    strRecv1 = strRecv1.Replace("@", "");
                    // For (@101,102,103) the @ is removed, st is 0 and en is 12, so the substring
                    // of length en - 1 - st = 11 is 101,102,103.
                    int st = strRecv1.IndexOf('(');
                    int en = strRecv1.LastIndexOf(')');
                    if (st >= 0 && en > 0)
                    {
                        strRecv1.Substring(st + 1, en - 1 - st).Split(',').ToList().ForEach(
                            delegate (string line)
                            {

                                string strRecv2 = "";

                                if (SendAndRecv(tmComm, string.Format("CONF? (@{0})", line), out strRecv2))
                                {
                                    // CONF? replies are quoted and comma separated; the first
                                    // field names the function and decides the unit below.
                                    strRecv2 = strRecv2.Replace("\"", "");
                                    string[] a = strRecv2.Split(',');
                                    if (a.Length == 2)//只得到两个时
                                    {
                                        string[] item = a[0].Split(' ');
                                        ChangeDataToD(item[1]).ToString();
                                        ChangeDataToD(a[1]).ToString();

                                    }
                                    else if (a.Length == 4)//得到四个时
                                    {
                                        ChangeDataToD(a[2]).ToString();
                                        ChangeDataToD(a[3]).ToString();
                                    }

                                    ChannelInfo chInfo = new ChannelInfo()
                                    {
                                        no = int.Parse(line),      
                                        min = 0.0,           
                                        max = 200,      
                                        tagNo = "CH" + line,        
                                        tagComment = "CH" + line,
                                        type = (short)ChType.NumberInCell,
                                        decimalPoint = 5,
                                    };

                                    // Only the exact function TEMP TC asks the device for its
                                    // temperature unit, and an unrecognized unit reply leaves the
                                    // unit unset. Functions starting with VOLT get volts, those
                                    // starting with RES get ohms, and any other function gets no
                                    // unit.
                                    if (a[0] == "TEMP TC")
                                    {
                                        string sDisplayUnit = "";
                                        if (SendAndRecv(tmComm, string.Format("UNIT:TEMP? (@{0})", line), out sDisplayUnit))
                                        {
                                            switch (sDisplayUnit)
                                            {
                                                case "C":
                                                    chInfo.unit = "°C";
                                                    break;
                                                case "F":
                                                    chInfo.unit = "°F";
                                                    break;
                                                case "K":
                                                    chInfo.unit = "K";
                                                    break;
                                                default:
                                                    break;
                                            }
                                        }
                                    }
                                    else if (a[0].StartsWith("VOLT"))
                                    {
                                        chInfo.unit = "V";
                                    }
                                    else if (a[0].StartsWith("RES"))
                                    {
                                        chInfo.unit = "Ω";
                                    }

                                    Console.WriteLine(strRecv2);
                                    chs.Add(chInfo);

                                        // res becomes true once any channel is added, even if
                                        // CONF? queries for other channels fail and those channels
                                        // are skipped.
                                        res = true;
                                }
                            }
                        );
                    }
                }
            }
            catch (Exception ex)
            {
                // Drains and clears the device error queue before logging; channels collected
                // before the exception are still returned.
                Check_Error(tmComm);
                MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Error, string.Format("Failed to ReadChannelInfo. Exception:{0}", ex.Message));
            }

            channels = chs;

            return res;

        }

        public override bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            // Returns true only when the cache is non-empty and every entry is recent enough
            // compared with the device clock. dataTime is then the oldest cached timestamp;
            // otherwise it stays DateTime.MinValue.
            bool bRet = false;

            dataTime = DateTime.MinValue;

            DateTime devTime = DateTime.MinValue;

            string strDate1 = "";

            string strDate2 = "";
 

            // Device clock, used only for the age check below.
            if(SendAndRecv(tmComm, "SYSTem:DATE?",out strDate1) && SendAndRecv(tmComm, "SYSTem:TIME?", out strDate2))
            {
                if (devType == "DAQ970A" || devType == "DAQ973A")
                {
                    // Replies from the two DAQ models carry + signs and commas, which are
                    // rewritten into a dashed date and a colon-separated time for a
                    // culture-dependent parse; other models are parsed with a fixed pattern.
                    strDate1 = strDate1.Replace("+", "");
                    strDate1 = strDate1.Replace(",", "-");
                    strDate2 = strDate2.Replace(",", ":");
                    DateTime.TryParse(strDate1 + " " + strDate2, out devTime);
                }
                else
                {
                    DateTime.TryParseExact(strDate1 + " " + strDate2, "yyyy,MM,dd HH,mm,ss.fff", CultureInfo.CurrentCulture, DateTimeStyles.None, out devTime);
                }
            }

            dataDict = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;

            try
            {
                string ch = "";
                string baseTimer = "";

                // DATA:POIN? gives the number of stored readings. With +0 nothing is fetched, but
                // the existing cache is still checked and can still be returned.
                if (SendAndRecv(tmComm, "DATA:POIN?", out ch) && ch != "+0")
                {
                    SendAndRecv(tmComm, "SYST:TIME:SCAN?", out baseTimer);

                    // Scan start time, to which each reading's relative seconds are added; a reply
                    // that does not fit the pattern throws and takes the abort and restart path
                    // below.
                    DateTime baseTime = DateTime.ParseExact(baseTimer, "yyyy,MM,dd,HH,mm,ss.fff", CultureInfo.CurrentCulture);

                    // R? reads and erases the stored readings, so each reading is fetched only
                    // once.
                    if (SendOneLineString(tmComm, "R?") && RecvBlockData(tmComm, out ch, true))
                    {
                        //"+9.91000000E+001 SCAN,+3.74000004E-001,301,MEM,"
                        string[] chItems = ch.Split(',');

                        // Readings come in groups of four fields: value with unit, relative
                        // seconds, channel and alarm. In the example the value is 99.1, the time
                        // is base plus 374 ms and the channel is 301. The i < Length - 3 guard
                        // skips a trailing incomplete group, such as the empty item after a final
                        // comma.
                        for (int i = 0; i < chItems.Length; i += 4)
                        {
                            if (i < chItems.Length - 3)
                            {
                                double Relativetime = double.Parse(chItems[i + 1], CultureInfo.InvariantCulture);
                                string value = chItems[i].Split(' ')[0];

                                double sensorValue = ChangeDataToD(value);
                                //RelativeTime
                                DateTime time = baseTime.AddMilliseconds(Relativetime * 1000);
                                _chDataCacheDict[int.Parse(chItems[i + 2])] = new ChDataCache(time, sensorValue);
                            }
                        }
                    }
                }


                if (_chDataCacheDict.Any())
                {
                    //Keysight返回的测量数据再加系统时间
                    //设备不支持NTP对时，只能通过交换机来对时
                    int limitMs = Math.Max(10000, (int)Math.Round(_devInterval.TotalMilliseconds * 1.5));
                    DateTime timeLimit = devTime.AddMilliseconds(-limitMs);

                    // 检查最老的数据是否过期
                    if(_chDataCacheDict.All(kv => kv.Value.Timestamp >= timeLimit))
                    {
                        foreach (var kv in _chDataCacheDict)
                        {
                            // 数据加入缓存，不检查数据有效性，在Recorder中处理
                            dataDict[kv.Key] = new List<double> { kv.Value.Value };
                        }

                        // 采用数据缓存最老的时间
                        dataTime = _chDataCacheDict.Min(kv => kv.Value.Timestamp);

                         bRet = true;
                    }
                    else
                    {
                        // A stale entry stays in the cache, so reads keep returning false until
                        // that channel gets a newer reading or Connect clears the cache.
                        DateTime oldestTime = _chDataCacheDict.Select(kv => kv.Value.Timestamp).Min();
                        MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Warning, 
                            string.Format("Keysight data cache is too old, oldest time: {0}, dev time: {1}, span: {2}.", oldestTime, devTime, (devTime - oldestTime)));
                    }

                }
            }
            catch (Exception ex)
            {
                Check_Error(tmComm);
                // On failure the scan is aborted and started again, and the read returns false.
                if (SendOneLineString(tmComm, "ABORt"))
                {
                    SendOneLineString(tmComm, "INITiate");
                }
                bRet = false;
                MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Error, string.Format("Failed to ReadData. Exception:{0}", ex.Message));
            }

            return bRet;


        }

        private double ChangeDataToD(string strData)
        {
            // Parses instrument numbers with the invariant culture. The exact texts
            // +9.90000000E+37 and -9.90000000E+37 become double.MaxValue and double.MinValue, and
            // anything unparsable becomes NaN. The match is textual, so +9.9E+37 parses to an
            // ordinary 9.9e37.
            double value = 0;
            string ch3 = strData.Trim();

            if (ch3 == "+9.90000000E+37")
            {
                value = double.MaxValue;
            }
            else if (ch3 == "-9.90000000E+37")
            {
                value = double.MinValue;
            }
            else if (!double.TryParse(ch3, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value))
            {
                value = double.NaN;
            }

            return value;
        }

        public override bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            // Converts the generic serial settings into the TM link's own fields, then stores
            // param and channels for Connect and the send and receive helpers. SerialCRLF becomes
            // plain Serial with a tail trim size of 2, and every other type gets 1.
            if (param.CommType == CommType.SerialCRLF)
            {
                param.CommType = CommType.Serial;
                param.TMTrimTailSize = 2;
            }
            else
            {
                param.TMTrimTailSize = 1;
            }

            if (param.CommType == CommType.Serial)
            {

                // The port name is reduced to its number, so COM3 becomes 3.
                param.TMRS232.Port = Int16.Parse(param.RS232.Port.ToLower().Replace("com", ""));
                TMBaudRate TMRS232BaudRate;
                // The baud rate maps to an enum member by name, so 9600 maps to Baud_9600; an
                // unknown rate returns false before param or channels are stored.
                if (!Enum.TryParse("Baud_" + param.RS232.BaudRate, out TMRS232BaudRate))
                {
                    return false;
                }

                // 8-N-2 is the default. Only one stop bit with None, Even or Odd parity picks a
                // one-stop-bit format; every other combination stays 8-N-2.
                param.TMRS232.Format = TMFormat.PD_8_N_2;
                if (param.RS232.StopBits == StopBits.One)
                {
                    switch (param.RS232.Parity)
                    {
                        case Parity.None:
                            param.TMRS232.Format = TMFormat.PD_8_N_1;
                            break;
                        case Parity.Even:
                            param.TMRS232.Format = TMFormat.PD_8_E_1;
                            break;
                        case Parity.Odd:
                            param.TMRS232.Format = TMFormat.PD_8_O_1;
                            break;
                        default:
                            break;
                    }
                }
                param.TMRS232.HandShake = TMHandShake.NoFlowControl;
                param.TMRS232.BaudRate = TMRS232BaudRate;
            }
            
            _channels = channels;
            _commParam = param;

            return true;
        }

        bool SendAndRecv(IComm comm, string command, out string dataValue)
        {
            // dataValue stays empty when the send fails; a received reply is cut at its first line
            // end by RecvOneLineString.
            dataValue = "";

            bool bRet = SendOneLineString(comm, command);

            if (bRet)
            {
                bRet = RecvOneLineString(comm, out dataValue);
            }

            return bRet;
        }

        bool SendOneLineString(IComm comm, string command)
        {
            // Commands end with LF over Ethernet and with CR on other links.
            if (_commParam.CommType == CommType.Ethernet)
            {
                return comm.SendString(command + "\n");
            }
            else
            {
                return comm.SendString(command + "\r");
            }
        }

        bool RecvBlockData(IComm comm, out string dataValue, bool readData = false)
        {
            // Reads one definite-length block and decodes its payload as ASCII text. Only the R?
            // read on the two DAQ models (readData true) uses the local ReceiveSCPIBlock, after
            // checking that the link is open; every other read goes through the comm's own block
            // reader.
            dataValue = "";

            byte[] buf = null;
            bool bRet;
            if (readData)
            {
                if (devType == "DAQ970A" || devType == "DAQ973A")
                {
                    bRet = comm.IsOpen() && ReceiveSCPIBlock(comm, out buf, _commParam.TMTrimTailSize, 2048);
                }
                else
                {
                    bRet = comm.ReceiveSCPIBlock(ref buf, 0, 2048);
                }
            }
            else
            {
                bRet = comm.ReceiveSCPIBlock(ref buf, 0, 2048);
            }
            

            if (bRet && (buf != null))
            {
                dataValue = Encoding.ASCII.GetString(buf, 0, buf.Length);
            }

            return bRet;
        }

        private static bool ReceiveSCPIBlock(IComm commObj, out byte[] buf, int trimTailSize, int batchDataSize)
        {
            // Reads the # and the digit-count byte, then that many length digits: #3123 gives len
            // 3 and qty 123. The payload is then read as a string, and only the text before its
            // first LF is kept; a missing LF, or one at position 0, fails the read.
            buf = null;
            byte[] recvBuf = new byte[32];
            // Without a leading #, the first byte received is logged and the read fails.
            bool bRet = Receive(commObj, recvBuf, 0, 2) && recvBuf[0] == '#';

            var enterBuf = new byte[] { 0x0A };


            if (bRet)
            {
                int len = recvBuf[1] - '0';// Header length

                bRet = Receive(commObj, recvBuf, 0, len);

                if (bRet == true)
                {
                    int qty = 0;

                    for (int i = 0; i < len; i++)
                    {
                        qty = qty * 10 + (recvBuf[i] - '0');
                    }

                    string s = "";


                    bRet = commObj.RecvString(out s, enterBuf);

                    if (bRet)
                    {
                        int endIndex = s.IndexOf((char)enterBuf[0]);

                        if (endIndex > 0)
                        {
                            buf = Encoding.ASCII.GetBytes(s.Substring(0, endIndex));
                        }
                        else
                        {
                            bRet = false;
                            MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Error, string.Format("Can not find end mark in Keysight.ReceiveSCPIBlock(). result:{0}, s: {1}", bRet, s));
                        }
                    }
                    else
                    {
                        MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Error, "commObj.RecvString failed in Keysight.ReceiveSCPIBlock().");
                    }
                }
                else
                {
                    MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Error, "Receive head length error in Keysight.ReceiveSCPIBlock().");
                }
            }
            else
            {
                MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Error, string.Format("Receive head error in Keysight.ReceiveSCPIBlock(). result:{0}, block header: {1}", bRet, recvBuf[0]));
            }

            return bRet;
        }

        private static bool Receive(IComm commObj, byte[] buf, int offset, int size)
        {
            // Keeps calling the comm's Receive at offset plus the bytes received so far until size
            // bytes have arrived, so a header split across reads still arrives whole; the first
            // failed call stops the loop and returns false.
            bool bRet = true;
            int receivedSize = 0;

            while (receivedSize < size && bRet)
            {
                int bufReceivedSize = 0;

                bRet = commObj.Receive(buf, offset + receivedSize, size - receivedSize, ref bufReceivedSize);

                if (bRet)
                {
                    receivedSize += bufReceivedSize;
                }
            }

            return bRet;
        }

        bool RecvOneLineString(IComm comm, out string dataValue)
        {
            bool b = false;
            if (_commParam.CommType == CommType.Ethernet)
            {
                // Ethernet reads pass headTrimBytes to RecvString.
                b = comm.RecvString(out dataValue, null, headTrimBytes);
            }
            else
            {
                b = comm.RecvString(out dataValue, null);
            }
            // The reply is cut at its first CR, or if there is none at its first LF, so +0,x
            // followed by CR LF becomes +0,x. A reply with neither is reported as a failure even
            // though text arrived.
            if (dataValue.IndexOf("\r") >= 0)
            {
                dataValue = dataValue.Substring(0, dataValue.IndexOf("\r"));
            }
            else if (dataValue.IndexOf("\n") >= 0)
            {
                dataValue = dataValue.Substring(0, dataValue.IndexOf("\n"));
            }
            else
            {
                b = false;
            }
             return b;
        }

    }
}
