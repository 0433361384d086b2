/*
 * Drives a multi-element power analyzer over a line-based text protocol in which every command
 * goes out as an ASCII line ending in CR LF and every reply is read up to a line feed. Connect
 * checks the identity reply and turns response headers off. ReadChannelInfo reads the wiring mode,
 * builds the channel list and tells the instrument which items to report, using per-element bit
 * masks from AppendChannels. ReadData then splits one measurement reply into values keyed by
 * channel number in the same order. ReadChannelInfo must run before ReadData, because it sets the
 * wiringInfo and chReverseIndex fields that ReadData's value swap reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using MelviRix.Data.Core;
using MelviRix.Driver;
using MelviRix.Log;

namespace MelviRix.Driver
{
    /// <summary>
    /// 日置 PW6001 Driver
    /// </summary>
    public class PW6001 : DeviceCommBase
    {

        /// <summary>
        /// Opens the link, then accepts the device only if the identity reply contains the expected
        /// model string. If the port opens but the query fails, resp stays empty, so the device is
        /// rejected and the method returns false.
        /// </summary>
        public override bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null)
        {
            bool ret = comm.Open();
            if (ret)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                   "Succeed to connect device.");
                string cmd = "*IDN?"; string resp = "";
                ret = this.SendAndRecvOneLine(comm, cmd, out resp, _timeout);
                if (ret && resp.Contains("HIOKI,PW6001"))
                {
                    ret = true;

                    // ReadHeaderType leaves header true unless the reply says OFF, so a failed
                    // query still leads to the OFF command being sent. The result of that send is
                    // not checked.
                    bool header = false;
                    this.ReadHeaderType(comm, out header);
                    if (header)
                    {
                        this.SendOneLine(comm, ":HEADer OFF");
                    }
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                       "Succeed to connect PW6001.");
                }
                else
                {
                    ret = false; //设备类型不匹配
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                        string.Format("Failed to connect or match PW6001 device info. Response:{0}", resp));
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                   "Failed to connect device.");
            }
            return ret;
        }

        /// <summary>
        /// Always reports success once Close returns, whatever state the link was in.
        /// </summary>
        public override bool Disconnect(IComm comm)
        {
            comm.Close();

            LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                    "Succeed to disconnect PW6001 device.");
            return true;
        }

        /// <summary>
        /// Returns fixed identification values for this driver and touches no device.
        /// </summary>
        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[] { "HIOKI-PW6001" };
            portNos = new ushort[] { 23 };
            configUrl = "http://{0}";
            id = 40063;
            return true;
        }

        /// <summary>
        /// Fills the outputs with defaults first, so they are set even when the identity query
        /// fails. The polling interval is a fixed 100 ms, and FIFO mode and time calibration are
        /// always reported as off.
        /// </summary>
        public override bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            serialNo = "";
            interval = new TimeSpan(0, 0, 0, 0, 100);
            fifoMode = false;
            timeCalib = false;

            string resp = "";
            bool ret = this.SendAndRecvOneLine(comm, "*IDN?", out resp, _timeout);
            if (ret)
            {
                // The identity reply is comma-separated. The first field is compared without
                // regard to case, the second only by prefix, and the third becomes the serial
                // number.
                string[] idnParts = resp.Split(',');
                if ((idnParts.Length > 2) && (idnParts[0].ToUpper() == "HIOKI") && idnParts[1].StartsWith("PW6001"))
                {
                    serialNo = idnParts[2];
                }
                else
                {
                    ret = false;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    string.Format("Device type is error in PW6001.ReadBasicInfo. Ret:{0}", resp));
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    "Send *IDN? command error in PW6001.ReadBasicInfo.");
            }
            return ret;
        }

        /// <summary>
        /// Queries the per-element wiring, the wiring mode and the integration modes, then builds
        /// the channel list in a fixed order. Each AppendChannels call returns a mask string that
        /// is later placed in the matching :MEAS:ITEM command, which selects what the instrument
        /// reports. Channels up to the integration group are added even after a failed query, but
        /// the efficiency and external-input channels are added only while every step has
        /// succeeded.
        /// </summary>
        public override bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            bool ret = true;

            string cmd = "";

            bool[] moduleFlags = new bool[maxModuleNum];
            string[] wiringResp = new string[maxModuleNum];
            int[] wirings = new int[maxModuleNum];
            // Element numbers start at 1. The loop stops at the first failed query, so that
            // element and all later ones keep a false flag and are left out of every group-1
            // channel list below.
            for (int i = 1; i <= maxModuleNum && ret; i++)
            {
                cmd = string.Format(":WIRing{0}?", i);
                string lineBuf = "";
                ret = this.SendAndRecvOneLine(comm, cmd, out lineBuf, _timeout);
                wiringResp[i - 1] = lineBuf;
                moduleFlags[i - 1] = ret;
            }//end of for loop
            if (!ret)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    "Failed to read module info in PW6001.ReadChannelInfo()");
            }

            if (ret)
            {
                var wiringInfoCommand = ":MODE?";
                // Stores the raw mode reply in the wiringInfo field. ReadData compares it with
                // "TYPE6" to decide whether to swap values.
                ret = this.SendAndRecvOneLine(comm, wiringInfoCommand, out wiringInfo, _timeout);
                if (ret)
                {
                    ParseWiringInfo6001(wiringInfo, wirings);
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    "Failed to execute :WIRing? in PW6001.ReadChannelInfo()");
                }
            }

            bool[] integMode = new bool[maxModuleNum];
            if (ret)
            {
                for (int i = 1; i <= maxModuleNum && ret; i++)
                {
                    cmd = string.Format(":INTEG:MODE{0}?", i);
                    string lineBuf = "";
                    ret = this.SendAndRecvOneLine(comm, cmd, out lineBuf, _timeout);
                    // An element counts as true here only when its reply contains "DC". Those
                    // flags later limit the PIH and MIH channels.
                    integMode[i - 1] = lineBuf.Contains("DC"); //只要输出的不是 DC 就认为是 RMS(实效值)
                }
                if (!ret)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                        "Failed to read integration mode in PW6001.ReadChannelInfo()");
                }
            }

            if (ret)
            {
                cmd = ":MEAS:ITEM:ALLC";
                // Sent without reading a reply, so ret only reflects whether the send worked.
                ret = this.SendOneLine(comm, cmd);
                if (!ret)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                        "Failed to execute :MEAS:ITEM:ALLC in PW6001.ReadChannelInfo()");
                }
            }

            int chNo = 1;
            // chReverseIndex is rebuilt on every call, so an older mapping never carries over into
            // ReadData.
            channels = new List<ChannelInfo>();
            chReverseIndex = new List<int>();
            var catagoryStr = "Status";
            // Channel 1 is always the status word and channel 2 the elapsed time, matching the
            // first values ReadData takes from the reply.
            AppendChannels(channels, ref chNo, catagoryStr, 0, 1000, 0, "");

            //1 Time
            var idxTime = AppendChannels(channels, ref chNo, "Time", 0, 1000, 0, "s");
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                string.Format("Add status and time channels, total count:{0}", channels.Count));

            //2 U
            var idxUrms1 = AppendChannels(channels, ref chNo, "Urms", 0, 1000, 4, "V",
                            moduleFlags, wirings, 1);
            var idxUrms2 = AppendChannels(channels, ref chNo, "Urms", 0, 1000, 4, "V",
                            moduleFlags, wirings, 2);
            // Records the number of the last channel added so far, which is the last summed Urms
            // channel when any were added. Under TYPE6 wiring, ReadData swaps this channel's value
            // with the one just before it. Each later Add after a group-1/group-2 pair does the
            // same.
            chReverseIndex.Add(channels.Last().no);

            var idxUmn1 = AppendChannels(channels, ref chNo, "Umn", 0, 1000, 4, "V",
                            moduleFlags, wirings, 1);
            var idxUmn2 = AppendChannels(channels, ref chNo, "Umn", 0, 1000, 4, "V",
                            moduleFlags, wirings, 2);
            chReverseIndex.Add(channels.Last().no);

            var idxUac = AppendChannels(channels, ref chNo, "Uac", 0, 1000, 4, "V",
                            moduleFlags, wirings, 1);
            var idxUdc = AppendChannels(channels, ref chNo, "Udc", 0, 1000, 4, "V",
                            moduleFlags, wirings, 1);
            var idxUfnd = AppendChannels(channels, ref chNo, "Ufnd", 0, 1000, 4, "V",
                            moduleFlags, wirings, 1);
            var idxUPpk = AppendChannels(channels, ref chNo, "PUpk", 0, 1000, 4, "V",
                            moduleFlags, wirings, 1);
            var idxUMpk = AppendChannels(channels, ref chNo, "MUpk", 0, 1000, 4, "V",
                            moduleFlags, wirings, 1);
            var idxUthd = AppendChannels(channels, ref chNo, "Uthd", 0, 1000, 4, "%",
                            moduleFlags, wirings, 1);
            var idxUrf = AppendChannels(channels, ref chNo, "Urf", 0, 1000, 4, "V",
                            moduleFlags, wirings, 1);
            // Group 3 keeps only elements whose wiring code is 3, so unbalance channels appear
            // only for three-element groups.
            var idxUunb = AppendChannels(channels, ref chNo, "Uunb", 0, 1000, 4, "%",
                            moduleFlags, wirings, 3);
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
               string.Format("Add U channels, total count:{0}", channels.Count));

            //3 I
            var idxIrms1 = AppendChannels(channels, ref chNo, "Irms", 0, 400, 4, "A",
                            moduleFlags, wirings, 1);
            var idxIrms2 = AppendChannels(channels, ref chNo, "Irms", 0, 400, 4, "A",
                            moduleFlags, wirings, 2);
            chReverseIndex.Add(channels.LastOrDefault().no);

            var idxImn1 = AppendChannels(channels, ref chNo, "Imn", 0, 400, 4, "A",
                            moduleFlags, wirings, 1);
            var idxImn2 = AppendChannels(channels, ref chNo, "Imn", 0, 400, 4, "A",
                            moduleFlags, wirings, 2);
            chReverseIndex.Add(channels.LastOrDefault().no);

            var idxIac = AppendChannels(channels, ref chNo, "Iac", 0, 400, 4, "A",
                            moduleFlags, wirings, 1);
            var idxIdc = AppendChannels(channels, ref chNo, "Idc", 0, 400, 4, "A",
                            moduleFlags, wirings, 1);
            var idxIfnd = AppendChannels(channels, ref chNo, "Ifnd", 0, 400, 4, "A",
                            moduleFlags, wirings, 1);
            var idxIPpk = AppendChannels(channels, ref chNo, "PIpk", 0, 400, 4, "A",
                            moduleFlags, wirings, 1);
            var idxIMpk = AppendChannels(channels, ref chNo, "MIpk", 0, 400, 4, "A",
                            moduleFlags, wirings, 1);
            var idxIthd = AppendChannels(channels, ref chNo, "Ithd", 0, 400, 4, "%",
                            moduleFlags, wirings, 1);
            var idxIrf = AppendChannels(channels, ref chNo, "Irf", 0, 400, 4, "A",
                            moduleFlags, wirings, 1);
            var idxIunb = AppendChannels(channels, ref chNo, "Iunb", 0, 400, 4, "%",
                            moduleFlags, wirings, 3);
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                string.Format("Add I channels, total count:{0}", channels.Count));

            //4 硬件计算功率
            var idxP1 = AppendChannels(channels, ref chNo, "P", 0, 1000, 4, "W",
                            moduleFlags, wirings, 1);
            var idxP2 = AppendChannels(channels, ref chNo, "P", 0, 1000, 4, "W",
                            moduleFlags, wirings, 2);
            chReverseIndex.Add(channels.Last().no);

            var idxPfnd1 = AppendChannels(channels, ref chNo, "Pfnd", 0, 1000, 4, "W",
                            moduleFlags, wirings, 1);
            var idxPfnd2 = AppendChannels(channels, ref chNo, "Pfnd", 0, 1000, 4, "W",
                            moduleFlags, wirings, 2);
            chReverseIndex.Add(channels.Last().no);

            var idxS1 = AppendChannels(channels, ref chNo, "S", 0, 1000, 4, "VA",
                            moduleFlags, wirings, 1);
            var idxS2 = AppendChannels(channels, ref chNo, "S", 0, 1000, 4, "VA",
                            moduleFlags, wirings, 2);
            chReverseIndex.Add(channels.Last().no);

            var idxSfnd1 = AppendChannels(channels, ref chNo, "Sfnd", 0, 1000, 4, "VA",
                            moduleFlags, wirings, 1);
            var idxSfnd2 = AppendChannels(channels, ref chNo, "Sfnd", 0, 1000, 4, "VA",
                            moduleFlags, wirings, 2);
            chReverseIndex.Add(channels.Last().no);

            var idxQ1 = AppendChannels(channels, ref chNo, "Q", 0, 1000, 4, "Var",
                            moduleFlags, wirings, 1);
            var idxQ2 = AppendChannels(channels, ref chNo, "Q", 0, 1000, 4, "Var",
                            moduleFlags, wirings, 2);
            chReverseIndex.Add(channels.Last().no);

            var idxQfnd1 = AppendChannels(channels, ref chNo, "Qfnd", 0, 1000, 4, "Var",
                            moduleFlags, wirings, 1);
            var idxQfnd2 = AppendChannels(channels, ref chNo, "Qfnd", 0, 1000, 4, "Var",
                            moduleFlags, wirings, 2);
            chReverseIndex.Add(channels.Last().no);

            var idxPF1 = AppendChannels(channels, ref chNo, "PF", -1, 1, 4, "",
                            moduleFlags, wirings, 1);
            var idxPF2 = AppendChannels(channels, ref chNo, "PF", -1, 1, 4, "",
                            moduleFlags, wirings, 2);
            chReverseIndex.Add(channels.Last().no);

            var idxPFfnd1 = AppendChannels(channels, ref chNo, "PFfnd", -1, 1, 4, "",
                            moduleFlags, wirings, 1);
            var idxPFfnd2 = AppendChannels(channels, ref chNo, "PFfnd", -1, 1, 4, "",
                            moduleFlags, wirings, 2);
            chReverseIndex.Add(channels.Last().no);

            LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                string.Format("Add P channels, total count:{0}", channels.Count));

            //5 U-I Deg
            var idxUdeg = AppendChannels(channels, ref chNo, "Udeg", -180, 180, 4, "°",
                            moduleFlags, wirings, 1);
            var idxIdeg = AppendChannels(channels, ref chNo, "Ideg", -180, 180, 4, "°",
                            moduleFlags, wirings, 1);
            var idxDeg1 = AppendChannels(channels, ref chNo, "DEG", -180, 180, 4, "°",
                            moduleFlags, wirings, 1);
            var idxDeg2 = AppendChannels(channels, ref chNo, "DEG", -180, 180, 4, "°",
                            moduleFlags, wirings, 2);
            chReverseIndex.Add(channels.Last().no);

            LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                string.Format("Add Deg and Freq channels, total count:{0}", channels.Count));

            //6 电流时间积分
            bool[] modFlagsForCapAh = new bool[maxModuleNum]; //6个通道
            for (int i = 0; i < maxModuleNum; i++)
            {
                modFlagsForCapAh[i] = moduleFlags[i] && integMode[i]; //积分模式为真
            }
            var idxPIH = AppendChannels(channels, ref chNo, "PIH", 0, 1000, 4, "Ah",
                            modFlagsForCapAh, wirings, 1);
            var idxMIH = AppendChannels(channels, ref chNo, "MIH", 0, 1000, 4, "Ah",
                            modFlagsForCapAh, wirings, 1);
            var idxIH = AppendChannels(channels, ref chNo, "IH", 0, 1000, 4, "Ah",
                            moduleFlags, wirings, 1);

            //7 電力量
            var idxPWP1 = AppendChannels(channels, ref chNo, "PWP", 0, 1000, 4, "Wh",
                            moduleFlags, wirings, 1);
            var idxPWP2 = AppendChannels(channels, ref chNo, "PWP", 0, 1000, 4, "Wh",
                            moduleFlags, wirings, 2);
            chReverseIndex.Add(channels.Last().no);

            var idxMWP1 = AppendChannels(channels, ref chNo, "MWP", 0, 1000, 4, "Wh",
                            moduleFlags, wirings, 1);
            var idxMWP2 = AppendChannels(channels, ref chNo, "MWP", 0, 1000, 4, "Wh",
                            moduleFlags, wirings, 2);
            chReverseIndex.Add(channels.Last().no);

            var idxWP1 = AppendChannels(channels, ref chNo, "WP", 0, 1000, 4, "Wh",
                            moduleFlags, wirings, 1);
            var idxWP2 = AppendChannels(channels, ref chNo, "WP", 0, 1000, 4, "Wh",
                            moduleFlags, wirings, 2);
            chReverseIndex.Add(channels.Last().no);

            LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                string.Format("Add Integrate channels, total count:{0}", channels.Count));

            #region 通道读取指令
            //≪測定項目指定≫[:MEASure]:ITEM?
            //指定した測定値を取得します。クエリのみです。
            string addCmd1;
            string addCmd2;
            if (ret)
            {
                // Each command lists masks in a fixed order that does not follow the order of the
                // channel list. For example, the U command also carries the Udeg mask added much
                // later.
                addCmd1 = ":MEAS:ITEM:U " + idxUrms1 + "," + idxUmn1 + "," + idxUac + "," + idxUdc + "," + idxUfnd + ","
                    + idxUPpk + "," + idxUMpk + "," + idxUthd + "," + idxUrf + "," + idxUdeg;
                addCmd2 = ":MEAS:ITEM:USUM " + idxUrms2 + "," + idxUmn2 + "," + idxUunb;
                ret = this.SendOneLine(comm, addCmd1) && this.SendOneLine(comm, addCmd2);
                if (!ret)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    "Failed to execute :MEAS:ITEM:U or :MEAS:ITEM:USUM in PW6001.ReadChannelInfo()");
                }
            }
            if (ret)
            {
                addCmd1 = ":MEAS:ITEM:I " + idxIrms1 + "," + idxImn1 + "," + idxIac + "," + idxIdc + "," + idxIfnd + ","
                    + idxIPpk + "," + idxIMpk + "," + idxIthd + "," + idxIrf + "," + idxIdeg;
                addCmd2 = ":MEAS:ITEM:ISUM " + idxIrms2 + "," + idxImn2 + "," + idxIunb;
                ret = this.SendOneLine(comm, addCmd1) && this.SendOneLine(comm, addCmd2);
                if (!ret)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    "Failed to execute :MEAS:ITEM:I or :MEAS:ITEM:ISUM in PW6001.ReadChannelInfo()");
                }
            }
            if (ret)
            {
                addCmd1 = ":MEAS:ITEM:P " + idxP1 + "," + idxPfnd1 + "," + idxS1 + "," + idxSfnd1 + "," + idxQ1 + ","
                    + idxQfnd1 + "," + idxPF1 + "," + idxPFfnd1 + "," + idxDeg1;
                addCmd2 = ":MEAS:ITEM:PSUM " + idxP2 + "," + idxPfnd2 + "," + idxS2 + "," + idxSfnd2 + "," + idxQ2 + ","
                    + idxQfnd2 + "," + idxPF2 + "," + idxPFfnd2 + "," + idxDeg2;
                ret = this.SendOneLine(comm, addCmd1) && this.SendOneLine(comm, addCmd2);
                if (!ret)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    "Failed to execute :MEAS:ITEM:P or :MEAS:ITEM:PSUM in PW6001.ReadChannelInfo()");
                }
            }
            if (ret)
            {
                // The Time mask "1" goes last here, and the status channel's mask is never sent.
                cmd = ":MEAS:ITEM:INTEGrate " + idxPIH + "," + idxMIH + "," + idxIH + "," + idxPWP1 + "," + idxMWP1 + "," + idxWP1 + "," +
                    idxPWP2 + "," + idxMWP2 + "," + idxWP2 + "," + idxTime;
                ret = this.SendOneLine(comm, cmd);
                if (!ret)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    "Failed to execute :MEAS:ITEM:INTEGrate in PW6001.ReadChannelInfo()");
                }

            }
            #endregion
            //计算效率指标
            bool[] moduleFlags2 = new bool[] { true, true, true, true }; //1-2，2-3，3-4
            if (ret)
            {
                // These arrays have four entries instead of maxModuleNum, so AppendChannels tags
                // them "EFF:1" to "EFF:4" and returns the mask "15".
                var idxEFF = AppendChannels(channels, ref chNo, "EFF", -300, 300, 4, "%",
                                moduleFlags2, wirings, 1);
                var idxLOSS = AppendChannels(channels, ref chNo, "LOSS", -300, 300, 4, "W",
                                moduleFlags2, wirings, 1);

                cmd = ":MEAS:ITEM:EFFiciency " + idxEFF + "," + idxLOSS;
                ret = this.SendOneLine(comm, cmd);
                if (ret)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                    string.Format("Add efficiency channels, total count:{0}", channels.Count));
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    "Failed to execute :MEAS:ITEM:EFFiciency in PW6001.ReadChannelInfo()");
                }
            }

            // RPM unit
            bool[] modulesTqSpdPm = new bool[] { true, true };
            if (ret)
            {
                var existStr = "";
                ret = this.SendAndRecvOneLine(comm, ":EXTernalin:EXISt?", out existStr, _timeout);
                // The external-input channels are added only when the existence reply is exactly
                // "Y". Any other reply leaves ret as the query result and adds nothing.
                if (existStr == "Y" && ret)
                {
                    var extModeStr = "";
                    ret = this.SendAndRecvOneLine(comm, ":EXT:MODE?", out extModeStr, _timeout);

                    var extPattern = string.Empty;
                    var extVoltageUnit = string.Empty;
                    var idxTq = string.Empty;

                    // SINGLE adds one torque channel, "Tq:1", with mask "1", and the speed-related
                    // channels below use only input 1.
                    if (ret && extModeStr == "SINGLE")
                    {
                        //EXT1 EXT2 分别拥有两套 PATTern UNIT 需要获取对应参数
                        cmd = ":EXTernalin:PATTern?";
                        ret = this.SendAndRecvOneLine(comm, cmd, out extPattern, this._timeout);

                        // The unit reply from the instrument becomes the torque channel's unit
                        // string as it is.
                        modulesTqSpdPm = new bool[] { true, false };
                        cmd = ":EXT1:UNIT?";
                        ret = this.SendAndRecvOneLine(comm, cmd, out extVoltageUnit, this._timeout);
                        idxTq = AppendChannels(channels, ref chNo, "Tq", 0, 1000, 4, extVoltageUnit,
                                        modulesTqSpdPm, wirings, 1);
                    }
                    else if (ret && extModeStr == "DUAL")
                    {
                        modulesTqSpdPm = new bool[] { true, false };
                        cmd = ":EXT1:UNIT?";
                        ret = this.SendAndRecvOneLine(comm, cmd, out extVoltageUnit, this._timeout);
                        idxTq = AppendChannels(channels, ref chNo, "Tq", 0, 1000, 4, extVoltageUnit,
                                        modulesTqSpdPm, wirings, 1);
                        modulesTqSpdPm = new bool[] { false, true };
                        cmd = ":EXT2:UNIT?";
                        ret = this.SendAndRecvOneLine(comm, cmd, out extVoltageUnit, this._timeout);
                        idxTq = AppendChannels(channels, ref chNo, "Tq", 0, 1000, 4, extVoltageUnit,
                                        modulesTqSpdPm, wirings, 1);
                        modulesTqSpdPm = new bool[] { true, true };
                        idxTq = "3";
                    }
                    // For any mode other than SINGLE or DUAL, no torque channel is added, idxTq
                    // stays empty, and these channels keep the default two-input flags.
                    var idxSpd = AppendChannels(channels, ref chNo, "Spd", 0, 1000, 4, "rpm",
                                    modulesTqSpdPm, wirings, 1);
                    var idxPm = AppendChannels(channels, ref chNo, "Pm", 0, 1000, 4, "W",
                                    modulesTqSpdPm, wirings, 1);
                    var idxSlip = AppendChannels(channels, ref chNo, "Slip", 0, 1000, 4, "%",
                                    modulesTqSpdPm, wirings, 1);

                    cmd = ":MEAS:ITEM:EXTernalin " + idxTq + "," + idxSpd + "," + idxPm + "," + idxSlip + ",0"; //Temp参数 0
                    ret = SendOneLine(comm, cmd);
                    if (ret)
                    {

                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                       string.Format("Add EXTernalin channels, total count:{0}", channels.Count));
                    }
                    else
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                       "Failed to execute :MEAS:ITEM:EXTernalin in PW6001.ReadChannelInfo()");
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Requires ReadChannelInfo to have run first, so that the reply order matches the channel
        /// numbers. dataTime is always returned as DateTime.MinValue, and configChanged and
        /// sessionChanged are always false.
        /// </summary>
        public override bool ReadData(IComm comm, out DateTime dataTime,
            out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            DateTime dateTime = DateTime.MinValue;
            Dictionary<int, List<double>> datas = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;

            string cmd = ""; string resp = "";
            cmd = ":MEASure?";
            bool ret = this.SendAndRecvOneLine(comm, cmd, out resp, _timeout);
            if (ret)
            {
                // The reply must have at least four comma-separated fields. Otherwise the indexing
                // below throws, as do the parse calls on text that is not a number.
                var tokens = resp.Split(',');
                // The first field is read as hexadecimal text and becomes the status channel's
                // value. For example, "1A" gives 26.
                var idx11 = UInt32.Parse(tokens[0], System.Globalization.NumberStyles.AllowHexSpecifier);
                var idx1 = float.Parse(tokens[1], CultureInfo.InvariantCulture);
                var idx2 = float.Parse(tokens[2], CultureInfo.InvariantCulture);
                var idx3 = float.Parse(tokens[3], CultureInfo.InvariantCulture);
                // Fields 1 to 3 are hours, minutes and seconds, combined into seconds. For
                // example, 1, 30 and 15.5 give 3600 + 1800 + 15.5 = 5415.5.
                var time1 = idx1 * 3600 + idx2 * 60 + idx3;
                int chNo = 1;
                datas.Add(chNo++, new List<double>() { idx11 });
                datas.Add(chNo++, new List<double>() { time1 });
                // Each remaining field goes, in reply order, to the next channel number starting
                // at 3. Every dictionary entry holds a one-element list.
                for (int i = 4; i < tokens.Length; i++)
                {
                    Double idxValue = 0;
                    // These two exact tokens are stored as NaN instead of being parsed. Any other
                    // spelling goes to double.Parse.
                    if (tokens[i] == ("+77777.7E+99"))
                    {
                        idxValue = double.NaN;
                    }
                    else if (tokens[i] == "+99999.9E+99")
                    {
                        idxValue = double.NaN;
                    }
                    else
                    {
                        idxValue = double.Parse(tokens[i], CultureInfo.InvariantCulture);
                    }
                    datas.Add(chNo++, new List<double>() { idxValue });
                }

                #region 数据映射转换
                // Only TYPE6 wiring triggers the swap. Each recorded channel number trades values
                // with the number just before it, so the pair's values change places while the
                // channel definitions stay as they are.
                if (wiringInfo == "TYPE6")
                {
                    foreach (var idx in chReverseIndex)
                    {
                        DataIndexChange(datas, idx - 1, idx);
                    }
                }
                #endregion

            }
            if (!ret)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    "ReadData failed in PW6001.ReadData()");
            }
            dataTime = dateTime;
            dataDict = datas;

            return ret;
        }

        /// <summary>
        /// Swaps the lists stored under two keys. A missing key makes the dictionary indexer throw
        /// KeyNotFoundException.
        /// </summary>
        private void DataIndexChange(Dictionary<int, List<double>> datasChange, int index1, int index2)
        {
            List<double> ch1Data = datasChange[index1];
            datasChange[index1] = datasChange[index2];
            datasChange[index2] = ch1Data;
        }

        /// <summary>
        /// PW6001 读取头部输出方式。头部打开时，响应信息多增加一头部。
        /// 需要在驱动程序启动时进行该操作。检查逻辑使用 ON|OFF. 因此 ON 开关都认为是打开
        /// </summary>
        /// <param name="comm"></param>
        /// <param name="header"></param>
        /// <returns></returns>
        private bool ReadHeaderType(IComm comm, out bool header)
        {
            header = true;
            string response;
            var command1 = ":HEADer?";
            bool ret = this.SendAndRecvOneLine(comm, command1, out response, _timeout);
            if (ret && response.Length > 0)
            {
                if (response.ToUpper().Contains("OFF"))
                {
                    header = false;
                    return ret;
                }
                else
                {
                    header = true;
                }
            }

            return ret;
        }

        /// <summary>
        /// Builds channels for one measured item across the entries of modules and returns the
        /// decimal text of their combined mask. Arrays of maxModuleNum entries use element tags and
        /// the wiring rules. Other lengths always append and use "func:n" tags. Channel numbers
        /// come from chNo, which advances once per added channel, so calls must run in the same
        /// order as the reply values.
        /// </summary>
        private static string AppendChannels(List<ChannelInfo> channels, ref int chNo,
            string func, double min, double max, int deciPos, string unit,
            bool[] modules, int[] wirings, int groupModuleNum = 1)
        {
            int idx = 0;
            int sigmaIdx = 0;
            for (int i = 0; i < modules.Length; i++)
            {
                if (modules[i])
                {
                    var flgAppend = true;
                    var tagNoWithModu = "";
                    // Only six-entry arrays are checked against the wiring codes, so the
                    // four-entry efficiency and two-entry external arrays append for every true
                    // flag.
                    if (modules.Length == maxModuleNum)
                    {
                        if (groupModuleNum == 1)
                        {
                            // PWP,MWP,WP参数只有外接电机模块拥有,通过 WIRing 获取
                            if (func == "PWP" || func == "MWP" || func == "WP")
                            {
                                if (wirings[i] == 1)
                                {
                                    tagNoWithModu = $"E{i + 1}:{func}";
                                }
                                else
                                {
                                    flgAppend = false;
                                }
                            }
                            else
                            {
                                tagNoWithModu = $"E{i + 1}:{func}";
                            }
                        }
                        else if (groupModuleNum == 2 && (wirings[i] == 3 || wirings[i] == 2) || wirings[i] == 3 && groupModuleNum == 3)
                        {
                            // sigmaIdx counts only the groups added in this call, so the letters
                            // run A, B, C in element order. For TYPE4 wiring {2,0,2,0,2,0} with
                            // group 2, this gives SigmaA, SigmaB and SigmaC with masks 1, 2 and 8,
                            // and the method returns "11".
                            tagNoWithModu = $"Sigma{(char)('A' + (sigmaIdx++))}:{func}";
                        }
                        else
                        {
                            flgAppend = false;
                        }

                    }
                    else
                    {
                        tagNoWithModu = string.Format("{0}:{1}", func, i + 1);
                    }
                    if (flgAppend)
                    {
                        if (groupModuleNum == 1)
                        {
                            // Group 1 sets bit i for element i. For example, flags {true, false}
                            // give "1" and {false, true} give "2".
                            idx |= (1 << i);
                        }
                        else
                        {
                            idx |= MakeSigmaUnitMask(wirings, i, groupModuleNum == 3);
                        }
                        ChannelInfo chInfo = new ChannelInfo
                        {
                            no = chNo++,
                            tagNo = tagNoWithModu,
                            tagComment = tagNoWithModu,
                            decimalPoint = deciPos,
                            min = min,
                            max = max,
                            unit = unit,
                            type = 260
                        };
                        channels.Add(chInfo);
                    }
                }
            }
            return idx.ToString();
        }

        /// <summary>
        /// 计算SIGMA的位置,规则如下：
        /// 双相 (接线 2): E1 -> bit0, E3 -> bit1, E4 -> bit2, E5 -> bit3
        /// 三相 (接线 3): E1 -> bit4, E4 -> bit5
        /// </summary>
        /// <param name="wirings"></param>
        /// <param name="index"></param>
        /// <param name="tripleElementOnly">三相配置时,只关注三相接线</param>
        /// <returns></returns>
        static int MakeSigmaUnitMask(int[] wirings, int index, bool tripleElementOnly)
        {
            int idx = 0;
            //Sigment SA
            int[] vIdxSigmaA = new int[] { 1 << 0, 0, 1 << 1, 1 << 2, 1 << 3, 0 };
            int[] vIdxWE = new int[] { 1 << 4, 0, 0, 1 << 5, 0, 0 };
            // With tripleElementOnly set, a two-element start gives 0. AppendChannels never
            // reaches this case, because group 3 already filters to code 3.
            if (wirings[index] == 2 && tripleElementOnly == false)
            {// double
                idx = vIdxSigmaA[index];
            }
            else if (wirings[index] == 3)
            {
                idx = vIdxWE[index];
            }
            return idx;
        }

        /// <summary>
        /// Adds one channel with the plain item name as its tag. The mask is always "1", which is
        /// how Time's mask is formed for the integration command.
        /// </summary>
        private static string AppendChannels(List<ChannelInfo> channels, ref int chNo,
            string func, double min, double max, int deciPos, string unit)
        {
            int idx = 1;
            ChannelInfo chInfo = new ChannelInfo
            {
                no = chNo++,
                tagNo = func,
                tagComment = func,
                decimalPoint = deciPos,
                min = min,
                max = max,
                unit = unit,
                type = 260
            };
            channels.Add(chInfo);

            return idx.ToString();
        }

        /// <summary>
        /// 更新获取接线方式
        /// </summary>
        /// <param name="wiringInfo"></param>
        /// <param name="wirings"></param>
        private static void ParseWiringInfo6001(string wiringInfo, int[] wirings)
        {
            if (wiringInfo == "TYPE1")
            {
                wirings[0] = 1;
                wirings[1] = 1;
                wirings[2] = 1;
                wirings[3] = 1;
                wirings[4] = 1;
                wirings[5] = 1;
            }
            else if (wiringInfo == "TYPE2")
            {
                wirings[0] = 2;
                wirings[1] = 0;
                wirings[2] = 1;
                wirings[3] = 1;
                wirings[4] = 1;
                wirings[5] = 1;
            }
            else if (wiringInfo == "TYPE3")
            {
                wirings[0] = 2;
                wirings[1] = 0;
                wirings[2] = 1;
                wirings[3] = 2;
                wirings[4] = 0;
                wirings[5] = 1;
            }
            else if (wiringInfo == "TYPE4")
            {
                wirings[0] = 2;
                wirings[1] = 0;
                wirings[2] = 2;
                wirings[3] = 0;
                wirings[4] = 2;
                wirings[5] = 0;
            }
            else if (wiringInfo == "TYPE5")
            {
                wirings[0] = 3;
                wirings[1] = 0;
                wirings[2] = 0;
                wirings[3] = 1;
                wirings[4] = 1;
                wirings[5] = 1;
            }
            else if (wiringInfo == "TYPE6")
            {
                wirings[0] = 3;
                wirings[1] = 0;
                wirings[2] = 0;
                wirings[3] = 2;
                wirings[4] = 0;
                wirings[5] = 1;
            }
            else //默认 TYPE7
            {
                wirings[0] = 3;
                wirings[1] = 0;
                wirings[2] = 0;
                wirings[3] = 3;
                wirings[4] = 0;
                wirings[5] = 0;
            }
        }

        /// <summary>
        /// Passes a line feed as the terminator byte. A reply longer than two bytes is decoded as
        /// UTF-8 with its last two characters dropped, so "ON\r\n" becomes "ON". A shorter reply
        /// gives an empty string while ret keeps the receive result.
        /// </summary>
        private bool ReceiveLine(IComm comm, out string response, int timeout)
        {
            int len = 0;
            bool ret = comm.Receive(_recvBuffer, ref len, timeout,
                new byte[] { 0x0A }, null);
            if (ret && (len > 2))
            {
                response = Encoding.UTF8.GetString(_recvBuffer, 0, len);
                response = response.Substring(0, (response.Length - 2));
                return ret;
            }
            response = "";
            return ret;
        }

        /// <summary>
        /// Appends CR LF and sends ASCII bytes without waiting for a reply. Encoding.ASCII turns
        /// any non-ASCII character into '?'.
        /// </summary>
        private bool SendOneLine(IComm comm, string command)
        {
            command += "\r\n";
            var commandData = Encoding.ASCII.GetBytes(command);
            var ret = comm.Send(commandData, commandData.Length);
            return ret;
        }

        /// <summary>
        /// 日置 PW6001 一行发送, 一行接收
        /// </summary>
        /// <param name="comm"></param>
        /// <param name="command"></param>
        /// <param name="response"></param>
        /// <param name="timeout"></param>
        private bool SendAndRecvOneLine(IComm comm, string command,
            out string response, int timeout)
        {
            // response is preset to empty so that callers calling Contains or Split never see null
            // when the send fails.
            response = "";
            command += "\r\n";
            var commandData = Encoding.ASCII.GetBytes(command);
            bool ret = comm.Send(commandData, commandData.Length);
            if (ret)
            {
                ret = this.ReceiveLine(comm, out response, timeout);
            }
            return ret;
        }

        /// <summary>
        /// One shared receive buffer of 20 KiB per driver instance, used by every ReceiveLine call.
        /// </summary>
        private byte[] _recvBuffer = new byte[PW6001._bufSize]; //20Kb
        private const int _bufSize = 20 * 1024;
        private const int maxModuleNum = 6;
        /// <summary>
        /// The default receive timeout passed by every query in this class.
        /// </summary>
        private int _timeout = 3000;
        /// <summary>
        /// Set by ReadChannelInfo from the :MODE? reply and read by ReadData. It stays empty until
        /// ReadChannelInfo runs, so no swap happens before then.
        /// </summary>
        private string wiringInfo = string.Empty;
        /// <summary>
        /// Holds channel numbers whose values ReadData swaps with the preceding channel under TYPE6
        /// wiring. It stays null until ReadChannelInfo first runs.
        /// </summary>
        private List<int> chReverseIndex;

    }
}
