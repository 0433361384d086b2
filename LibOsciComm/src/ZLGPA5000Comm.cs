using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MelviRix;
using MelviRix.TMCTL;
using MelviRix.Log;
using SyncSocket = MelviRix.Driver.SyncSocket;
using static MelviRix.Osci.InvariantNumber;

namespace MelviRix.Osci
{
    /// <summary>
    /// The PA5000 device communication class implementation.
    /// </summary>
    public class ZLGPA5000Comm : IOsciDeviceComm
    {
        private SyncSocket comm;        // TCPIP communication stream

        private bool isAcqData;         // flag of acquire data state

        public const short ADRange = 32767;
        public const short ADInvalid = -32768;
        public const short ADMax = 32767;
        public const short ADMin = -32767;

        /// <summary>
        /// Device basic information.
        /// </summary>
        public OsciDevice Device
        {
            get;
            set;
        }
        private int timeout = 5000;     // (ms)
        private int tMTrimTailSize = 2; // trimming tail size

        /// <summary>
        /// Constructor
        /// </summary>
        public ZLGPA5000Comm()
        {
            comm = null;
            Device = new OsciDevice();
            Device.SampleRate = 100 * 1000;
            Device.RecordTime = (long)CommonDevParams.RecordTime850;
            Device.PreTrigger = 10;
            Device.LogicType = MultiLogicType.Null;

            // create the instances of Channels
            Device.Channels = new List<OsciChannel>();
        }

        /// <summary>
        /// Open device connection and get device ID.
        /// </summary>
        /// <param name="host">host IP address</param>
        /// <returns>true if successful, otherwise false.</returns>
        public bool Open(string host)
        {
            if (!host.Contains(","))
            {
                // With no port given, 9988 is appended so the split below always yields an address
                // and a port.
                host += ",9988";  
            }
            string[] groups = host.Split(',');
            // The host string is "address,port"; the port part is parsed with Convert.ToInt32, so
            // a non-numeric port throws here instead of returning false.
            comm = new SyncSocket(groups[0], Convert.ToInt32(groups[1]), timeout, tMTrimTailSize);
            bool ret = comm.Open();

            if (ret)
                ret = comm.Send("*IDN?");
            if (ret)
            {
                string strResult = "";
                if (comm.Receive(out strResult))
                {
                    // The identification reply is comma separated. Field 1 is the model, field 2
                    // the serial number and field 3 the firmware version, whose first character is
                    // dropped. A reply with fewer than four fields leaves the device info
                    // unchanged, but Open still returns true.
                    string[] ss = strResult.Replace("\r\n", "").Split(',');
                    if (ss.Length >= 4)
                    {
                        Device.DevModel = ss[1];
                        Device.SerialNo = ss[2];
                        // Substring(1) throws if the firmware field is empty.
                        Device.FirmVersion = ss[3].Substring(1);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Close device connection.
        /// </summary>
        public void Close()
        {
            if (comm != null)
            {
                comm.Close();
                comm = null;
            }
        }

        /// <summary>
        /// Receive Setting.
        /// </summary>
        /// <returns>true if success, otherwise false.</returns>
        public bool ReceiveSetting()
        {
            bool isSuccess = true;
            int elementNum = 0;
            List<int> elementNos = new List<int>();
            string strResult = "";

            // The device reports its update period, either in milliseconds ("10mS") or in seconds
            // ("0.5S"). It is converted to seconds before the rate is derived.
            if (isSuccess && comm.QueryValue(":RATE?", out strResult))
            {
                double t = 1;
                if (strResult.EndsWith("mS"))
                    t = Convert.ToDouble(strResult.Replace("mS", ""), CultureInfo.InvariantCulture) / 1000;
                else
                    t = Convert.ToDouble(strResult.Replace("S", ""), CultureInfo.InvariantCulture);
                // The stored rate is 2000 divided by the period in seconds. For example, "10mS"
                // gives t = 0.01, which is stored as 200000. A period of zero would make t zero
                // and the division produce infinity before the cast.
                Device.SampleRate = (long)(2000/t);
            }
            else 
            {
                isSuccess = false;
            }

            if (isSuccess)
            {
                // read modules
                Device.Channels.Clear();
                for (int i = 1; i <= 7; i++)
                {
                    int flagPresent = 0;
                    // A failed presence query stops nothing inside the loop, but it leaves
                    // isSuccess false for the steps after the loop.
                    isSuccess = comm.QueryValue<int>(":SYSTem:CHANnel:ELEMent" + i + "?", int.TryParse, ref flagPresent);
                    string moduleType = "";
                    string sn = "";
                    if (isSuccess && flagPresent == 1)
                    {   // present
                        
                        isSuccess = comm.QueryValue(":SYSTem:UPDAte:CHCardType" + i + "?", out moduleType);
                        isSuccess = comm.QueryValue(":SYSTem:UPDAte:SN" + i + "?", out sn);
                        MakeOsciDeviceChannel(i - 1, moduleType, sn);

                        elementNos.Add(i);
                        elementNum++;
                    }
                }
            }

            if (isSuccess)
            {
                strResult = "";
                if (comm.QueryValue(":VOLTage:RANGe?", out strResult))
                {
                    // Ranges come back one per element, separated by ';'. Only as many as both the
                    // reply and the detected elements allow are applied.
                    string[] vs = strResult.Split(';');
                    for (int i = 0; (i < elementNum) && (i < vs.Length); i++)
                    {
                        double t = double.Parse(vs[i], CultureInfo.InvariantCulture);
                        // v = (range range * 2)  * 1.2 / 32767
                        Device.Channels[i * 2].Scale = t * 2 * 1.2 / ADRange;
                        Device.Channels[i * 2].Offset = 0;
                        // The range is stored in thousandths, so 600 V becomes RangeType 600000.
                        // CalcRange divides by 1000 to get back to volts.
                        Device.Channels[i * 2].Range = (RangeType)(int)(t * 1000);
                    }

                    // (Re)Calculate Scale and A
                    for (int i = 0; i < elementNum; i++)
                    {
                        int t = 0;
                        double at = 1;
                        if (isSuccess) isSuccess = comm.QueryValue<int>(":SCALing:STATe:VOLTage:ELEMent" + elementNos[i] + "?", int.TryParse, ref t);
                        if (isSuccess)
                        {
                            if (t == 1) 
                            {
                                Device.Channels[i * 2].ABModeOn = true;
                                isSuccess = comm.QueryValue<double>(":SCALing:PT:ELEMent" + elementNos[i] + "?", ParseInvariant, ref at);
                                if (isSuccess) 
                                {
                                    Device.Channels[i * 2].A = at;
                                }
                            }
                            else
                            {
                                Device.Channels[i * 2].ABModeOn = false;
                                Device.Channels[i * 2].A = 1;
                            }
                            // When scaling is off, A is 1 and the scale stays unchanged.
                            Device.Channels[i * 2].Scale *= Device.Channels[i * 2].A;
                        }
                    }
                }
            }
            if (isSuccess)
            {
                strResult = "";
                string strCT = "";
                // The external sensor flags and the current ranges are both ';' lists with one
                // entry per element, and they are read by the same index.
                if (comm.QueryValue(":CURRent:EXTSensor?", out strCT))
                {
                    if (comm.QueryValue(":CURRent:RANGe?", out strResult))
                    {
                        string[] vs = strResult.Split(';');
                        string[] vs2 = strCT.Split(';');
                        for (int i = 0; (i < elementNum) && (i < vs.Length); i++)
                        {
                            double t = 0;
                            if (vs2[i] == "1") // with external CT
                            {
                                Device.Channels[i * 2 + 1].ConType = 2; // 0-Shunt, 1-CT and Shunt, 2-CT only
                                t = double.Parse(vs[i], CultureInfo.InvariantCulture);
                                Device.Channels[i * 2 + 1].Range = (RangeType)(int)(t * 1000);
                                Device.Channels[i * 2 + 1].Ratio = 1;
                                double recvD = 0;
                                if (comm.QueryValue<double>(":CURRent:SRATio:ELEMent" + elementNos[i] + "?", ParseInvariant, ref recvD))
                                {
                                    // The current span is recomputed from the sensor ratio, with
                                    // 1000 treated as the neutral ratio. For example, a range of 5
                                    // with a ratio of 500 gives t = 10. If the ratio query fails,
                                    // t stays at the raw range value.
                                    t = t * 1000 / recvD;
                                    if (recvD == 1000)
                                    {
                                        Device.Channels[i * 2 + 1].ABModeOn = false;
                                    }
                                    else
                                    {
                                        Device.Channels[i * 2 + 1].ABModeOn = true;
                                        Device.Channels[i * 2 + 1].B = 0;
                                        // The A factor is 1000 / ratio, so a ratio of 500 gives A
                                        // = 2.
                                        Device.Channels[i * 2 + 1].A = 1000 / recvD;
                                    }
                                }
                            }
                            else // integrated
                            {
                                int ctFlag = 0;
                                double ctValue = 1;

                                Device.Channels[i * 2 + 1].ConType = 0; // 0-Shunt, 1-CT and Shunt, 2-CT only
                                t = double.Parse(vs[i], CultureInfo.InvariantCulture);
                                Device.Channels[i * 2 + 1].Range = (RangeType)(int)(t * 1000);
                                Device.Channels[i * 2 + 1].ABModeOn = false;
                                Device.Channels[i * 2 + 1].B = 0;
                                Device.Channels[i * 2 + 1].A = 1;

                                if (isSuccess) isSuccess = comm.QueryValue<int>(":SCALing:STATe:CURRent:ELEMent" + elementNos[i] + "?", int.TryParse, ref ctFlag);
                                if (isSuccess && ctFlag == 1)
                                {
                                    isSuccess = comm.QueryValue<double>(":SCALing:CT:ELEMent" + elementNos[i] + "?", ParseInvariant, ref ctValue);
                                    if (isSuccess)
                                    {
                                        Device.Channels[i * 2 + 1].Ratio = ctValue;
                                    }
                                }
                                else
                                {
                                    Device.Channels[i * 2 + 1].Ratio = 1;
                                }

                            }
                            // This uses the same counts-to-units formula as voltage. A CT ratio
                            // multiplies the scale, and Ratio is 1 whenever no CT scaling applies.
                            Device.Channels[i * 2 + 1].Scale = t * 2 * 1.2 / ADRange;
                            Device.Channels[i * 2 + 1].Scale *= Device.Channels[i * 2 + 1].Ratio;
                            Device.Channels[i * 2 + 1].Offset = 0;
                        }
                    }
                }
            }

            if (isSuccess)
            {
                for (int i = 0; i < elementNum; i++)
                {
                    string strF = "";
                    string strCTF = "";
                    // Line filter replies are read but not stored. The bandwidth of both channels
                    // is always set to 0.
                    isSuccess = comm.QueryValue(":FILTer:VOLTage:LINE:ELEMent" + elementNos[i] + "?", out strF);
                    isSuccess = comm.QueryValue(":FILTer:CURRent:LINE:ELEMent" + elementNos[i] + "?", out strCTF);
                    Device.Channels[i * 2].BWidth = 0;
                    Device.Channels[i * 2 + 1].BWidth = 0;
                }
            }
            if (isSuccess)
            {
                for (int i = 0; i < elementNum; i++)
                {
                    string strF = "";
                    string strCTF = "";
                    int chF = 0;
                    if (isSuccess)
                    {
                        isSuccess = comm.QueryValue(":FILTer:VOLTage:FREQuency:ELEMent" + elementNos[i] + "?", out strF)
                            && comm.QueryValue(":FILTer:CURRent:FREQuency:ELEMent" + elementNos[i] + "?", out strCTF);
                        if (isSuccess)
                        {
                            // A single cutoff is kept per element and applied to both its
                            // channels, taken from the voltage setting. A mismatch is only logged.
                            if (strF != strCTF)
                                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("The voltage frequency filtering and current frequency filtering settings of Element{0} are inconsistent.", elementNos[i]));
                            // Strings other than the four listed leave the cutoff at 0, the same
                            // as "OFF".
                            if (strF == "OFF")
                                chF = 0;
                            else if (strF == "1KHz")
                                chF = 1000;
                            else if (strF == "500Hz")
                                chF = 500;
                            else if (strF == "100Hz")
                                chF = 100;
                        }
                    }
                    Device.Channels[i * 2].FreqCutoff = chF;
                    Device.Channels[i * 2 + 1].FreqCutoff = chF;
                }
            }
            if (isSuccess)
            {
                // U1;U1;I1;I1; 
                string strSync = "";
                // The reply has one ';' entry per element, such as "U1" or "I2". The letter
                // selects the voltage or current source and the digit selects the element.
                isSuccess = comm.QueryValue(":SYNChronize?", out strSync);
                if (isSuccess)
                {
                    string[] vs = strSync.Split(';');
                    for (int i = 0; i < elementNum; i++)
                    {
                        // Each entry must have at least two characters. A shorter entry throws
                        // from Substring.
                        if (vs[i].Substring(0, 1) == "U")
                        {
                            int s = Convert.ToInt32(vs[i].Substring(1, 1));
                            Device.Channels[2 * i].Synchronization = s * 2 - 1;     //1-U1, 3-U2
                            Device.Channels[2 * i + 1].Synchronization = s * 2 - 1;
                        }
                        else if (vs[i].Substring(0, 1) == "I")
                        {
                            int s = Convert.ToInt32(vs[i].Substring(1, 1));
                            Device.Channels[2 * i].Synchronization = s * 2;         //2-I1, 4-I2
                            Device.Channels[2 * i + 1].Synchronization = s * 2;
                        }
                        else
                        {
                            // An unrecognised source falls back to the element's own voltage
                            // channel.
                            Device.Channels[2 * i].Synchronization = 2 * i + 1;
                            Device.Channels[2 * i + 1].Synchronization = 2 * i + 1;
                        }
                    }
                }
            }
            if (isSuccess)
            {
                string strW = "";
                isSuccess = comm.QueryValue(":WIRing?", out strW);
                if (isSuccess)
                {
                    Device.Wiring = strW;
                }
            }
            return isSuccess;
        }

        /// <summary>
        /// Send Init Setting. (Need Serial number and Channel number)
        /// </summary>
        /// <returns>true if success, otherwise false.</returns>
        public bool SendInitSetting()
        {
            // Only the update period is sent. SendSetting reuses this and sends nothing else.
            return comm.Send(":RATE 10ms");
        }

        /// <summary>
        /// Send Setting.
        /// </summary>
        /// <returns>true if success, otherwise false.</returns>
        public bool SendSetting()
        {
            return SendInitSetting();
        }

        /// <summary>
        /// Start the AD Values Acquire.
        /// </summary>
        /// <param name="isReadDevSampleRate">is read the device sample rate(optional), default is true</param>
        /// <returns></returns>
        public bool StartAcq(bool isReadDevSampleRate = true)
        {
            bool ret = false;

            if (comm != null)
            {
                // U1, I1, U2, I2.
                string sFOnePattern = "{0}w,{1},0,0,";
                string s = ":NUMeric:AITEM ";
              
                for (int i = 0; i < Device.Channels.Count; i++)
                {
                    s += string.Format(sFOnePattern, (i % 2 == 0) ? "U" : "I", (Device.Channels[i].ChNo + 1) / 2);
                }
                // The trailing comma from the last item is cut. If there are no channels, the
                // substring is just the command with its final space removed.
                ret = comm.Send(s.Substring(0, s.Length - 1));
                if (ret)
                {
                    ret = comm.Send(":NUMeric:FrameCache ON");
                }
                if (ret)
                {
                    // The flag is set only when both commands succeeded, and ReadData refuses to
                    // read until then.
                    isAcqData = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// Stop Acquire AD Values
        /// </summary>
        /// <returns></returns>
        public bool StopAcq()
        {
            bool ret = (comm != null);

            if (ret)
            {
                ret = comm.Send(":NUMeric:FrameCache OFF");
            }

            // The flag is cleared even when the stop command could not be sent, so reads stop
            // either way.
            isAcqData = false;

            return ret;
        }
        /// <summary>
        /// 获取设备累计丢帧
        /// </summary>
        /// <returns></returns>
        public int GetLostDataCount()
        {
            int c = 0;
            // -1 signals that the query failed, which keeps it distinct from a real count of zero.
            if (!comm.QueryValue<int>(":NUMeric:FrameLostCount?", int.TryParse, ref c)) c = -1;
            return c;
        }
        /// <summary>
        /// Read the device data. (AD value)
        /// </summary>
        /// <param name="data">data</param>
        /// <returns></returns>
        public bool ReadData(out byte[] data)
        {
            data = null;
            bool ret = (comm != null && isAcqData);

            if (ret)
            {
                ret = comm.Send(":NUMeric:AVALue?");
            }
            if (ret)
            {
                // The expected block size is 8000 bytes per channel plus 2. For example, 4
                // channels expect 32002 bytes.
                int length = 8000 * Device.Channels.Count + 2;
                ret = comm.ReceivePA5000Block(out data, length, CommonDevParams.PA5000DataNum);
            }

            return ret;
        }

        /// <summary>
        /// Get Device State. (This Device not wrok here)
        /// </summary>
        /// <param name="isAcq">if true, acquires; otherwise not acquire</param>
        /// <param name="isRec">if true, records; otherwise not record</param>
        /// <returns></returns>
        public bool GetDevStatus(out bool isAcq, out bool isRec)
        {
            // There is no device query here. Both values mirror the local acquisition flag, and
            // the method always returns true.
            isAcq = isAcqData;
            isRec = isAcqData;
            return true;
        }

        /// <summary>
        /// Get device time.(Not Support)
        /// </summary>
        /// <returns>device time</returns>
        public DateTime GetDeviceTime()
        {
            throw new NotSupportedException();
        }
        
        /// <summary>
        /// Save Data To Hard Disk. (Not Support).
        /// </summary>
        /// <returns></returns>
        public bool SaveData()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Record to local hard disk. (Not Support).
        /// </summary>
        /// <returns></returns>
        public bool SetRecordToHD()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Show or hide channels. The show channel group must be displayed together; the hide channel group can be displayed together. (Not Support).
        /// The legal channel waveform (Channel list item Enable = 1) must bo included in  the show channel group, not contains in hide channel group.
        /// The Channel Waveform Settings (Color, Position, Border, etc.) and the Unit Settings need to be set for the showing waveform channels.
        /// When hide channel is displayed, need to clear hide channel Waveform Settings (Color, Position, Boarder, etc.) and Unit Settings.
        /// After executing the command, the Allvalues and channel data will still be obtained via the Allvalues and LstChValue.
        /// </summary>
        /// <param name="showCHannels">The list of the showing Channel</param>
        /// <param name="hideCHannels">The list of the hiding Channel</param>
        /// <returns></returns>
        public bool ChannelsShowOrHide(List<OsciChannel> showCHannels, List<OsciChannel> hideCHannels)
        {
            return true;
        }

        public bool ReceiveSetting(string[] allowedModel)
        {
            return ReceiveSetting();
        }

        /// <summary>
        /// Test query, see the command XML define to check the return value
        /// </summary>
        /// <param name="cmd">command</param>
        /// <param name="buf">reveive string</param>
        /// <returns></returns>
        public bool TestCommand(string cmd, out string buf)
        {
            buf = "";
            bool ret = comm.Send(cmd);

            if (ret)
                ret = comm.Receive(out buf);
            return ret;
        } 

        /// <summary>
        /// Test the command see the XML Define (setting or query no return value)
        /// </summary>
        /// <param name="cmd">Send Command</param>
        /// <returns></returns>
        public bool TestSendCommand(string cmd)
        {
            return comm.Send(cmd);
        }

        /// <summary>
        /// Starting record. (Not Support).
        /// </summary>
        /// <returns></returns>
        public bool StartRec()
        {
            return true;
        }
        /// <summary>
        /// Stop record. (Not Support).
        /// </summary>
        /// <returns></returns>
        public bool StopRec()
        {
            return true;
        }

        /// <summary>
        /// Turn LCD Light On. (Not Support).
        /// </summary>
        /// <param name="host">Host name or IP Address</param>
        /// <returns></returns>
        public bool TurnLcdOn(string host)
        {
            return true;
        }

        /// <summary>
        /// Turn LCD Light off. (Not Support).
        /// </summary>
        /// <param name="host">Host name or IP Address</param>
        /// <returns></returns>
        public bool TurnLcdOff(string host)
        {
            return true;
        }

        /// <summary>
        /// Get the acquisition start time. (Not Support).
        /// </summary>
        /// <param name="startTime">acquisition start Time</param>
        /// <returns></returns>
        public bool GetAcqStartTime(out DateTime startTime)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Execute Latch. (Not Support).
        /// </summary>
        /// <returns></returns>
        public bool ExecLatch()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets the number of data records that can be read from the file.
        /// </summary>
        /// <returns></returns>
        public long GetFileDataNum()
        {
            return 0;
        }

        /// <summary>
        /// Get latch count, and check reach end. (Not Support).
        /// </summary>
        /// <param name="count">Latch Count</param>
        /// <param name="reachEnd">if reach end</param>
        /// <returns></returns>
        public bool GetLatchCount(out long count, out bool reachEnd)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Get Raw Data. (Not Support).
        /// </summary>
        /// <param name="chNo">Channel Number From 1 to n.</param>
        /// <param name="subChNo">Sub Channel Number From 0 to n. The main channel is the number 0, and the sub channel is 1, 2 and so on. It is used for high-end channel DC component and is currently not supported.</param>
        /// <param name="sampleRateRatio">Sample rate divisor, set to 1 no calcReal acquisition</param>
        /// <param name="lastLatchCount">last latch count</param>
        /// <param name="latchCount">latch count</param>
        /// <param name="data">data</param>
        /// <param name="dataCount">data count</param>
        /// <returns></returns>
        public bool GetRawData(int chNo, int subChNo, int sampleRateRatio, long lastLatchCount, long latchCount, ref byte[] data, ref long dataCount)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Set Up Trigger Mode. (Not Support).
        /// </summary>
        /// <returns></returns>
        public bool SetupMode()
        {
            return true;
        }

        /// <summary>
        /// Set ranges. (Not Support).
        /// </summary>
        /// <param name="newRanges">The list of new range</param>
        /// <returns></returns>
        public bool SetRange(List<OsciChannel> newRanges)
        {
            return true;
        }

        /// <summary>
        /// Get State. (Not Support).
        /// </summary>
        /// <returns></returns>
        public int GetStatusCondition()
        {
            return 0;
        }

        /// <summary>
        /// Is Running or not. (Not Support).
        /// </summary>
        /// <returns></returns>
        public bool IsRunning()
        {
            return true;
        }

        /// <summary>
        /// Get Condition Bit From State. (Not Support).
        /// </summary>
        /// <param name="condition">condition</param>
        /// <param name="i">Number of warnings</param>
        /// <returns></returns>
        private bool GetConditionBit(int condition, int i)
        {
            return true;
        }
        
        ///////////////////////////// For Calibration /////////////////////////
        /// <summary>
        /// Set the calibration of the channel of the specified element (Not Support).
        /// </summary>
        /// <param name="chIndex">channel index array pointer</param>
        /// <param name="func">Function</param>
        /// <param name="value">Setting Value</param>
        /// <returns></returns>
        public bool SendChCmd(TMCTLComm calibComm, int chIndex, CalibProperty func, string value)
        {
            return true;
        }

        /// <summary>
        /// Batch setting command list.(Not Support).
        /// </summary>
        /// <param name="cmdList">element list </param>
        /// <returns></returns>
        public bool SendCmdList(string host, List<CalibChannelSet> cmdList)
        {
            return true;
        }

        /// <summary>
        /// Set the analyzed data acquisition record. (Not Support).
        /// </summary>
        /// <param name="dataNo">dataNo</param>
        public void SetAnalyzedDataNo(long dataNo) { }

        ///                      PRIVATE FUNCTION                          ///
        // Make OsciChannel instance.
        protected void MakeOsciDeviceChannel(int i, string moduleType, string snNo)
        {
            // Channels are numbered 1-based: element i yields voltage channel 2i+1 and current
            // channel 2i+2. The module name is "M" plus the card type with its dashes removed.
            string sn = snNo;

            // create the instances of Channels
            OsciChannel ch1 = new OsciChannel()
            {
                ChNo = i * 2 + 1, SubChNo = 0, ChLabel = string.Format("U{0}", i + 1),
                Module = "M" + moduleType.Replace("-", ""), SerialNo = sn, Visible = true,
                // Here, is junk data
                Coupling = CouplingMode.DC, Probe = ProbeType.X1, Range = RangeType.V1000,
                // Here are general parameters
                Offset = 0, Scale = 1.0, OrTrigger = OrTriggerType.OFF, AndTrigger = AndTriggerType.OFF, TriggerLevel = 0.0,
                TriggerWin = 0, ABModeOn = false, A = 1.0, B = 0, SampleRateRatio = 1,
                // add in every module
                Unit = "V"
            };
            OsciChannel ch2 = new OsciChannel()
            {
                ChNo = i * 2 + 2, SubChNo = 0, ChLabel = string.Format("I{0}", i + 1),
                Module = "M" + moduleType.Replace("-", ""), ConType = 0, SerialNo = snNo, Visible = true,
                // Here, is junk data
                Coupling = CouplingMode.DC, Probe = ProbeType.X1, Range = RangeType.A5000,
                // Here are general parameters
                Offset = 0, Scale = 1, OrTrigger = OrTriggerType.OFF, AndTrigger = AndTriggerType.OFF, TriggerLevel = 0.0,
                TriggerWin = 0, ABModeOn = false, A = 1.0, B = 0, SampleRateRatio = 1,
                // add in every module
                Unit = "A"
            };
            // Voltage is added before current, and ReceiveSetting indexes channels on that order.
            Device.Channels.Add(ch1);
            Device.Channels.Add(ch2);
        }
        protected bool SendElementSetting(OsciChannel chU, OsciChannel chI)
        {
            return true;
        }

        // Transform range type to range value.
        protected double CalcRange(RangeType range)
        {
            // The range value is the enum stored in thousandths, so 600000 becomes 600.0.
            return (int)range / 1000.0;
        }
    }
}
