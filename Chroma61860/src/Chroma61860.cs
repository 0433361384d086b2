/*
 * Drives a three-phase AC/DC power source by sending text commands and reading the replies, and it
 * implements the host's device-driver contract. SetConfig stores the communication parameters, and
 * Connect reads them to choose a link: a TMCTL session for UsbTmctl, or the supplied IComm for
 * Serial or LAN. Methods that talk to the device wrap that link through MakeWrapper, and they
 * return false when no wrapper can be built. ReadData polls all 29 values in one fixed sequence
 * and keys them by ChannelTag ordinals, and ReadChannelInfo uses the same ordinals as channel
 * numbers. The setters and getters select a phase with INST:EDIT and INST:NSEL before they send
 * the value or the query.
 */
using System.Collections.Generic;
using System.IO.Ports;
using MelviRix.Data.Core;
using MelviRix.Driver;
using MelviRix.DriverEx;
using MelviRix.TMCTL;
using MelviRix.Log;
using System;
using System.Globalization;

namespace MelviRix.Driver
{
    /// <summary>
    /// One instance drives one instrument. The connection lives in _comm or in _tmctlComm, and
    /// _commParam.CommType decides which of the two carries each command.
    /// </summary>
    public class Chroma61860 : DeviceCommBase, IDevTACPower, IDevCommon
    {
        /// <summary>
        /// Connect stores this link for Serial and LAN. The parameterless MakeWrapper sends setter
        /// and getter traffic through it, while ReadData and ReadBasicInfo use the IComm they are
        /// handed.
        /// </summary>
        private IComm _comm = null;
        /// <summary>
        /// Holds the open TMCTL session for UsbTmctl, or null when none is open. Connect creates it
        /// only while it is null, and both Disconnect and a failed open set it back to null, so a
        /// later Connect can try again.
        /// </summary>
        private TMCTLComm _tmctlComm = null;
        /// <summary>
        /// Each member's ordinal is a channel number. ReadChannelInfo puts channel i at list index
        /// i, and ReadData uses the same ordinals as dictionary keys. Members must therefore keep
        /// their order, and PhaseDegree13 must stay last because the loop bound in ReadChannelInfo
        /// depends on it.
        /// </summary>
        private enum ChannelTag
        {
            /* AC Source狀態 */
            ACDCMode,
            OutputMode,
            Status,
            /* Measure狀態 */
            Current_A,
            Current_B,
            Current_C,
            Voltage_A,
            Voltage_B,
            Voltage_C,
            Power_A,
            Power_B,
            Power_C,
            Frequency_A,
            Frequency_B,
            Frequency_C,
            /* 設定值 */
            CurrentLimit_Set_A,
            CurrentLimit_Set_B,
            CurrentLimit_Set_C,
            Voltage_Set_A,
            Voltage_Set_B,
            Voltage_Set_C,
            PowerLimit_Set_A,
            PowerLimit_Set_B,
            PowerLimit_Set_C,
            Frequency_Set_A,
            Frequency_Set_B,
            Frequency_Set_C,
            PhaseDegree12,
            PhaseDegree13
        }

        /// <summary>
        /// Maps each load work mode to its command mnemonic. _nameToModeTrans holds the inverse
        /// mapping, which the constructor builds from this table.
        /// </summary>
        private Dictionary<ACLoadWorkMode, string> _loadModeTrans;
        private Dictionary<string, ACLoadWorkMode> _nameToModeTrans;

        /// <summary>
        /// Builds both mode lookup tables. Nothing here talks to the device; that waits for
        /// SetConfig and Connect.
        /// </summary>
        public Chroma61860()
            : base()
        {
            // The inverse table needs these five mnemonics to be distinct. Dictionary.Add throws
            // ArgumentException on a duplicate key, so adding a mode whose text repeats another
            // would make construction throw.
            this._loadModeTrans = new Dictionary<ACLoadWorkMode, string>
            {
                {ACLoadWorkMode.CurrentRange, "CR"},
                {ACLoadWorkMode.ConstantCurrent, "CCRE"},
                {ACLoadWorkMode.ConstantPower, "CPRE"},
                {ACLoadWorkMode.ChopCurrent, "CCPH"},
                {ACLoadWorkMode.ChopPower, "CPPH"}
            };
            this._nameToModeTrans = new Dictionary<string, ACLoadWorkMode>();
            // Builds the reverse lookup, so that "CCRE" maps back to
            // ACLoadWorkMode.ConstantCurrent and "CR" back to CurrentRange.
            foreach (KeyValuePair<ACLoadWorkMode, string> modeName in this._loadModeTrans)
            {
                this._nameToModeTrans.Add(modeName.Value, modeName.Key);
            }
        }

        /// <summary>
        /// 連線裝置
        /// </summary>
        /// <param name="comm">通訊物件</param>
        /// <param name="reconnect">是否為重連線，是則為 true</param>
        /// <param name="configRecipe">預留</param> 
        /// <returns>成功為 true</returns>
        public override bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null)
        {
            // ret stays false for any CommType other than UsbTmctl, Serial or LAN. It also stays
            // false for UsbTmctl when a session is already open, because that branch then opens
            // nothing.
            bool ret = false;

            // SetConfig assigns _commParam, so SetConfig has to run before Connect for the
            // communication type and the RS232 settings to be known.
            if (this._commParam.CommType == CommType.UsbTmctl)
            {
                // 對於使用 VISA 的裝置，一個程序只需要開啟一個 Resource Manager，
                // 因此要檢查之前是否已經開啟
                if (this._tmctlComm == null)
                {
                    this._tmctlComm = new TMCTLComm();

                    // The TMCTL link takes its port and framing from the RS232 parameters, which
                    // MakeSerialConnectString encodes as indexes. For example, COM3 at 9600 baud
                    // with no parity, 8 data bits and one stop bit becomes "3,3,0,2".
                    string connectStr = MakeSerialConnectString(
                            this._commParam.RS232.Port,
                            this._commParam.RS232.BaudRate,
                            this._commParam.RS232.Parity,
                            this._commParam.RS232.DataBits,
                            this._commParam.RS232.StopBits
                        );

                    // 開啟 RS-232，並確認型號
                    ret = _tmctlComm.Open(connectStr, 2, (model) =>
                        {
                            // 要連接的機種車型可能為：
                            return (model == "61830" || model == "61845" || model == "61860");
                        });

                    // The callback given to Open returns true only for the model strings "61830",
                    // "61845" and "61860", which match the three types in GetDriverInfo. When Open
                    // returns false the session object is dropped, so _tmctlComm is non-null only
                    // after a successful open.
                    if (ret == false)
                    {
                        this._tmctlComm = null;
                    }
                }
            }
            else if (this._commParam.CommType == CommType.Serial)
            {
                // The IComm is stored whether or not Open succeeds. Later setters and getters
                // reach the device only through this stored reference, not through a new argument.
                ret = comm.Open();

                this._comm = comm;
            }
            else if (this._commParam.CommType == CommType.LAN)
            {
                // LAN follows the same steps as Serial: the caller's IComm is opened and kept for
                // the parameterless MakeWrapper.
                ret = comm.Open();

                this._comm = comm;
            }

            return ret;
        }

        /// <summary>
        /// 中斷裝置連線
        /// </summary>
        /// <param name="comm">通訊物件</param>
        /// <returns>成功為 true</returns>
        public override bool Disconnect(IComm comm)
        {
            // An open TMCTL session takes priority. When one exists, only that session is closed
            // and the passed comm is left alone; otherwise the passed comm is closed.
            if (this._tmctlComm != null)
            {
                this._tmctlComm.Close();
                this._tmctlComm = null;
            }
            else
            {
                comm.Close();
            }

            // Reports success regardless of the close outcome, because neither branch produces a
            // status.
            return true;
        }

        /// <summary>
        /// 設定通訊參數
        /// </summary>
        /// <param name="comm">通訊物件</param>
        /// <param name="param">通訊參數</param>
        /// <param name="interval">量測週期</param>
        /// <param name="channels">通道列表</param>
        /// <returns>成功為 true</returns>
        public override bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            // Stores the parameters that Connect and both MakeWrapper overloads branch on.
            // interval and comm are not kept, and this method cannot return false.
            this._commParam = param;
            this._channels = channels;
            return true;
        }

        /// <summary>
        /// 取得驅動程式資訊
        /// </summary>
        /// <param name="devTypes">設備型號</param>
        /// <param name="portNos">設備埠號</param>
        /// <param name="configUrl">安裝於電腦上的設定管理器便於顯示，格式為 "http://{0}"</param>
        /// <param name="id">驅動程式 ID，此 ID 用於設定檔比對，因此一個版本只能有一種設定管理器</param>
        /// <returns>成功為 true</returns>
        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos
            , out string configUrl, out int id)
        {
            // These three type names correspond to the three model replies accepted by the check
            // in Connect.
            devTypes = new string[] { "Chroma-61860", "Chroma-61845", "Chroma-61830" };
            portNos = new ushort[] { 2101 };
            configUrl = "http://{0}";
            id = 40064;

            return true;
        }

        /// <summary>
        /// 裝置初始化取得資訊
        /// </summary>
        /// <param name="comm">通訊物件</param>
        /// <param name="serialNo">裝置序號</param>
        /// <param name="interval">量測週期</param>
        /// <param name="fifoMode">fifo 模式啟用為 true</param>
        /// <param name="timeCalib">量測時間 1970/01/01 起算時間累計值</param>
        /// <returns>成功為 true</returns>
        public override bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval
            , out bool fifoMode, out bool timeCalib)
        {
            // For Serial and LAN, the wrapper uses the caller's IComm. For UsbTmctl it uses the
            // open session, and with no session it is null, which QueryDevSerialNo turns into a
            // false return with serialNo set to null.
            var csvr = MakeWrapper(comm);
            bool ret = QueryDevSerialNo(csvr, out serialNo);
            // The polling interval is fixed at one second. FIFO and time calibration are reported
            // as off whatever the query returned.
            interval = new TimeSpan(0, 0, 1);
            fifoMode = false;
            timeCalib = false;
            // The return value reflects only the identification query, not the fixed values above.
            return ret;
        }

        /// <summary>
        /// 取得裝置通道與單位設定
        /// 請依照各設備通道需求，進行下列設定變更：
        /// tagNo:對應前面enum定義的ChannelTag
        /// tagComment:通道名稱，請依照實際硬體命名
        /// decimalPoint:資料取小數幾位
        /// max,min:資料最大最小值
        /// unit:資料單位
        /// type:通道種類，目前定義有數值，狀態，開關等  100-499大類代碼請參考ChannelInfo.cs中常數定義
        /// </summary>
        /// <param name="comm">通訊物件</param>
        /// <param name="channels">Return 各通道名稱、單位與啟用旗標</param>
        /// <returns>成功為 true</returns>
        public override bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            // First builds one entry per ChannelTag with neutral defaults. The ACDCMode,
            // OutputMode and Status channels keep these defaults, including the 0 to 100 range and
            // the empty unit.
            channels = new List<ChannelInfo>();

            // The bound is the ordinal of the last member, so the loop makes 29 entries, indexes 0
            // to 28, and each entry's no equals its list index.
            for (Int32 i = 0; i <= (Int32)ChannelTag.PhaseDegree13; i++)
            {
                ChannelInfo ch = new ChannelInfo
                {
                    no = i,
                    tagNo = ((ChannelTag)i).ToString(),
                    tagComment = ((ChannelTag)i).ToString(),
                    decimalPoint = 2,
                    min = 0,
                    max = 100,
                    unit = "",
                    type = 260
                };

                channels.Add(ch);
            }

            // The rest of the method sets a unit per quantity: A for currents and current limits,
            // V for voltages, W for power and power limits, and Hz for frequencies. tagNo and
            // tagComment receive the same text that ToString produced above.
            channels[(Int32)ChannelTag.Current_A].tagNo = "Current_A";
            channels[(Int32)ChannelTag.Current_A].tagComment = "Current_A";
            channels[(Int32)ChannelTag.Current_A].unit = "A";
            channels[(Int32)ChannelTag.Current_B].tagNo = "Current_B";
            channels[(Int32)ChannelTag.Current_B].tagComment = "Current_B";
            channels[(Int32)ChannelTag.Current_B].unit = "A";
            channels[(Int32)ChannelTag.Current_C].tagNo = "Current_C";
            channels[(Int32)ChannelTag.Current_C].tagComment = "Current_C";
            channels[(Int32)ChannelTag.Current_C].unit = "A";

            channels[(Int32)ChannelTag.Voltage_A].tagNo = "Voltage_A";
            channels[(Int32)ChannelTag.Voltage_A].tagComment = "Voltage_A";
            channels[(Int32)ChannelTag.Voltage_A].unit = "V";
            channels[(Int32)ChannelTag.Voltage_B].tagNo = "Voltage_B";
            channels[(Int32)ChannelTag.Voltage_B].tagComment = "Voltage_B";
            channels[(Int32)ChannelTag.Voltage_B].unit = "V";
            channels[(Int32)ChannelTag.Voltage_C].tagNo = "Voltage_C";
            channels[(Int32)ChannelTag.Voltage_C].tagComment = "Voltage_C";
            channels[(Int32)ChannelTag.Voltage_C].unit = "V";

            channels[(Int32)ChannelTag.Power_A].tagNo = "Power_A";
            channels[(Int32)ChannelTag.Power_A].tagComment = "Power_A";
            channels[(Int32)ChannelTag.Power_A].unit = "W";
            channels[(Int32)ChannelTag.Power_B].tagNo = "Power_B";
            channels[(Int32)ChannelTag.Power_B].tagComment = "Power_B";
            channels[(Int32)ChannelTag.Power_B].unit = "W";
            channels[(Int32)ChannelTag.Power_C].tagNo = "Power_C";
            channels[(Int32)ChannelTag.Power_C].tagComment = "Power_C";
            channels[(Int32)ChannelTag.Power_C].unit = "W";

            channels[(Int32)ChannelTag.Frequency_A].tagNo = "Frequency_A";
            channels[(Int32)ChannelTag.Frequency_A].tagComment = "Frequency_A";
            channels[(Int32)ChannelTag.Frequency_A].unit = "Hz";
            channels[(Int32)ChannelTag.Frequency_B].tagNo = "Frequency_B";
            channels[(Int32)ChannelTag.Frequency_B].tagComment = "Frequency_B";
            channels[(Int32)ChannelTag.Frequency_B].unit = "Hz";
            channels[(Int32)ChannelTag.Frequency_C].tagNo = "Frequency_C";
            channels[(Int32)ChannelTag.Frequency_C].tagComment = "Frequency_C";
            channels[(Int32)ChannelTag.Frequency_C].unit = "Hz";

            channels[(Int32)ChannelTag.CurrentLimit_Set_A].tagNo = "CurrentLimit_Set_A";
            channels[(Int32)ChannelTag.CurrentLimit_Set_A].tagComment = "CurrentLimit_Set_A";
            channels[(Int32)ChannelTag.CurrentLimit_Set_A].unit = "A";
            channels[(Int32)ChannelTag.CurrentLimit_Set_B].tagNo = "CurrentLimit_Set_B";
            channels[(Int32)ChannelTag.CurrentLimit_Set_B].tagComment = "CurrentLimit_Set_B";
            channels[(Int32)ChannelTag.CurrentLimit_Set_B].unit = "A";
            channels[(Int32)ChannelTag.CurrentLimit_Set_C].tagNo = "CurrentLimit_Set_C";
            channels[(Int32)ChannelTag.CurrentLimit_Set_C].tagComment = "CurrentLimit_Set_C";
            channels[(Int32)ChannelTag.CurrentLimit_Set_C].unit = "A";

            channels[(Int32)ChannelTag.Voltage_Set_A].tagNo = "Voltage_Set_A";
            channels[(Int32)ChannelTag.Voltage_Set_A].tagComment = "Voltage_Set_A";
            channels[(Int32)ChannelTag.Voltage_Set_A].unit = "V";
            channels[(Int32)ChannelTag.Voltage_Set_B].tagNo = "Voltage_Set_B";
            channels[(Int32)ChannelTag.Voltage_Set_B].tagComment = "Voltage_Set_B";
            channels[(Int32)ChannelTag.Voltage_Set_B].unit = "V";
            channels[(Int32)ChannelTag.Voltage_Set_C].tagNo = "Voltage_Set_C";
            channels[(Int32)ChannelTag.Voltage_Set_C].tagComment = "Voltage_Set_C";
            channels[(Int32)ChannelTag.Voltage_Set_C].unit = "V";

            channels[(Int32)ChannelTag.PowerLimit_Set_A].tagNo = "PowerLimit_Set_A";
            channels[(Int32)ChannelTag.PowerLimit_Set_A].tagComment = "PowerLimit_Set_A";
            channels[(Int32)ChannelTag.PowerLimit_Set_A].unit = "W";
            channels[(Int32)ChannelTag.PowerLimit_Set_B].tagNo = "PowerLimit_Set_B";
            channels[(Int32)ChannelTag.PowerLimit_Set_B].tagComment = "PowerLimit_Set_B";
            channels[(Int32)ChannelTag.PowerLimit_Set_B].unit = "W";
            channels[(Int32)ChannelTag.PowerLimit_Set_C].tagNo = "PowerLimit_Set_C";
            channels[(Int32)ChannelTag.PowerLimit_Set_C].tagComment = "PowerLimit_Set_C";
            channels[(Int32)ChannelTag.PowerLimit_Set_C].unit = "W";

            channels[(Int32)ChannelTag.Frequency_Set_A].tagNo = "Frequency_Set_A";
            channels[(Int32)ChannelTag.Frequency_Set_A].tagComment = "Frequency_Set_A";
            channels[(Int32)ChannelTag.Frequency_Set_A].unit = "Hz";
            channels[(Int32)ChannelTag.Frequency_Set_B].tagNo = "Frequency_Set_B";
            channels[(Int32)ChannelTag.Frequency_Set_B].tagComment = "Frequency_Set_B";
            channels[(Int32)ChannelTag.Frequency_Set_B].unit = "Hz";
            channels[(Int32)ChannelTag.Frequency_Set_C].tagNo = "Frequency_Set_C";
            channels[(Int32)ChannelTag.Frequency_Set_C].tagComment = "Frequency_Set_C";
            channels[(Int32)ChannelTag.Frequency_Set_C].unit = "Hz";

            // The two phase-angle channels narrow the range to 0 through 359.9 degrees instead of
            // the default 0 to 100.
            channels[(Int32)ChannelTag.PhaseDegree12].tagNo = "PhaseDegree12";
            channels[(Int32)ChannelTag.PhaseDegree12].tagComment = "PhaseDegree12";
            channels[(Int32)ChannelTag.PhaseDegree12].min = 0;
            channels[(Int32)ChannelTag.PhaseDegree12].max = 359.9;
            channels[(Int32)ChannelTag.PhaseDegree12].unit = "°";
            channels[(Int32)ChannelTag.PhaseDegree13].tagNo = "PhaseDegree13";
            channels[(Int32)ChannelTag.PhaseDegree13].tagComment = "PhaseDegree13";
            channels[(Int32)ChannelTag.PhaseDegree13].min = 0;
            channels[(Int32)ChannelTag.PhaseDegree13].max = 359.9;
            channels[(Int32)ChannelTag.PhaseDegree13].unit = "°";

            return true;
        }

        /// <summary>
        /// 讀取裝置數量
        /// </summary>
        /// <param name="comm">通訊物件</param>
        /// <param name="restart">驅動程式填入，啟用為 true，一般情況下填入 false</param>
        /// <param name="dataTime">驅動程式填入 量測時間，若為 1970/01/01 代表不記錄</param>
        /// <param name="dataDict">驅動程式填入 參數為 Key，對應的量測值列表為 value</param>
        /// <param name="configChanged">驅動程式填入，裝置設定是否已經變更，若為 true 就會重新呼叫上述 ReadDevSpec </param>
        /// <param name="sessionChanged">驅動程式填入，已另開程式清除裝置資料為 true，一般情況下填入 false</param>
        public override bool ReadData(IComm comm, out DateTime dataTime
            , out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            // dataDict stays null unless every query succeeds, so callers get either all 29 keys
            // or nothing.
            dataDict = null;

            PowerDeviceData data;
            // A new record is made for each poll. Fields that a failed query never reached are not
            // published, because dataDict then stays null.
            data = new PowerDeviceData();

            // Polling wraps the passed comm rather than _comm, so for Serial and LAN it goes
            // through whichever IComm the caller supplies.
            bool ret = ReadDeviceData(comm, ref data);

            if (ret == true)
            {
                dataDict = new Dictionary<int, List<double>>();

                // Mode and status are held as short codes and widen to double here, so each enum
                // code reaches the caller as its numeric value.
                dataDict[(Int32)ChannelTag.ACDCMode] = new List<double> { (short)data.ACDCMode };
                dataDict[(Int32)ChannelTag.OutputMode] = new List<double> { (short)data.OutputMode };
                dataDict[(Int32)ChannelTag.Status] = new List<double> { (short)data.Status };

                dataDict[(Int32)ChannelTag.Current_A] = new List<double> { data.Current_A };
                dataDict[(Int32)ChannelTag.Current_B] = new List<double> { data.Current_B };
                dataDict[(Int32)ChannelTag.Current_C] = new List<double> { data.Current_C };

                dataDict[(Int32)ChannelTag.Voltage_A] = new List<double> { data.Voltage_A };
                dataDict[(Int32)ChannelTag.Voltage_B] = new List<double> { data.Voltage_B };
                dataDict[(Int32)ChannelTag.Voltage_C] = new List<double> { data.Voltage_C };

                dataDict[(Int32)ChannelTag.Power_A] = new List<double> { data.Power_A };
                dataDict[(Int32)ChannelTag.Power_B] = new List<double> { data.Power_B };
                dataDict[(Int32)ChannelTag.Power_C] = new List<double> { data.Power_C };

                dataDict[(Int32)ChannelTag.Frequency_A] = new List<double> { data.Frequency_A };
                dataDict[(Int32)ChannelTag.Frequency_B] = new List<double> { data.Frequency_B };
                dataDict[(Int32)ChannelTag.Frequency_C] = new List<double> { data.Frequency_C };

                dataDict[(Int32)ChannelTag.CurrentLimit_Set_A] = new List<double> { data.CurrentLimit_Set_A };
                dataDict[(Int32)ChannelTag.CurrentLimit_Set_B] = new List<double> { data.CurrentLimit_Set_B };
                dataDict[(Int32)ChannelTag.CurrentLimit_Set_C] = new List<double> { data.CurrentLimit_Set_C };

                dataDict[(Int32)ChannelTag.Voltage_Set_A] = new List<double> { data.Voltage_Set_A };
                dataDict[(Int32)ChannelTag.Voltage_Set_B] = new List<double> { data.Voltage_Set_B };
                dataDict[(Int32)ChannelTag.Voltage_Set_C] = new List<double> { data.Voltage_Set_C };

                dataDict[(Int32)ChannelTag.PowerLimit_Set_A] = new List<double> { data.PowerLimit_Set_A };
                dataDict[(Int32)ChannelTag.PowerLimit_Set_B] = new List<double> { data.PowerLimit_Set_B };
                dataDict[(Int32)ChannelTag.PowerLimit_Set_C] = new List<double> { data.PowerLimit_Set_C };

                dataDict[(Int32)ChannelTag.Frequency_Set_A] = new List<double> { data.Frequency_Set_A };
                dataDict[(Int32)ChannelTag.Frequency_Set_B] = new List<double> { data.Frequency_Set_B };
                dataDict[(Int32)ChannelTag.Frequency_Set_C] = new List<double> { data.Frequency_Set_C };

                dataDict[(Int32)ChannelTag.PhaseDegree12] = new List<double> { data.PhaseDegree12 };
                dataDict[(Int32)ChannelTag.PhaseDegree13] = new List<double> { data.PhaseDegree13 };
            }

            // The driver never reports configuration or session changes. It stamps the local time
            // even on failure, so callers must check the return value before they use dataTime.
            configChanged = false;
            sessionChanged = false;
            dataTime = DateTime.Now;

            return ret;
        }

        /// <summary>
        /// Wraps the passed IComm for Serial and LAN, or the open TMCTL session for UsbTmctl. Any
        /// other communication type, or UsbTmctl with no session, gives null, and each caller tests
        /// for null before its first command.
        /// </summary>
        private CommWrapper MakeWrapper(IComm comm)
        {
            CommWrapper csvr = null;

            if (this._commParam.CommType == CommType.Serial
                || this._commParam.CommType == CommType.LAN)
            {
                csvr = new CommWrapper(comm);
            }
            else if (this._commParam.CommType == CommType.UsbTmctl
                && this._tmctlComm != null)
            {
                csvr = new CommWrapper(this._tmctlComm);
            }

            return csvr;
        }

        /// <summary>
        /// Makes the same choice as the overload above, but for Serial and LAN it wraps _comm, the
        /// link kept by Connect. This lets setters and getters run without an IComm argument.
        /// </summary>
        private CommWrapper MakeWrapper()
        {
            CommWrapper csvr = null;

            if (this._commParam.CommType == CommType.Serial || this._commParam.CommType == CommType.LAN)
            {
                csvr = new CommWrapper(this._comm);
            }
            else if (this._commParam.CommType == CommType.UsbTmctl && this._tmctlComm != null)
            {
                csvr = new CommWrapper(this._tmctlComm);
            }

            return csvr;
        }

        /// <summary>
        /// A null wrapper gives false with serialNo null. Otherwise the *IDN? identification reply
        /// is what comes back as the serial number.
        /// </summary>
        private bool QueryDevSerialNo(CommWrapper comm, out string serialNo)
        {
            bool ret = false;
            serialNo = null;

            if (comm != null)
            {
                // 查詢序號
                ret = comm.QueryValue("*IDN?", out serialNo);
            }

            return ret;
        }

        /// <summary>
        /// RS-232 通訊，連線字串格式是：
        /// port,BaudRateIndex,BitsPerbyteIndex,2
        /// BaudRateIndex = 0 = 1200
        /// BaudRateIndex = 1 = 2400
        /// BaudRateIndex = 2 = 4800
        /// BaudRateIndex = 3 = 9600
        /// BaudRateIndex = 4 = 19200
        /// BaudRateIndex = 5 = 38400
        /// BaudRateIndex = 6 = 57600
        /// BaudRateIndex = 7 = 115200
        /// </summary>
        private string MakeSerialConnectString(
            string portName,
            int baudRate,
            Parity parity,
            int dataBits,
            StopBits stopBits
        )
        {
            // port defaults to 0. It is parsed only when the name is longer than three characters
            // and starts with COM in any letter case, so "com12" yields 12 while "COM" or "COMX"
            // leaves 0.
            int port = 0;

            if (portName.Length > 3 && String.Compare(portName.Substring(0, 3), "COM", true) == 0)
            {
                Int32.TryParse(portName.Substring(3), out port);
            }

            // Baud rates map to the index scheme in the summary. A rate outside the table, such as
            // 14400, puts -1 in the string.
            Dictionary<int, int> baudList = new Dictionary<int, int>();
            baudList.Add(1200, 0);
            baudList.Add(2400, 1);
            baudList.Add(4800, 2);
            baudList.Add(9600, 3);
            baudList.Add(19200, 4);
            baudList.Add(38400, 5);
            baudList.Add(57600, 6);
            baudList.Add(115200, 7);

            Int32 BaudRateIndex = baudList.ContainsKey(baudRate) ? baudList[baudRate] : -1;

            // Framing is looked up by position, and the first entry matching parity, data bits and
            // stop bits gives the index. For example, Even with 7 bits and One yields 1, while a
            // combination that is not listed, such as Even with 8 bits, leaves -1.
            Tuple<Parity, Int32, StopBits>[] data =
            {
                new Tuple<Parity, int, StopBits>(Parity.None, 8, StopBits.One),
                new Tuple<Parity, int, StopBits>(Parity.Even, 7, StopBits.One),
                new Tuple<Parity, int, StopBits>(Parity.Odd, 7, StopBits.One),
                new Tuple<Parity, int, StopBits>(Parity.Odd, 8, StopBits.One),
                new Tuple<Parity, int, StopBits>(Parity.None, 7, StopBits.OnePointFive),
                new Tuple<Parity, int, StopBits>(Parity.None, 8, StopBits.Two),
            };

            Int32 BitsPerbyteIndex = -1;

            for (Int32 i = 0; i < data.Length; i++)
            {
                if (data[i].Item1 == parity
                    && data[i].Item2 == dataBits
                    && data[i].Item3 == stopBits)
                {
                    BitsPerbyteIndex = i;
                    break;
                }
            }

            // The last field is a fixed value, as the format in the summary shows.
            Int32 bitsPerbyte = 2;

            // Worked example: "COM5" at 115200 baud with Odd parity, 8 bits and One gives
            // "5,7,3,2".
            string connectString = string.Format("{0},{1},{2},{3}", port, BaudRateIndex, BitsPerbyteIndex, bitsPerbyte);

            return connectString;
        }

        /// <summary>
        /// Runs every query in a fixed order, and each step runs only if all earlier ones
        /// succeeded. The first failure skips the rest, so fields after it keep the values they had
        /// on entry, and the caller must discard data when this returns false. A null csvr (a
        /// communication type other than Serial or LAN, or UsbTmctl without an open TMCTL session)
        /// fails the first query.
        /// </summary>
        private bool ReadDeviceData(IComm comm, ref PowerDeviceData data)
        {
            bool ret = true;

            CommWrapper csvr = MakeWrapper(comm);

            // vA is reused by every measurement, and a value is copied into data only immediately
            // after the query that produced it succeeds.
            double vA = 0;
            string vStr = "";

            /* ------------------量測值查詢---------------------*/
            if (ret == true)
            {
                // Only this query tests the wrapper for null. Every later step runs only while ret
                // is true, which means the wrapper was non-null here.
                ret = csvr != null && csvr.QueryValue("OUTP:COUP?", out vStr);
            }
            if (ret == true)
            {
                // Any reply other than exactly "AC", "DC" or "ACDC", including a different letter
                // case, is recorded as AC.
                switch (vStr)
                {
                    case "AC": data.ACDCMode = (short)ACDCMode.AC; break;
                    case "DC": data.ACDCMode = (short)ACDCMode.DC; break;
                    case "ACDC": data.ACDCMode = (short)ACDCMode.ACDC; ; break;
                    default: data.ACDCMode = (short)ACDCMode.AC; break;
                }
            }

            //Chroma 交流電源 Mainframe不支援輸出模式查詢，固定強制設定模式
            data.OutputMode = (short)PowerOutputMode.AC3P4W;

            //Chroma 交流電源 Output狀態查詢
            string vStatus = "";
            // OutputMode, just above, is assigned outside any ret check, so it is set even when
            // the coupling query failed.
            if (ret == true)
            {
                ret = csvr.QueryValue("OUTP:STAT?", out vStatus);
            }
            if (ret == true)
            {
                // Only the exact reply "ON" counts as on, and any other text, such as "1", is
                // recorded as OFF.
                data.Status = (short)(vStatus == "ON" ? (short)StatusMode.ON : (short)StatusMode.OFF);
            }

            // Each per-phase read selects the phase with INST:NSEL first, using numbers 1 to 3.
            // For example, a read for phase 2 sends INST:COUP ALL, then INST:NSEL 2, then the
            // query.
            if (ret == true)
            {
                ret = GetACMeasureValue(csvr, "1", "MEAS:CURR:ACDC?", out vA);
            }
            if (ret == true)
            {
                data.Current_A = vA;
            }
            if (ret == true)
            {
                ret = GetACMeasureValue(csvr, "2", "MEAS:CURR:ACDC?", out vA);
            }
            if (ret == true)
            {
                data.Current_B = vA;
            }
            if (ret == true)
            {
                ret = GetACMeasureValue(csvr, "3", "MEAS:CURR:ACDC?", out vA);
            }
            if (ret == true)
            {
                data.Current_C = vA;
            }

            if (ret == true)
            {
                ret = GetACMeasureValue(csvr, "1", "MEAS:VOLT:ACDC?", out vA);
            }
            if (ret == true)
            {
                data.Voltage_A = vA;
            }
            if (ret == true)
            {
                ret = GetACMeasureValue(csvr, "2", "MEAS:VOLT:ACDC?", out vA);
            }
            if (ret == true)
            {
                data.Voltage_B = vA;
            }
            if (ret == true)
            {
                ret = GetACMeasureValue(csvr, "3", "MEAS:VOLT:ACDC?", out vA);
            }
            if (ret == true)
            {
                data.Voltage_C = vA;
            }

            // Power is read with the AC form of the query, while current and voltage use the ACDC
            // form.
            if (ret == true)
            {
                ret = GetACMeasureValue(csvr, "1", "MEAS:POW:AC?", out vA);
            }
            if (ret == true)
            {
                data.Power_A = vA;
            }
            if (ret == true)
            {
                ret = GetACMeasureValue(csvr, "2", "MEAS:POW:AC?", out vA);
            }
            if (ret == true)
            {
                data.Power_B = vA;
            }
            if (ret == true)
            {
                ret = GetACMeasureValue(csvr, "3", "MEAS:POW:AC?", out vA);
            }
            if (ret == true)
            {
                data.Power_C = vA;
            }


            if (ret == true)
            {
                ret = GetACMeasureValue(csvr, "1", "MEAS:FREQ?", out vA);
            }
            if (ret == true)
            {
                data.Frequency_A = vA;
            }
            if (ret == true)
            {
                ret = GetACMeasureValue(csvr, "2", "MEAS:FREQ?", out vA);
            }
            if (ret == true)
            {
                data.Frequency_B = vA;
            }
            if (ret == true)
            {
                ret = GetACMeasureValue(csvr, "3", "MEAS:FREQ?", out vA);
            }
            if (ret == true)
            {
                data.Frequency_C = vA;
            }

            // From here on, the queries read back the values that the setter methods write with
            // the same SOUR commands, using the same phase selection as the measurements.
            if (ret == true)
            {
                ret = GetACMeasureValue(csvr, "1", "SOUR:CURR:LIM?", out vA);
            }
            if (ret == true)
            {
                data.CurrentLimit_Set_A = vA;
            }
            if (ret == true)
            {
                ret = GetACMeasureValue(csvr, "2", "SOUR:CURR:LIM?", out vA);
            }
            if (ret == true)
            {
                data.CurrentLimit_Set_B = vA;
            }
            if (ret == true)
            {
                ret = GetACMeasureValue(csvr, "3", "SOUR:CURR:LIM?", out vA);
            }
            if (ret == true)
            {
                data.CurrentLimit_Set_C = vA;
            }

            // Reads back the AC voltage that SetPowerACVoltage writes. The DC level is not part of
            // the polled data and is read only by GetPowerDCVoltage.
            if (ret == true)
            {
                ret = GetACMeasureValue(csvr, "1", "SOUR:VOLT:LEV:IMM:AMPL:AC?", out vA);
            }
            if (ret == true)
            {
                data.Voltage_Set_A = vA;
            }
            if (ret == true)
            {
                ret = GetACMeasureValue(csvr, "2", "SOUR:VOLT:LEV:IMM:AMPL:AC?", out vA);
            }
            if (ret == true)
            {
                data.Voltage_Set_B = vA;
            }
            if (ret == true)
            {
                ret = GetACMeasureValue(csvr, "3", "SOUR:VOLT:LEV:IMM:AMPL:AC?", out vA);
            }
            if (ret == true)
            {
                data.Voltage_Set_C = vA;
            }

            // The power limits come from SOUR:POW:PROT?, the command that SetPowerPowerLimit
            // writes.
            if (ret == true)
            {
                ret = GetACMeasureValue(csvr, "1", "SOUR:POW:PROT?", out vA);
            }
            if (ret == true)
            {
                data.PowerLimit_Set_A = vA;
            }
            if (ret == true)
            {
                ret = GetACMeasureValue(csvr, "2", "SOUR:POW:PROT?", out vA);
            }
            if (ret == true)
            {
                data.PowerLimit_Set_B = vA;
            }
            if (ret == true)
            {
                ret = GetACMeasureValue(csvr, "3", "SOUR:POW:PROT?", out vA);
            }
            if (ret == true)
            {
                data.PowerLimit_Set_C = vA;
            }

            if (ret == true)
            {
                ret = GetACMeasureValue(csvr, "1", "SOUR:FREQ?", out vA);
            }
            if (ret == true)
            {
                data.Frequency_Set_A = vA;
            }
            if (ret == true)
            {
                ret = GetACMeasureValue(csvr, "2", "SOUR:FREQ?", out vA);
            }
            if (ret == true)
            {
                data.Frequency_Set_B = vA;
            }
            if (ret == true)
            {
                ret = GetACMeasureValue(csvr, "3", "SOUR:FREQ?", out vA);
            }
            if (ret == true)
            {
                data.Frequency_Set_C = vA;
            }

            // Each phase angle is a single value rather than one per phase, so these reads use the
            // overload that sends no selection commands.
            if (ret == true)
            {
                ret = GetACMeasureValue(csvr, "SOUR:PHAS:P12?", out vA);
            }
            if (ret == true)
            {
                data.PhaseDegree12 = vA;
            }
            if (ret == true)
            {
                ret = GetACMeasureValue(csvr, "SOUR:PHAS:P13?", out vA);
            }
            if (ret == true)
            {
                data.PhaseDegree13 = vA;
            }

            return ret;
        }

        /// <summary>
        /// The wrapper is null-checked here, as in the setter methods.
        /// </summary>
        public bool ExecuteOnDevice(string command)
        {
            // Uses the stored link rather than a passed IComm, so it depends on Connect having run
            // first.
            var csvr = MakeWrapper();
            return (csvr != null && csvr.Send(command));
        }

        public bool ExecuteAndRecv(string command, out string recvMessage)
        {
            // recvMessage stays empty when there is no wrapper or Send fails, because Receive is
            // reached only after a successful Send.
            recvMessage = "";

            var csvr = MakeWrapper();

            return csvr != null && csvr.Send(command) && csvr.Receive(out recvMessage);
        }

        #region DevTACPower define

        public bool SetPowerACDCMode(ACDCMode acdc)
        {
            string modeCmd = "";

            // Unknown enum values fall back to AC, so the device always receives OUTP:COUP with
            // AC, DC or ACDC.
            switch (acdc)
            {
                case ACDCMode.AC: modeCmd = "AC"; break;
                case ACDCMode.DC: modeCmd = "DC"; break;
                case ACDCMode.ACDC: modeCmd = "ACDC"; break;
                default: modeCmd = "AC"; break;
            }

            // 設定AC or DC
            CommWrapper csvr = MakeWrapper();

            return (csvr != null && csvr.Send("OUTP:COUP " + modeCmd.ToString().ToUpper()));
        }

        public bool SetPowerOutputMode(PowerOutputMode output)
        {
            // Only the three-phase four-wire mode is accepted, and no command is sent for it. This
            // matches the fixed value that ReadDeviceData and GetPowerOutputMode report.
            if (output != PowerOutputMode.AC3P4W)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.ERROR, string.Format("SetPowerOutputMode:{0} failed", output.ToString()));
                // Any other mode is logged as an error and returns false, so the caller learns
                // that it was not applied.
                return false;
            }

            return true;
        }

        public bool SetPowerStatus(StatusMode status)
        {
            CommWrapper csvr = MakeWrapper();

            // StatusMode.ON sends "OUTP:STAT ON", anything else "OUTP:STAT OFF". The text is not
            // taken from the enum name: StatusMode has alias names, and ToString may return any of them.
            return (csvr != null && csvr.Send("OUTP:STAT " + (status == StatusMode.ON ? "ON" : "OFF")));
        }

        public bool SetPowerACVoltage(PhaseSelection phase, double voltage)
        {
            string phaseCmd = "";

            // phaseCmd is used only in the per-phase branch below; for ALL it is worked out but
            // never sent.
            GetPhaseCommand(phase, out phaseCmd);

            CommWrapper csvr = MakeWrapper();

            if (phase == PhaseSelection.ALL)
            {
                // The voltage is formatted with the invariant culture, so 220.5 is always sent
                // as "220.5".
                return (csvr != null && csvr.Send("INST:EDIT ALL") && csvr.Send("SOUR:VOLT:LEV:IMM:AMPL:AC " + voltage.ToString(CultureInfo.InvariantCulture)));
            }

            // The && chain stops at the first failed Send, so later commands stay unsent. For
            // example, Phase1 with 110 sends INST:EDIT EACH, then INST:NSEL 2, then
            // SOUR:VOLT:LEV:IMM:AMPL:AC 110.
            return (csvr != null && csvr.Send("INST:EDIT EACH") && csvr.Send("INST:NSEL " + phaseCmd) && csvr.Send("SOUR:VOLT:LEV:IMM:AMPL:AC " + voltage.ToString(CultureInfo.InvariantCulture)));
        }

        public bool SetPowerDCVoltage(PhaseSelection phase, double voltage)
        {
            string phaseCmd = "";

            GetPhaseCommand(phase, out phaseCmd);

            CommWrapper csvr = MakeWrapper();

            if (phase == PhaseSelection.ALL)
            {
                // The DC setter matches the AC one command for command, except for the DC suffix
                // on the level command.
                return (csvr != null && csvr.Send("INST:EDIT ALL") && csvr.Send("SOUR:VOLT:LEV:IMM:AMPL:DC " + voltage.ToString(CultureInfo.InvariantCulture)));
            }

            return (csvr != null && csvr.Send("INST:EDIT EACH") && csvr.Send("INST:NSEL " + phaseCmd) && csvr.Send("SOUR:VOLT:LEV:IMM:AMPL:DC " + voltage.ToString(CultureInfo.InvariantCulture)));
        }

        public bool SetPowerACFrequency(PhaseSelection phase, double frequency)
        {
            string phaseCmd = "";

            GetPhaseCommand(phase, out phaseCmd);

            CommWrapper csvr = MakeWrapper();

            if (phase == PhaseSelection.ALL)
            {
                // Frequency is written with SOUR:FREQ:IMM but read back with SOUR:FREQ?, as in
                // GetPowerACFrequency and ReadDeviceData.
                return (csvr != null && csvr.Send("INST:EDIT ALL") && csvr.Send("SOUR:FREQ:IMM " + frequency.ToString(CultureInfo.InvariantCulture)));
            }

            return (csvr != null && csvr.Send("INST:EDIT EACH") && csvr.Send("INST:NSEL " + phaseCmd) && csvr.Send("SOUR:FREQ:IMM " + frequency.ToString(CultureInfo.InvariantCulture)));
        }

        public bool SetPowerACPhaseDegree(PhaseSelection phase, double degree)
        {
            CommWrapper csvr = MakeWrapper();

            // Phase1 sets the P12 angle and Phase2 sets the P13 angle, with no INST selection
            // sent. ALL and Phase1L1 return false without contacting the device. For example,
            // Phase2 with 240 sends SOUR:PHAS:P13 240.
            if (phase == PhaseSelection.Phase1)
            {
                return (csvr != null && csvr.Send("SOUR:PHAS:P12 " + degree.ToString(CultureInfo.InvariantCulture)));
            }
            else if (phase == PhaseSelection.Phase2)
            {
                return (csvr != null && csvr.Send("SOUR:PHAS:P13 " + degree.ToString(CultureInfo.InvariantCulture)));
            }

            return false;
        }

        public bool SetPowerCurrentLimit(PhaseSelection phase, double current)
        {
            string phaseCmd = "";

            GetPhaseCommand(phase, out phaseCmd);

            CommWrapper csvr = MakeWrapper();

            if (phase == PhaseSelection.ALL)
            {
                // Uses the same selection pattern as the voltage setter. A value of 12.5 goes out
                // as SOUR:CURR:LIM 12.5 in any host culture.
                return (csvr != null && csvr.Send("INST:EDIT ALL") && csvr.Send("SOUR:CURR:LIM " + current.ToString(CultureInfo.InvariantCulture)));
            }

            return (csvr != null && csvr.Send("INST:EDIT EACH") && csvr.Send("INST:NSEL " + phaseCmd) && csvr.Send("SOUR:CURR:LIM " + current.ToString(CultureInfo.InvariantCulture)));
        }

		public bool SetPowerPowerLimit(PhaseSelection phase, double power)
        {
            string phaseCmd = "";

            GetPhaseCommand(phase, out phaseCmd);

            CommWrapper csvr = MakeWrapper();

            if (phase == PhaseSelection.ALL)
            {
                // The limit is written with SOUR:POW:PROT, which ReadDeviceData and
                // GetPowerPowerLimit read back.
                return (csvr != null && csvr.Send("INST:EDIT ALL") && csvr.Send("SOUR:POW:PROT " + power.ToString(CultureInfo.InvariantCulture)));
            }

            return (csvr != null && csvr.Send("INST:EDIT EACH") && csvr.Send("INST:NSEL " + phaseCmd) && csvr.Send("SOUR:POW:PROT " + power.ToString(CultureInfo.InvariantCulture)));
        }

		public bool GetPowerACDCMode(out ACDCMode acdc)
        {
            CommWrapper csvr = MakeWrapper();

            // Defaults to AC before querying, so a failed query still leaves a defined value in
            // acdc.
            acdc = ACDCMode.AC;
            bool ret = false;
            string vStr = "";
            ret = (csvr != null && csvr.QueryValue("OUTP:COUP?", out vStr));

            // An empty reply keeps AC while still returning true. Unrecognised text also maps to
            // AC, the same rule ReadDeviceData applies.
            if (ret == true && vStr != "")
            {
                switch (vStr)
                {
                    case "AC": acdc = ACDCMode.AC; break;
                    case "DC": acdc = ACDCMode.DC; break;
                    case "ACDC": acdc = ACDCMode.ACDC; break;
                    default: acdc = ACDCMode.AC; break;
                }
            }

            return ret;
        }

		public bool GetPowerOutputMode(out PowerOutputMode output)
        {
            // Chroma 交流電源 61860 不支援 Output Mode 查詢 
            output = PowerOutputMode.AC3P4W;

            return true;
        }

		public bool GetPowerStatus(out StatusMode status)
        {
            CommWrapper csvr = MakeWrapper();

            // The result is OFF when the query fails. When it succeeds, only the exact reply "ON"
            // yields ON.
            status = StatusMode.OFF;
            bool ret = false;
            string vStatus = "";

            ret = (csvr != null && csvr.QueryValue("OUTP:STAT?", out vStatus));

            if (ret == true)
            {
                status = (vStatus == "ON" ? StatusMode.ON : StatusMode.OFF);
            }

            return ret;
        }

		public bool GetPowerACVoltage(PhaseSelection phase, out double voltage)
        {
            // Set to 0 first because an argument passed by ref must be definitely assigned before
            // the QueryValue call.
            voltage = 0;

            CommWrapper csvr = MakeWrapper();

            string phaseCmd = "";

            GetPhaseCommand(phase, out phaseCmd);

            // For ALL, the query follows INST:EDIT ALL with no phase number. Otherwise INST:EDIT
            // EACH and INST:NSEL choose the phase first, so Phase1L1 reads phase 1, Phase1 phase 2
            // and Phase2 phase 3.
            if (phase == PhaseSelection.ALL)
            {
                return (
                    csvr != null
                    && csvr.Send("INST:EDIT ALL")
                    && csvr.QueryValue<double>("SOUR:VOLT:LEV:IMM:AMPL:AC?", ParseInvariant, ref voltage));
            }

            return (
                csvr != null
                && csvr.Send("INST:EDIT EACH")
                && csvr.Send("INST:NSEL " + phaseCmd)
                && csvr.QueryValue<double>("SOUR:VOLT:LEV:IMM:AMPL:AC?", ParseInvariant, ref voltage));
        }

		public bool GetPowerACFrequency(PhaseSelection phase, out double frequency)
        {
            frequency = 0;

            CommWrapper csvr = MakeWrapper();

            string phaseCmd = "";

            GetPhaseCommand(phase, out phaseCmd);

            // Follows the same selection as GetPowerACVoltage, and ParseInvariant parses the
            // reply.
            if (phase == PhaseSelection.ALL)
            {
                return (
                    csvr != null
                    && csvr.Send("INST:EDIT ALL")
                    && csvr.QueryValue<double>("SOUR:FREQ?", ParseInvariant, ref frequency));
            }

            return (
                csvr != null
                && csvr.Send("INST:EDIT EACH")
                && csvr.Send("INST:NSEL " + phaseCmd)
                && csvr.QueryValue<double>("SOUR:FREQ?", ParseInvariant, ref frequency));
        }

		public bool GetPowerACPhaseDegree(PhaseSelection phase, out double degree)
        {
            degree = 0;

            CommWrapper csvr = MakeWrapper();

            // Phase1L1 returns true with 0 degrees and sends no query. Phase1 reads the P12 angle,
            // Phase2 reads the P13 angle, and any other selection, including ALL, returns false.
            if (phase == PhaseSelection.Phase1L1)
            {
                return true;
            }
            else if (phase == PhaseSelection.Phase1)
            {
                return (
                    csvr != null &&
                    csvr.QueryValue<double>("SOUR:PHAS:P12?", ParseInvariant, ref degree));
            }
            else if (phase == PhaseSelection.Phase2)
            {
                return (
                    csvr != null &&
                    csvr.QueryValue<double>("SOUR:PHAS:P13?", ParseInvariant, ref degree));
            }

            return false;
        }

		public bool GetPowerCurrentLimit(PhaseSelection phase, out double current)
        {
            current = 0;

            CommWrapper csvr = MakeWrapper();

            string phaseCmd = "";

            GetPhaseCommand(phase, out phaseCmd);

            // Uses the same selection as SetPowerCurrentLimit, so passing the same PhaseSelection
            // reads back what was set.
            if (phase == PhaseSelection.ALL)
            {
                return (
                    csvr != null
                    && csvr.Send("INST:EDIT ALL")
                    && csvr.QueryValue<double>("SOUR:CURR:LIM?", ParseInvariant, ref current));
            }

            return (
                csvr != null
                && csvr.Send("INST:EDIT EACH")
                && csvr.Send("INST:NSEL " + phaseCmd)
                && csvr.QueryValue<double>("SOUR:CURR:LIM?", ParseInvariant, ref current));
        }

		public bool GetPowerPowerLimit(PhaseSelection phase, out double power)
        {
            power = 0;

            CommWrapper csvr = MakeWrapper();

            string phaseCmd = "";

            GetPhaseCommand(phase, out phaseCmd);

            if (phase == PhaseSelection.ALL)
            {
                return (
                    csvr != null
                    && csvr.Send("INST:EDIT ALL")
                    && csvr.QueryValue<double>("SOUR:POW:PROT?", ParseInvariant, ref power));
            }

            return (
                csvr != null
                && csvr.Send("INST:EDIT EACH")
                && csvr.Send("INST:NSEL " + phaseCmd)
                && csvr.QueryValue<double>("SOUR:POW:PROT?", ParseInvariant, ref power));
        }

        public bool GetPowerDCVoltage(PhaseSelection phase, out double voltage)
        {
            voltage = 0;

            CommWrapper csvr = MakeWrapper();

            string phaseCmd = "";

            GetPhaseCommand(phase, out phaseCmd);

            // Reads the DC level setting, which ReadDeviceData does not poll.
            if (phase == PhaseSelection.ALL)
            {
                return (
                    csvr != null
                    && csvr.Send("INST:EDIT ALL")
                    && csvr.QueryValue<double>("SOUR:VOLT:LEV:IMM:AMPL:DC?", ParseInvariant, ref voltage));
            }

            return (
                csvr != null
                && csvr.Send("INST:EDIT EACH")
                && csvr.Send("INST:NSEL " + phaseCmd)
                && csvr.QueryValue<double>("SOUR:VOLT:LEV:IMM:AMPL:DC?", ParseInvariant, ref voltage));
        }

        // The driver runs the source in fixed mode only, as the 62180H driver does: the function
        // mode cannot be changed and sequences are not supported.
        public bool SetPowerFuncMode(PowerFuncMode funcMode)
        {
            // Every requested mode, including Fixed, is logged as an error and refused.
            LogWriter.Instance.WriteToLog(EventLogEntryType.ERROR, string.Format("SetPowerFuncMode:{0} failed", funcMode.ToString()));
            return false;
        }

        public bool GetPowerFuncMode(out PowerFuncMode funcMode)
        {
            // Always reports Fixed, which is consistent with SetPowerFuncMode refusing every mode.
            funcMode = PowerFuncMode.Fixed;
            return true;
        }

        public bool StartExecuteSequence(List<TACPowerSequenceStep> stepList, int repeatCount, out string errorMsg)
        {
            // Sequences are rejected without contacting the device, and errorMsg tells the caller
            // why.
            errorMsg = "Not supported";
            return false;
        }

        public bool StopExecuteSequence()
        {
            // No sequence can be started, so stopping one reports false.
            return false;
        }

        /// <summary>
        /// Maps a selection to the digit sent after INST:NSEL: ALL gives 0, Phase1L1 1, Phase1 2
        /// and Phase2 3. Any other value gives an empty string and false.
        /// </summary>
        private bool GetPhaseCommand(PhaseSelection phase, out string phaseCommand)
        {
            phaseCommand = "";

            switch (phase)
            {
                case PhaseSelection.ALL:
                    phaseCommand = "0";
                    break;
                case PhaseSelection.Phase1L1:
                    phaseCommand = "1";
                    break;
                case PhaseSelection.Phase1:
                    phaseCommand = "2";
                    break;
                case PhaseSelection.Phase2:
                    phaseCommand = "3";
                    break;
                default:
                    phaseCommand = "";
                    break;
            }

            // Only the default branch leaves the string empty, so false means the selection has no
            // digit.
            if (phaseCommand == "")
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Phase-independent query, used for the P12 and P13 angles. No selection commands are
        /// sent, and a null wrapper returns false with result 0.
        /// </summary>
        private bool GetACMeasureValue(CommWrapper comm, string command, out double result)
        {
            result = 0;

            if (comm == null)
            {
                return false;
            }

            // ParseInvariant is the parse callback, so the reply is read with the invariant
            // culture.
            return comm.QueryValue<double>(command, ParseInvariant, ref result);
        }

        /// <summary>
        /// Per-phase read: sends INST:COUP ALL, then INST:NSEL with the phase text, then the query,
        /// whose reply is parsed as a double. result starts at 0, and the first step that fails
        /// ends the chain.
        /// </summary>
        private bool GetACMeasureValue(CommWrapper comm, string phaseCommand, string command, out double result)
        {
            result = 0;

            return (
                comm != null
                && comm.Send("INST:COUP ALL")
                && comm.Send("INST:NSEL " + phaseCommand.ToString())
                && comm.QueryValue<double>(command, ParseInvariant, ref result));
        }

        /// <summary>
        /// Parses an instrument reply with the invariant culture, so "12.5" reads as 12.5 on any host.
        /// </summary>
        private static bool ParseInvariant(string s, out double value)
        {
            // Float accepts whitespace, a sign, a decimal point and an exponent, and
            // AllowThousands accepts group commas. So "+1.2E+02" gives 120 and "1,234.5" gives
            // 1234.5, while other text returns false.
            return double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value);
        }

        #endregion
    }
}
