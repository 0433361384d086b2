/*
 * Drives a power meter over a line-based text protocol. Connect checks the identity reply and
 * turns response headers off. ReadChannelInfo probes eight module slots and their wiring, builds a
 * consecutively numbered channel list and tells the instrument which items to output. ReadData
 * polls one comma-separated measurement line and numbers its fields from 1 in arrival order, the
 * same numbering ReadChannelInfo gives channels, so the calls are meant to run Connect, then
 * ReadChannelInfo, then ReadData. Every exchange goes through SendOneLine or SendAndRecvOneLine,
 * which append CRLF, and ReceiveLine, which reads up to an LF into one shared buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MelviRix.Data.Core;
using MelviRix.Log;
using System.Globalization;

namespace MelviRix.Driver
{
    /// <summary>
    /// Holds no connection of its own: each call receives the IComm to use. Its only instance state
    /// is the receive buffer and timeout below.
    /// </summary>
    public class PW8001 : DeviceCommBase
    {
        const int _bufSize = 20480;
        /// <summary>
        /// Reused by every ReceiveLine call. Only the first recvLen bytes are decoded each time, so
        /// bytes left over from a longer earlier line are never read back.
        /// </summary>
        byte[] _recvBuffer = new byte[_bufSize];
        /// <summary>
        /// Passed to every receive in this class, in whatever unit IComm.Receive expects.
        /// </summary>
        int _timeout = 3000;
        /// <summary>
        /// Sizes the modules, wirings and integrator arrays and bounds the slot probes.
        /// AppendChannels uses its E and Sigma tag naming only for arrays of exactly eight entries.
        /// </summary>
        const int maxModuleNum = 8;

        #region --------- Communication Operation ---------

        /// <summary>
        /// Opens the link, then accepts the device only if the identity reply contains the expected
        /// model string. A closed link or a wrong reply returns false with an error logged. On
        /// success the header setting is queried and switched off unless it already reads off, so
        /// later replies arrive as bare values that the parsers here split and compare directly.
        /// </summary>
        public override bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null)
        {
            bool ret = comm.Open();
            if (ret)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Info, "Succeed to connect device.");
                // 识别指令
                string cmd = "*IDN?";
                string response = "";

                ret = SendAndRecvOneLine(comm, cmd, out response, _timeout);    // 返回的String中包含双引号
                // Contains is used rather than equality because the reply also carries serial and
                // version fields after the model.
                if (ret && response.Contains("HIOKI,PW8001"))
                {
                    ret = true;

                    // 2019/09/18 PW8001加入关闭HEADER的指令
                    bool header = false;
                    // ReadHeaderType leaves header true when the query fails or returns nothing,
                    // so in those cases HEADer OFF is sent anyway.
                    ReadHeaderType(comm, out header);
                    if(header == true)
                    {
                        // 将HEADER设置为OFF
                        SendOneLine(comm, ":HEADer OFF");
                    }

                    LogWriter.Instance.WriteToLog(EventLogEntryType.Info, "Succeed to connect PW8001.");
                }
                else
                {
                    ret = false;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to connect or match PW8001 device info. Response:{0}", response));
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to connect device.");
            }

            return ret;
        }

        public override bool Disconnect(IComm comm)
        {
            comm.Close();

            LogWriter.Instance.WriteToLog(EventLogEntryType.Info, "Succeed to disconnect PW8001 device.");
            return true;
        }

        /// <summary>
        /// Returns fixed identification values and always succeeds; nothing is read from the
        /// device.
        /// </summary>
        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[]{"HIOKI-PW8001"};
            portNos = new ushort[]{23};     // Telnet protocol
            configUrl = "http://{0}";
            id = 40057;
            return true;
        }

        #endregion

        #region --------- Data Operation ---------

        /// <summary>
        /// Interval, fifoMode and timeCalib are fixed defaults of 100 ms, false and false. Only the
        /// serial number comes from the device, as the third comma field of the identity reply. It
        /// is taken only when the first field matches the maker case-insensitively and the second
        /// starts with the model name.
        /// </summary>
        public override bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            serialNo = "";
            interval = new TimeSpan(0,0,0,0,100);
            fifoMode = false;
            timeCalib = false;

            string response = "";
            bool ret = SendAndRecvOneLine(comm, "*IDN?", out response, _timeout);
            if(ret)
            {
                // response样例：HIOKI,PW8001,540659101,V2.20
                string[] valueArray = response.Split(',');
                // The Length > 2 check keeps valueArray[2] in range. A reply with two fields or
                // fewer fails with an error logged and leaves serialNo empty.
                if(valueArray.Length > 2 && valueArray[0].ToUpper() == "HIOKI" && valueArray[1].StartsWith("PW8001"))
                {
                    serialNo = valueArray[2];
                }
                else
                {
                    ret = false;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Device type is error in PW8001.ReadBasicInfo. Ret:{0}", response));
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Send *IDN? command error in PW8001.ReadBasicInfo.");
            }

            return ret;
        }

        #region 读取Channel信息的子功能

        /// <summary>
        /// Builds the channel list and configures the instrument's output items in one pass. It
        /// probes each module slot, parses the wiring string and reads each slot's integration
        /// mode, then appends channels in a fixed order. Each AppendChannels call returns a bitmask
        /// string of the slots it used, and these strings are joined into :MEAS:ITEM commands. A
        /// failed step sets ret false and skips every later device command, but the core channel
        /// list is still built from whatever module and wiring data was gathered.
        /// </summary>
        public override bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            bool ret = true;

            #region 读取模块信息
            string cmd = "";

            // 0:没有模块；1：有模块
            bool[] modules = new bool[maxModuleNum];
            // The loop stops at the first failed exchange, and slots it does not reach stay false,
            // so they add no channels. A reply beginning with NONE marks an empty slot.
            for (int unit = 1; unit <= maxModuleNum && ret; ++unit)
            {
                cmd = string.Format(":UNIT{0}:ID?", unit);
                string response;
                ret = SendAndRecvOneLine(comm, cmd, out response, _timeout);
                modules[unit - 1] = !response.StartsWith("NONE");
            }
            if(!ret)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to read module info in PW8001.ReadChannelInfo()");
            }
            #endregion 读取模块信息

            #region 读取配线类型
            // 0: 正常接线（在没有模块的情况下值为0）；1：1P2W模块；2：1P3W模块；
            int[] wirings = new int[maxModuleNum];

            if (ret)
            {
                cmd = ":WIRing?";
                string response;
                ret = SendAndRecvOneLine(comm, cmd, out response, _timeout);
                if (ret)
                {
                    // Fills one entry per slot. If the query fails the entries stay 0, which rules
                    // out every Sigma channel and every per-module PWP, MWP and WP channel.
                    ParseWiringInfo(response, wirings);
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to execute :WIRing? in PW8001.ReadChannelInfo()");
                }
            }
            #endregion 读取配线类型

            #region 积分模式
            // 读取各模块的积分模式是否为DC模式
            bool[] integratorDC = new bool[maxModuleNum];
            if (ret)
            {
                // A reply containing DC marks that slot. Only marked slots that also hold a module
                // later receive PIH and MIH channels.
                for (int unit = 1; unit <= maxModuleNum && ret; ++unit)
                {
                    cmd = string.Format(":INTEG:MODE{0}?", unit);
                    string response;
                    ret = SendAndRecvOneLine(comm, cmd, out response, _timeout);
                    integratorDC[unit - 1] = response.Contains("DC");
                }
                if(!ret)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to read integration mode in PW8001.ReadChannelInfo()");
                }
            }
            #endregion 积分模式

            #region 设置测量项目
            // 【重要】要生成正确的Channel对应关系，一定要对测量项目开启指令，因为在程序后面用每个ch.no来决定读取数据
            if(ret)
            {
                cmd = ":MEAS:ITEM:ALLC";
                ret = SendOneLine(comm, cmd);
                if(!ret)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to execute :MEAS:ITEM:ALLC in PW8001.ReadChannelInfo()");
                }
            }
            #endregion 设置测量项目

            #region 计算Channel信息
            // chNo is passed by reference through every AppendChannels call, so numbers stay
            // consecutive across groups. Status and Time always take numbers 1 and 2, matching the
            // first two keys ReadData adds.
            int chNo = 1;
            channels = new List<ChannelInfo>();

            // /:MEAS:ITEM:ALL指令设置都为Enable后，Event和Time数据一定会出现
            string str_eventNo = AppendChannels(channels, ref chNo, "Status", 0, 1000, 0, "");
            string str_time = AppendChannels(channels, ref chNo, "Time", 0, 1000, 0, "s");

            LogWriter.Instance.WriteToLog(EventLogEntryType.Info, string.Format("Add status and time channels, total count:{0}", channels.Count));

            #region 电压
            // Each quantity is requested up to three times. The first call, with the default group
            // size 1, covers single modules. The calls with 2 and 3 add Sigma channels only at
            // slots whose wiring code equals that size. Example: modules in slots 1 to 3, each
            // wired 1P2W, give E1:Urms, E2:Urms and E3:Urms with mask "7", and both sum calls
            // return "0".
            string urmsStr = AppendChannels(channels, ref chNo, "Urms", 0, 1000, 4, "V", modules, wirings);
            string urmsSum2Str = AppendChannels(channels, ref chNo, "Urms", 0, 1000, 4, "V", modules, wirings, 2);
            string urmsSum3Str = AppendChannels(channels, ref chNo, "Urms", 0, 1000, 4, "V", modules, wirings, 3);
            string umnStr = AppendChannels(channels, ref chNo, "Umn", 0, 1000, 4, "V", modules, wirings);
            string umnSum2Str = AppendChannels(channels, ref chNo, "Umn", 0, 1000, 4, "V", modules, wirings, 2);
            string umnSum3Str = AppendChannels(channels, ref chNo, "Umn", 0, 1000, 4, "V", modules, wirings, 3);
            string uacStr = AppendChannels(channels, ref chNo, "Uac", 0, 1000, 4, "V", modules,wirings);
            string udcStr = AppendChannels(channels, ref chNo, "Udc", 0, 1000, 4, "V", modules, wirings);
            string ufndStr = AppendChannels(channels, ref chNo, "Ufnd", 0, 1000, 4, "V", modules, wirings);
            string upkpStr = AppendChannels(channels, ref chNo, "PUpk", 0, 1000, 4, "V", modules, wirings);
            string upkmStr = AppendChannels(channels, ref chNo, "MUpk", 0, 1000, 4, "V", modules, wirings);
            string uthdStr = AppendChannels(channels, ref chNo, "Uthd", 0, 1000, 4, "V", modules, wirings);
            string urfStr = AppendChannels(channels, ref chNo, "Urf", 0, 1000, 4, "V", modules, wirings);
            // Unbalance is requested only for three-module groups, so it never has a per-module
            // channel.
            string uunbStr = AppendChannels(channels, ref chNo, "Uunb", 0, 1000, 4, "V", modules, wirings, 3);

            LogWriter.Instance.WriteToLog(EventLogEntryType.Info, string.Format("Add U channels, total count:{0}", channels.Count));
            #endregion 电压

            #region 电流
            string irmsStr = AppendChannels(channels, ref chNo, "Irms", 0, 400, 4, "A", modules, wirings);
            string irmsSum2Str = AppendChannels(channels, ref chNo, "Irms", 0, 400, 4, "A", modules, wirings, 2);
            string irmsSum3Str = AppendChannels(channels, ref chNo, "Irms", 0, 400, 4, "A", modules, wirings, 3);
            string imnStr = AppendChannels(channels, ref chNo, "Imn", 0, 400, 4, "A", modules, wirings);
            string imnSum2Str = AppendChannels(channels, ref chNo, "Imn", 0, 400, 4, "A", modules, wirings, 2);
            string imnSum3Str = AppendChannels(channels, ref chNo, "Imn", 0, 400, 4, "A", modules, wirings, 3);
            string iacStr = AppendChannels(channels, ref chNo, "Iac", 0, 400, 4, "A", modules, wirings); 
            string idcStr = AppendChannels(channels, ref chNo, "Idc", 0, 400, 4, "A", modules, wirings);
            string ifndStr = AppendChannels(channels, ref chNo, "Ifnd", 0, 400, 4, "A", modules, wirings);
            string ipkpStr = AppendChannels(channels, ref chNo, "PIpk", 0, 400, 4, "A", modules, wirings);
            string ipkmStr = AppendChannels(channels, ref chNo, "MIpk", 0, 400, 4, "A", modules, wirings);
            string ithdStr = AppendChannels(channels, ref chNo, "Ithd", 0, 400, 4, "A", modules, wirings);
            string irfStr = AppendChannels(channels, ref chNo, "Irf", 0, 400, 4, "A", modules, wirings);
            string iunbStr = AppendChannels(channels, ref chNo, "Iunb", 0, 400, 4, "A", modules, wirings, 3);
            LogWriter.Instance.WriteToLog(EventLogEntryType.Info, string.Format("Add I channels, total count:{0}", channels.Count));
            #endregion 电流

            #region 有功功率
            string pStr = AppendChannels(channels, ref chNo, "P", 0, 1000, 4, "W", modules, wirings);
            string pSum2Str = AppendChannels(channels, ref chNo, "P", 0, 1000, 4, "W", modules, wirings, 2);
            string pSum3Str = AppendChannels(channels, ref chNo, "P", 0, 1000, 4, "W", modules, wirings, 3);
            string pfndStr = AppendChannels(channels, ref chNo, "Pfnd", 0, 1000, 4, "W", modules, wirings);
            string pfndSum2Str = AppendChannels(channels, ref chNo, "Pfnd", 0, 1000, 4, "W", modules, wirings, 2);
            string pfndSum3Str = AppendChannels(channels, ref chNo, "Pfnd", 0, 1000, 4, "W", modules, wirings, 3);
            string sStr = AppendChannels(channels, ref chNo, "S", 0, 1000, 4, "VA", modules, wirings);
            string sSum2Str = AppendChannels(channels, ref chNo, "S", 0, 1000, 4, "VA", modules, wirings, 2);
            string sSum3Str = AppendChannels(channels, ref chNo, "S", 0, 1000, 4, "VA", modules, wirings, 3);
            string sfndStr = AppendChannels(channels, ref chNo, "Sfnd", 0, 1000, 4, "VA", modules, wirings);
            string sfndSum2Str = AppendChannels(channels, ref chNo, "Sfnd", 0, 1000, 4, "VA", modules, wirings, 2);
            string sfndSum3Str = AppendChannels(channels, ref chNo, "Sfnd", 0, 1000, 4, "VA", modules, wirings, 3);
            string qStr = AppendChannels(channels, ref chNo, "Q", 0, 1000, 4, "Var", modules, wirings);
            string qSum2Str = AppendChannels(channels, ref chNo, "Q", 0, 1000, 4, "Var", modules, wirings, 2);
            string qSum3Str = AppendChannels(channels, ref chNo, "Q", 0, 1000, 4, "Var", modules, wirings, 3);
            string qfndStr = AppendChannels(channels, ref chNo, "Qfnd", 0, 1000, 4, "Var", modules, wirings);
            string qfndSum2Str = AppendChannels(channels, ref chNo, "Qfnd", 0, 1000, 4, "Var", modules, wirings, 2);
            string qfndSum3Str = AppendChannels(channels, ref chNo, "Qfnd", 0, 1000, 4, "Var", modules, wirings, 3);
            // Power factor channels use the range -1 to 1 and no unit. Only tag, range and unit
            // differ between these calls.
            string lamdaStr = AppendChannels(channels, ref chNo, "PF", -1, 1, 4, "", modules, wirings);
            string lamdaSum2Str = AppendChannels(channels, ref chNo, "PF", -1, 1, 4, "", modules, wirings, 2);
            string lamdaSum3Str = AppendChannels(channels, ref chNo, "PF", -1, 1, 4, "", modules, wirings, 3);
            string lamdaFndStr = AppendChannels(channels, ref chNo, "PFfnd", -1, 1, 4, "", modules, wirings);
            string lamdaFndSum2Str = AppendChannels(channels, ref chNo, "PFfnd", -1, 1, 4, "", modules, wirings, 2);
            string lamdaFndSum3Str = AppendChannels(channels, ref chNo, "PFfnd", -1, 1, 4, "", modules, wirings, 3);
            LogWriter.Instance.WriteToLog(EventLogEntryType.Info, string.Format("Add P channels, total count:{0}", channels.Count));
            #endregion 有功功率

            #region 其他通用参数
            string udegStr = AppendChannels(channels, ref chNo, "Udeg", -180, 180, 4, "°", modules, wirings);
            string idegStr = AppendChannels(channels, ref chNo, "Ideg", -180, 180, 4, "°", modules, wirings);
            string powerDegStr = AppendChannels(channels, ref chNo, "DEG", -180, 180, 4, "°", modules, wirings);
            string powerDegSum2Str = AppendChannels(channels, ref chNo, "DEG", -180, 180, 4, "°", modules, wirings, 2);
            string powerDegSum3Str = AppendChannels(channels, ref chNo, "DEG", -180, 180, 4, "°", modules, wirings, 3);
            string fuStr = AppendChannels(channels, ref chNo, "FU", 0, 1000, 4, "Hz", modules, wirings);
            string fiStr = AppendChannels(channels, ref chNo, "FI", 0, 1000, 4, "Hz", modules, wirings);
            LogWriter.Instance.WriteToLog(EventLogEntryType.Info, string.Format("Add Deg and Freq channels, total count:{0}", channels.Count));
            #endregion 其他通用参数

            #region 积分参数
            // 只有在积分有效的模块中才显示
            bool[] integratorModules = new bool[maxModuleNum];
            // A slot qualifies only if it is present and its integration mode reply contained DC.
            // IH and the energy items below use the plain module array instead.
            for(int i = 0 ; i < maxModuleNum; ++i)
            {
                integratorModules[i] = modules[i] && integratorDC[i];
            }
            string piStr = AppendChannels(channels, ref chNo, "PIH", 0, 1000, 4, "", integratorModules, wirings);
            string miStr = AppendChannels(channels, ref chNo, "MIH", 0, 1000, 4, "", integratorModules, wirings);
            string iStr = AppendChannels(channels, ref chNo, "IH", 0, 1000, 4, "", modules, wirings);
            // AppendChannels filters PWP, MWP and WP by wiring code 1 when the group size is 1, so
            // these per-module channels appear only for slots wired 1P2W.
            string pwpStr = AppendChannels(channels, ref chNo, "PWP", 0, 1000, 4, "", modules, wirings);
            string pwpSum2Str = AppendChannels(channels, ref chNo, "PWP", 0, 1000, 4, "", modules, wirings, 2);
            string pwpSum3Str = AppendChannels(channels, ref chNo, "PWP", 0, 1000, 4, "", modules, wirings, 3); 
            string mwpStr = AppendChannels(channels, ref chNo, "MWP", 0, 1000, 4, "", modules, wirings); 
            string mwpSum2Str = AppendChannels(channels, ref chNo, "MWP", 0, 1000, 4, "", modules, wirings, 2); 
            string mwpSum3Str = AppendChannels(channels, ref chNo, "MWP", 0, 1000, 4, "", modules, wirings, 3); 
            string iwpStr = AppendChannels(channels, ref chNo, "WP", 0, 1000, 4, "", modules, wirings); 
            string iwpSum2Str = AppendChannels(channels, ref chNo, "WP", 0, 1000, 4, "", modules, wirings, 2); 
            string iwpSum3Str = AppendChannels(channels, ref chNo, "WP", 0, 1000, 4, "", modules, wirings, 3);
            LogWriter.Instance.WriteToLog(EventLogEntryType.Info, string.Format("Add Integrate channels, total count:{0}", channels.Count));
            #endregion 积分参数

            #region 发送测量项目-- U
            // 2019/10/11
            if (ret)
            {
                // The masks are joined in a fixed order into one item command per group, and the
                // sum masks go into a separate SUM command. SendOneLine reads no reply, so success
                // only means the bytes were sent.
                string cmdU = ":MEAS:ITEM:U " + urmsStr + "," + umnStr + "," + uacStr + "," + udcStr
                    + "," + ufndStr + "," + upkpStr + "," + upkmStr + "," + uthdStr
                    + "," + urfStr + "," + udegStr + "," + fuStr;
                string cmdUSUM = ":MEAS:ITEM:USUM " + urmsSum2Str + "," + urmsSum3Str + ","
                    + umnSum2Str + "," + umnSum3Str + "," + uunbStr;
                // && short-circuits, so the SUM command is not sent when the first send fails.
                ret = SendOneLine(comm, cmdU) && SendOneLine(comm, cmdUSUM);
                if(!ret)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to execute :MEAS:ITEM:U or :MEAS:ITEM:USUM in PW8001.ReadChannelInfo()");
                }
            }
            #endregion 发送测量项目-- U

            #region 发送测量项目-- I
            // ------------- I channel ---------------
            if (ret)
            {
                string cmdI = ":MEAS:ITEM:I " + irmsStr + "," + imnStr + "," + iacStr + "," + idcStr
                    + "," + ifndStr + "," + ipkpStr + "," + ipkmStr + "," + ithdStr
                    + "," + irfStr + "," + idegStr + "," + fiStr;
                string cmdISUM = ":MEAS:ITEM:ISUM " + irmsSum2Str + "," + irmsSum3Str + ","
                    + imnSum2Str + "," + imnSum3Str + "," + iunbStr;
                ret = SendOneLine(comm, cmdI) && SendOneLine(comm, cmdISUM);
                if(!ret)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to execute :MEAS:ITEM:I or :MEAS:ITEM:ISUM in PW8001.ReadChannelInfo()");
                }
            }
            #endregion 发送测量项目-- I

            #region 发送测量项目-- P,S,Q,PF
            // ------------- P channel ---------------
            if (ret)
            {
                string cmdP = ":MEAS:ITEM:P " + pStr + "," + pfndStr + "," + sStr + "," + sfndStr
                    + "," + qStr + "," + qfndStr + "," + lamdaStr + "," + lamdaFndStr
                    + "," + powerDegStr;
                string cmdPSUM = ":MEAS:ITEM:PSUM " + pSum2Str + "," + pSum3Str + "," + pfndSum2Str + "," + pfndSum3Str + ","
                    + sSum2Str + "," + sSum3Str + "," + sfndSum2Str + "," + sfndSum3Str + ","
                    + qSum2Str + "," + qSum3Str + "," + qfndSum2Str + "," + qfndSum3Str + ","
                    + lamdaSum2Str + "," + lamdaSum3Str + "," + lamdaFndSum2Str + "," + lamdaFndSum3Str
                    + "," + powerDegSum2Str + "," + powerDegSum3Str;
                ret = SendOneLine(comm, cmdP) && SendOneLine(comm, cmdPSUM);
                if(!ret)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to execute :MEAS:ITEM:P or :MEAS:ITEM:PSUM in PW8001.ReadChannelInfo()");
                }
            }
            #endregion 发送测量项目-- P,S,Q,PF

            #region 发送测量项目-- Integrate
            if (ret)
            {
                // The Time channel's mask "1" is appended as the last field of the integration
                // command.
                cmd = ":MEAS:ITEM:INTEGrate " + piStr + "," + miStr
                    + "," + iStr + ","
                    + pwpStr + "," + mwpStr + "," + iwpStr + ","
                    + pwpSum2Str + "," + pwpSum3Str + "," + mwpSum2Str + ","
                    + mwpSum3Str + "," + iwpSum2Str + "," + iwpSum3Str + "," + str_time;
                ret = SendOneLine(comm, cmd);
                if(!ret)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to execute :MEAS:ITEM:INTEGrate in PW8001.ReadChannelInfo()");
                }
            }
            #endregion 发送测量项目-- Integrate
            #endregion 计算Channel信息

            #region 效率功能

            // A four-entry enable array makes AppendChannels take its non-eight-slot branch.
            // Channels are tagged EFF:1 to EFF:4 and LOSS:1 to LOSS:4, and each call returns mask
            // "15".
            bool[] effEnabled = new bool[4] { true, true, true, true};
            if (ret)
            {
                string effStr = AppendChannels(channels, ref chNo, "EFF", -300, 300, 4, "%", effEnabled, wirings);
                string lossStr = AppendChannels(channels, ref chNo, "LOSS", -300, 300, 4, "%", effEnabled, wirings);
                cmd = ":MEAS:ITEM:EFFiciency " + effStr + "," + lossStr;
                ret = SendOneLine(comm, cmd);
                if (ret)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Info, string.Format("Add efficiency channels, total count:{0}", channels.Count));
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to execute :MEAS:ITEM:EFFiciency in PW8001.ReadChannelInfo()");
                }
            }
            #endregion 效率功能

            #region 外部输入参数
            if (ret)
            {
                string response = "";
                ret = SendAndRecvOneLine(comm, ":EXTernalin:EXISt?", out response, _timeout);
                // Motor channels are added only when the existence query answers exactly Y. Any
                // other reply skips this block without setting ret false.
                if (response == "Y" && ret)
                {
                    // 电机测量
                    string[] arrWiringPE = new string[8];
                    // The wiring of external channels A to H is read in order, (char)('A' + ch)
                    // giving each letter. Only the answers for A, C, E and G are used below, each
                    // one deciding one of four groups.
                    for (int ch = 0; ch < maxModuleNum && ret; ++ch)
                    {
                        cmd = string.Format(":EXTERNALIN:CH{0}:WIRING?", (char)('A' + ch));
                        string wiring;
                        ret = SendAndRecvOneLine(comm, cmd, out wiring, _timeout);
                        arrWiringPE[ch] = wiring;
                    }
                    if(!ret)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to execute :EXTERNALIN:CH{0}:WIRING? in PW8001.ReadChannelInfo()");
                    }
                    // Groups 1 and 3 are enabled unless they are wired IND, and groups 2 and 4
                    // only when they are wired TSP. The same array then selects which Tq, Spd, Pm
                    // and Slip channels are added, tagged by group number 1 to 4.
                    effEnabled[0] = arrWiringPE[0] != "IND";
                    effEnabled[1] = arrWiringPE[2] == "TSP";
                    effEnabled[2] = arrWiringPE[4] != "IND";
                    effEnabled[3] = arrWiringPE[6] == "TSP";


                    string tqStr = AppendChannels(channels, ref chNo, "Tq", 0, 1000, 4, "Nm", effEnabled, wirings);
                    string spdStr = AppendChannels(channels, ref chNo, "Spd", 0, 1000, 4, "rpm", effEnabled, wirings);
                    string pmStr = AppendChannels(channels, ref chNo, "Pm", 0, 1000, 4, "W", effEnabled, wirings);
                    string slipStr = AppendChannels(channels, ref chNo, "Slip", 0, 1000, 4, "", effEnabled, wirings);

                    cmd = ":MEAS:ITEM:EXTernalin " + tqStr + "," + spdStr
                        + "," + pmStr + "," + slipStr + ",0";
                    ret = SendOneLine(comm, cmd);
                    if (ret)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Info, string.Format("Add EXTernalin channels, total count:{0}", channels.Count));
                    }
                    else
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to execute :MEAS:ITEM:EXTernalin in PW8001.ReadChannelInfo()");
                    }
                }
            }
            #endregion 外部输入

            // Writes the final numbering to the debug output whether or not configuration
            // succeeded.
            System.Diagnostics.Debug.WriteLine("Channel NO. Start...");
            channels.ForEach(ch =>
                {
                    System.Diagnostics.Debug.WriteLine("NO:{0}, TagNO:{1}, TagComment:{2}", ch.no, ch.tagNo, ch.tagComment);
                }
                );
            return ret;
        }

        /// <summary>
        /// Starts from header on, so a failed query or an empty reply reports on. Only a reply
        /// containing OFF, in any case, clears the flag. The return value is the exchange result,
        /// not the header state.
        /// </summary>
        private bool ReadHeaderType(IComm comm, out bool header)
        {
            header = true;

            string response;

            // 如果在没有找到关键词HEADER的情况下继续采取HEADER OFF的反馈方式，在没有配置其他设备的情况下出现OFF反馈，前面会多出了一个空格，导致识别不到单位。
            string cmd = ":HEADer?";
            bool ret = SendAndRecvOneLine(comm, cmd, out response, _timeout);
            if(ret && response.Length>0)
            {
                if(response.ToUpper().Contains("OFF"))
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
        /// Appends one channel per selected slot and returns a decimal bitmask of those slots,
        /// where bit i stands for slot i+1. With eight slots, group size 1 tags channels
        /// E&lt;slot&gt;:&lt;func&gt;. Group size 2 or 3 tags Sigma&lt;letter&gt;:&lt;func&gt;, but
        /// only at slots whose wiring code equals the group size. Arrays of any other length tag
        /// &lt;func&gt;:&lt;slot&gt; with no wiring check. Example: slots 1 to 4 present, wirings
        /// starting [3,0,0,1] and group size 3 yield only SigmaA:Urms and mask "1".
        /// </summary>
        private static string AppendChannels(List<ChannelInfo> channels, ref int chNo,
            string func, double min, double max, int deciPos, string unit, 
            bool[] modules, int[] wirings, int groupModuleNum = 1)
        {
            // 多模块组合测量时使用的Sigma编号
            int sigmaName = 65;
            // 计算在这几个模块下需要的通道数
            int channelResult = 0;

            // 在目前暂定的8模块的情况下
            for (int i = 0; i < modules.Length - (groupModuleNum - 1) ; i++)
            {
                // The loop bound stops group size g at slot 9-g, so three-module sums only check
                // slots 1 to 6.
                if (modules[i])
                {
                    bool signalNO = true;
                    string mapTagNo = "";
                    if (modules.Length == 8)
                    {
                        // 判断是单模块模式还是多模块模式
                        if (groupModuleNum == 1)
                        {
                            // 如果是功率相关参数且Wire数量不是1就不显示此通道
                            if (func == "PWP" || func == "MWP" || func == "WP")
                            {
                                // Per-module energy items are kept only at slots whose wiring code
                                // is 1. Slots that start or sit inside a combined group get none.
                                if (wirings[i] == 1)
                                {
                                    mapTagNo = string.Format("E{0}:{1}", i + 1,  func);
                                }
                                else
                                    signalNO = false;
                            }
                            else
                                mapTagNo = string.Format("E{0}:{1}", i + 1, func);
                        }
                        else if ((groupModuleNum == 2 && wirings[i] == 2) || (groupModuleNum == 3 && wirings[i] == 3))
                        {
                            // sigmaName is local and starts at 65, the char 'A', so letters
                            // restart at A on every call. The second Sigma group found in one call
                            // gets B.
                            mapTagNo = string.Format("Sigma{0}:{1}", (char)sigmaName++, func);
                        }
                        else
                        {
                            signalNO = false;
                        }
                    }
                    else
                    {
                        mapTagNo = string.Format("{0}:{1}", func, i + 1);
                    }
                    if (signalNO == true)
                    {
                        // With eight slots the largest mask is 255, and with four it is 15.
                        channelResult |= (1 << i);

                        // 程序内部要求channel的序号是连续的;
                        ChannelInfo channel = new ChannelInfo { no = chNo++, tagNo = mapTagNo, tagComment = mapTagNo, decimalPoint = deciPos, min = min, max = max, unit = unit, type = (int)DataType.DoubleType };
                        channels.Add(channel);
                    }
                }
            }
            return channelResult.ToString();
        }

        /// <summary>
        /// Single-channel form for Status and Time. It ignores modules and wiring and always
        /// returns "1".
        /// </summary>
        private static string AppendChannels(List<ChannelInfo> channels, ref int chNo,
            string func, double min, double max, int deciPos, string unit)
        {
            int channelResult = 1;
            ChannelInfo channel = new ChannelInfo { no = chNo++, tagNo = func, tagComment = func, decimalPoint = deciPos, min = min, max = max, unit = unit, type = (int)DataType.DoubleType };
            channels.Add(channel);
            return channelResult.ToString();
        }

        /// <summary>
        /// 解析配线信息，按8个模块转换为数组
        /// 注：0：被前面的组合模块占用；
        /// 1：1P2W，一个模块；
        /// 2：1P3W或3P3W2M，2个模块组合，后一个填0；
        /// 3：其他配线，3个模块组合，后两个填0
        /// </summary>
        private static void ParseWiringInfo(string wiringInfo, int[] wirings)
        {
            // index advances one, two or three slots per entry, so codes 2 and 3 reserve the
            // following slots with 0. Any string other than the three named ones counts as a
            // three-module wiring. Example: 1P2W, then 3P3W2M, then any other entry gives
            // [1,2,0,3,0,0,0,0]. Slots past the last entry keep their existing values, which are 0
            // in a fresh array.
            int index = 0;

            string[] wiringArray = wiringInfo.Split(',');
            foreach(string wire in wiringArray)
            {
                if(wire == "1P2W")
                {
                    wirings[index++] = 1;
                }
                else if(wire == "1P3W" || wire == "3P3W2M")
                {
                    wirings[index++] = 2;
                    wirings[index++] = 0;
                }
                else
                {
                    wirings[index++] = 3;
                    wirings[index++] = 0;
                    wirings[index++] = 0;
                }
            }
        }


        #endregion 读取Channel信息的子功能

        #region 读取数据子功能

        /// <summary>
        /// Sends one measure query and splits the reply on commas. Field 0 is a hexadecimal event
        /// number, fields 1 to 3 are hours, minutes and seconds, field 4 is skipped, and each field
        /// from 5 onward becomes one value. Keys are 1 for the event, 2 for elapsed seconds, then 3
        /// upward in field order, each holding a one-element list. dataTime is always
        /// DateTime.MinValue and both change flags are always false. A failed exchange returns an
        /// empty dictionary.
        /// </summary>
        public override bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            DateTime tempDatetime = DateTime.MinValue;
            // key是对应ChannelInfo表的通道号，value是一个ChannelInfo.type中对应的type数组，在PW8001中一定是double
            Dictionary<int, List<double>> valueDict = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;

            string recv;
            const string cmd = ":MEASure?";
            bool ret = SendAndRecvOneLine(comm, cmd, out recv, _timeout);
            if(ret)
            {
                string[] recvArray = recv.Split(',');
                // Parsed as hexadecimal, so for example a field of 1A becomes event 26.
                ushort eventNo = UInt16.Parse(recvArray[0], NumberStyles.AllowHexSpecifier);
                int hour = Int32.Parse(recvArray[1]);
                int min = Int32.Parse(recvArray[2]);
                int sec = Int32.Parse(recvArray[3]);

                // Example: fields 1, 2 and 3 give 1*3600 + 2*60 + 3 = 3723 seconds.
                int time = hour * 3600 + min * 60 + sec;

                int index = 1;
                valueDict.Add(index++, new List<double>{(double)eventNo});
                valueDict.Add(index++, new List<double>{(double)time});

                for (int i = 5; i < recvArray.Length; ++i)
                {
                    double data = 0;
                    // Both marker strings are stored as NaN instead of being parsed as numbers.
                    if (recvArray[i] == "+77777.7E+99")
                    {
                        data = Double.NaN;
                    }
                    else if (recvArray[i] == "+99999.9E+99")
                    {
                        data = Double.NaN;
                    }
                    else
                    {
                        // Invariant culture is used so the dot decimal separator parses the same
                        // under any system locale.
                        data = Double.Parse(recvArray[i], CultureInfo.InvariantCulture);
                    }
                    valueDict.Add(index++, new List<double> { data });
                }
            }
            if (!ret)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "ReadData failed in PW8001.ReadData()");
            }

            dataTime = tempDatetime;
            dataDict = valueDict;
            return ret;
        }

        #endregion 读取数据子功能

        #endregion

        #region ---------- 底层通信相关操作 -------------
        /// <summary>
        /// Reads up to the LF terminator into the shared buffer, decodes it as UTF-8 and drops the
        /// last two characters, expecting a CRLF ending. Example: Y followed by CR LF, a length of
        /// 3, yields Y. A read of two bytes or fewer still returns the receive result, but with an
        /// empty string.
        /// </summary>
        private bool ReceiveLine(IComm comm, out string response, int timeout)
        {
            int recvLen = 0;
            // 以LF作为结束符接收一行
            bool ret = comm.Receive(_recvBuffer, ref recvLen, timeout, new byte[] { 0xa }, null);
            if(ret && recvLen > 2)
            {
                response = Encoding.UTF8.GetString(_recvBuffer, 0, recvLen);
                response = response.Substring(0, response.Length - 2);      // 将末尾的CRLF去掉
                return ret;
            }
            response = "";
            return ret;
        }

        private bool SendOneLine(IComm comm, string command)
        {
            // Appends CRLF, encodes as ASCII and reports only whether the send succeeded. No reply
            // is read, so it is used only for setting commands.
            command = command + "\r\n";    // PW只支持一行发送，将LF和CR连在后面发送
            byte[] recvBuf = Encoding.ASCII.GetBytes(command);
            return comm.Send(recvBuf, recvBuf.Length);
        }

        /// <summary>
        /// Uses the same framing as SendOneLine, then one ReceiveLine. response stays empty when
        /// the send fails, so callers that read it after a failure see an empty string.
        /// </summary>
        private bool SendAndRecvOneLine(IComm comm, string command, out string response, int timeout)
        {
            response = "";
            // 添加结束符
            command = command + "\r\n";
            byte[] buf = Encoding.ASCII.GetBytes(command);
            bool ret = comm.Send(buf, buf.Length);
            if (ret)
            {
                ret = ReceiveLine(comm, out response, timeout);
            }
            return ret;
        }

        #endregion
    }

    /// <summary>
    /// Standalone harness. It connects over a Telnet socket and reads basic info and then channel
    /// info. It then polls ReadData 9999 times with about 100 ms between polls and prints each
    /// channel's first value.
    /// </summary>
    internal static class PW8001SoloTest
    {
        internal static void TestPW8001()
        {
            CommType ct = CommType.SocketTelnet;
            CommParam cp = new CommParam();
            cp.CommType = ct;
            cp.Ethernet.Host = "192.168.168.104";
            cp.Ethernet.Port = 23;
            cp.ExtData = ",,,";
            IComm comm = new SyncSocket(cp.Ethernet.Host, cp.Ethernet.Port, 5000, cp);

            List<ChannelInfo> chList = new List<ChannelInfo>();
            IDeviceComm dev = new PW8001();
            dev.SetConfig(comm, cp, new TimeSpan(0,0,0,1), null);

            string[] devTypes;
            ushort[] portNos;
            string configUrl;
            int driverId;
            dev.GetDriverInfo(out devTypes, out portNos, out configUrl, out driverId);

            // 连接设备
            if(dev.Connect(comm, false))
            {
                string serialNo = "";
                TimeSpan interval = new TimeSpan(0,0,1);
                bool fifoMode = false;       // graphtec有效
                bool timeCalib = false;      // keysight有效
                // Channel info is built only if basic info succeeded, but the polling loop runs
                // either way.
                if(dev.ReadBasicInfo(comm, out serialNo, out interval, out fifoMode, out timeCalib))
                {
                    // 构建通道
                    dev.ReadChannelInfo(comm, out chList);
                }
                // --------------- MainLoop --------------
                for (int i = 1; i < 10000; ++i )
                {
                    DateTime dataTime = DateTime.MinValue;
                    Dictionary<int, List<double>> dataDict = null;
                    System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
                    sw.Start();
                    bool reconf = false;
                    bool ssnChg = false;
                    if (dev.ReadData(comm, out dataTime, out dataDict, out reconf, out ssnChg))
                    {
                        if(dataDict != null)
                        {
                            // Only the first entry's list is checked. Every list ReadData builds
                            // has exactly one value, so a non-empty dictionary always prints.
                            if(dataDict.FirstOrDefault().Value.Count > 0)
                            {
                                Console.WriteLine("---------------------------Start ChNum:{0}, DataNum:{1}---------------------", dataDict.Count, dataDict.FirstOrDefault().Value.Count);
                                foreach (var channel in dataDict)
                                {
                                    Console.Write("CH{0}:{1:F02},", channel.Key, channel.Value[0]);
                                }
                                Console.WriteLine("");
                                Console.WriteLine("---------------------------End---------------------");
                            }

                        }
                    }
                    else
                    {
                        Console.WriteLine("ReadData error at {0:H:mm:ss.fff}", dataTime);
                        // On a failed read the harness disconnects, waits ten seconds and calls
                        // Connect with reconnect true. That repeats the identity and header steps
                        // but does not rebuild the channel list.
                        dev.Disconnect(comm);
                        System.Threading.Thread.Sleep(10000);
                        dev.Connect(comm, true);
                    }
                    sw.Stop();
                    System.Threading.Thread.Sleep(100);
                }

                // Closes the link once the polling loop ends.
                dev.Disconnect(comm);
            }
        }
    }
}
