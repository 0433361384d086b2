/*
 * Drives a load instrument by sending it text commands and parsing its text replies, and exposes
 * its state as eleven numbered channels. Connect opens either a TMCTL serial link, whose
 * connection string is built from the RS232 settings, or the caller's IComm. Every later read or
 * write builds a CommWrapper that routes Send and Receive to whichever link is open. ReadData runs
 * ReadDeviceData, which sends one query per channel (except ClearProtect) in ChannelTag order and
 * stops at the first failure, then copies the results into a dictionary keyed by channel number.
 * WriteData acts on one channel key per call and sends one set command. The _tmctlComm field is
 * the shared state: MakeWrapper needs it set for the TMCTL route, and Disconnect closes it instead
 * of the IComm when it is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using MelviRix.Data.Core;
using MelviRix.TMCTL;

namespace MelviRix.Driver
{
    public class Chroma63800 : DeviceCommBase
    {
        /// <summary>
        /// Set only while a TMCTL connection is open. Connect creates it, and it is reset to null
        /// when Open fails or on Disconnect. MakeWrapper returns null for the TMCTL route while
        /// this is null.
        /// </summary>
        private TMCTLComm _tmctlComm = null;

        /// <summary>
        /// Maps each load mode to the word used in the MODE command and expected back from MODE?.
        /// The constructor builds the reverse map from this one, so every word must be unique or
        /// Dictionary.Add throws in the constructor.
        /// </summary>
        private Dictionary<DevLoadMode, string> _loadModeTrans = new Dictionary<DevLoadMode, string>()
        {
            { DevLoadMode.ConstantCurrent,  "CURR"},
            { DevLoadMode.ConstantPower,  "POW"},
            { DevLoadMode.ConstantVoltage,  "VOLT"},
            { DevLoadMode.ConstantResistance,  "RES"},
            { DevLoadMode.RLC,  "RLC"},
            { DevLoadMode.RLCConstantPower,  "RLCPOW"},
            { DevLoadMode.RLCInrushCurrent,  "INRUSH"},
            { DevLoadMode.Rectified,  "RECT"},
        };

        /// <summary>
        /// Reverse of _loadModeTrans, used by GetLoadMode to turn a MODE? reply into a DevLoadMode.
        /// Lookups are case-sensitive, so a reply of "curr" is rejected while "CURR" gives
        /// ConstantCurrent.
        /// </summary>
        private Dictionary<string, DevLoadMode> _nameToModeTrans = new Dictionary<string, DevLoadMode>();

        public Chroma63800()
        {
            foreach (var kv in _loadModeTrans)
                _nameToModeTrans.Add(kv.Value, kv.Key);
        }

        /// <summary>
        /// Returns false for any CommType other than TMCTL or CommX. For TMCTL, a second call while
        /// _tmctlComm is already set skips the open and returns false.
        /// </summary>
        public override bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null)
        {
            bool rc = false;
            if (_commParam.CommType == CommType.TMCTL)
            {
                if (_tmctlComm == null)
                {
                    // TMCTL connect
                    _tmctlComm = new TMCTLComm();
                    string connStr = MakeSerialConnectString(
                        _commParam.RS232.Port, _commParam.RS232.BaudRate,
                        _commParam.RS232.Parity, _commParam.RS232.DataBits, _commParam.RS232.StopBits);

                    // The delegate receives the model reported by the device and accepts only the
                    // three listed model strings. A rejected or failed open returns false.
                    rc = _tmctlComm.Open(connStr, 2, delegate(string model)
                        {
                            return ((model == "63804") || (model == "63803") || (model == "63802"));
                        });

                    // Clearing the field lets a later Connect try to open again, and it keeps
                    // MakeWrapper from wrapping a link that never opened.
                    if (!rc)
                        _tmctlComm = null;
                }
            }
            else if (_commParam.CommType == CommType.CommX)
            {
                rc = comm.Open();
            }

            return rc;
        }

        /// <summary>
        /// Closes the TMCTL link if one is open and leaves the passed comm untouched. Otherwise it
        /// closes the passed comm. It reports success in both cases.
        /// </summary>
        public override bool Disconnect(IComm comm)
        {
            if (_tmctlComm != null)
            {
                _tmctlComm.Close();
                _tmctlComm = null;
            }
            else
                comm.Close();

            return true;
        }

        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[] { "Chroma-63804", "Chroma-63803", "Chroma-63802" };
            portNos = new ushort[1];
            configUrl = "http://{0}";
            id = 40055;

            return true;
        }

        /// <summary>
        /// The serial number is the whole reply to *IDN? with one trailing newline removed. It is
        /// null when MakeWrapper gives no wrapper, and empty when the query fails. The data
        /// interval is fixed at one second.
        /// </summary>
        public override bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            CommWrapper cw = MakeWrapper(comm);
            bool rc = QueryDevSerialNo(cw, out serialNo);
            interval = new TimeSpan(0, 0, 1);
            fifoMode = false;
            timeCalib = false;
            return rc;
        }

        /// <summary>
        /// Builds one entry per ChannelTag value, so the list index equals the enum value and the
        /// channel number is that value plus one. Every channel starts with range 0 to 100, no unit
        /// and the TYPE_INV type. The lines after the loop then override entries by index.
        /// </summary>
        public override bool ReadChannelInfo(IComm comm, out List<MelviRix.Data.Core.ChannelInfo> channels)
        {
            channels = new List<ChannelInfo>();

            for (int i = 0; i < (int)ChannelTag.ChannelCount; i++)
            {
                ChannelInfo ci = new ChannelInfo()
                {
                    no = i + 1,
                    tagNo = ((ChannelTag)i).ToString(),
                    tagComment = ((ChannelTag)i).ToString(),
                    decimalPoint = 0,
                    min = 0,
                    max = 100,
                    unit = "",
                    type = (int)ChannelType.TYPE_INV,
                };

                channels.Add(ci);
            }

            // The three power channels get a range of 0 to 4500 W. PowerFactor changes only its
            // type and keeps the default 0 to 100 range.
            channels[(int)ChannelTag.ACPower].max = 4500;
            channels[(int)ChannelTag.ACPower].unit = "W";
            channels[(int)ChannelTag.DCPower].max = 4500;
            channels[(int)ChannelTag.DCPower].unit = "W";
            channels[(int)ChannelTag.RLCPower].max = 4500;
            channels[(int)ChannelTag.RLCPower].unit = "W";
            channels[(int)ChannelTag.ICF].type = (int)ChannelType.TYPE_SINGLE | (int)ChannelType.TYPE_RANGE;
            channels[(int)ChannelTag.ICF].max = 10;
            channels[(int)ChannelTag.PowerFactor].type = (int)ChannelType.TYPE_SINGLE | (int)ChannelType.TYPE_RANGE;
            channels[(int)ChannelTag.CurrentPeek].type = (int)ChannelType.TYPE_SINGLE | (int)ChannelType.TYPE_RANGE;
            channels[(int)ChannelTag.CurrentPeek].unit = "A";
            channels[(int)ChannelTag.CurrentPeek].max = 200;

            return true;
        }

        /// <summary>
        /// On failure dataDict stays null, but dataTime is still set to the local time of the call.
        /// ClearProtect is always reported as 0, so the channel reads as idle after each poll.
        /// </summary>
        public override bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            dataDict = null;
            LoadDeviceData data = new LoadDeviceData();

            bool rc = ReadDeviceData(comm, ref data);
            if (rc)
            {
                dataDict = new Dictionary<int, List<double>>();

                dataDict[(int)ChannelTag.LoadOnState] = new List<double>() { data.LoadOnState };
                dataDict[(int)ChannelTag.ProtectState] = new List<double>() { data.ProtectState };
                dataDict[(int)ChannelTag.ClearProtect] = new List<double>() { 0 };
                dataDict[(int)ChannelTag.LoadMode] = new List<double>() { data.LoadMode };
                dataDict[(int)ChannelTag.PhaseSelection] = new List<double>() { data.PhaseSelection };
                dataDict[(int)ChannelTag.ACPower] = new List<double>() { data.ACPower };
                dataDict[(int)ChannelTag.DCPower] = new List<double>() { data.DCPower };
                dataDict[(int)ChannelTag.RLCPower] = new List<double>() { data.RLCPower };
                dataDict[(int)ChannelTag.ICF] = new List<double>() { data.ICrestFactor };
                dataDict[(int)ChannelTag.PowerFactor] = new List<double>() { data.PowerFactor };
                dataDict[(int)ChannelTag.CurrentPeek] = new List<double>() { data.CurrentPeek };
            }

            configChanged = false;
            sessionChanged = false;
            dataTime = DateTime.Now;

            return rc;
        }

        /// <summary>
        /// Only the first key found in this fixed order is handled. For example, a dictionary
        /// holding both LoadMode and ACPower changes only the mode. Returns 1 on success. It
        /// returns 0 when the command fails, when no known key is present, or when a mode or phase
        /// value is not defined.
        /// </summary>
        public override int WriteData(IComm comm, Dictionary<int, double> dataDict)
        {
            bool rc = false;
            CommWrapper cw = MakeWrapper(comm);

            if (dataDict.ContainsKey((int)ChannelTag.LoadOnState))
            {
                // The double is truncated to int before the comparison, so 1.0 turns the load on
                // while 0, 0.9 and 2 all turn it off.
                rc = SetLoadOn(cw, (int)dataDict[(int)ChannelTag.LoadOnState] == 1);
            }
            else if (dataDict.ContainsKey((int)ChannelTag.ClearProtect))
            {
                rc = ClearProtectStatus(cw);
            }
            else if (dataDict.ContainsKey((int)ChannelTag.LoadMode))
            {
                // A value such as 4.0 becomes RLC and sends "MODE RLC". The IsDefined check guards
                // the _loadModeTrans lookup in SetLoadMode against values such as 9, which would
                // otherwise throw.
                double d = dataDict[(int)ChannelTag.LoadMode];
                if (Enum.IsDefined(typeof(DevLoadMode), (int)d))
                {
                    DevLoadMode mode = (DevLoadMode)(int)d;
                    rc = SetLoadMode(cw, mode);
                }
            }
            else if (dataDict.ContainsKey((int)ChannelTag.PhaseSelection))
            {
                double d = dataDict[(int)ChannelTag.PhaseSelection];
                if (Enum.IsDefined(typeof(PhaseSelection), (int)d))
                {
                    PhaseSelection phase = (PhaseSelection)(int)d;
                    rc = SetPhaseSelection(cw, phase);
                }
            }
            else if (dataDict.ContainsKey((int)ChannelTag.ACPower))
            {
                // Truncated toward zero, so 1500.7 is sent as "POW 1500".
                rc = SetACPower(cw, (int)dataDict[(int)ChannelTag.ACPower]);
            }
            else if (dataDict.ContainsKey((int)ChannelTag.DCPower))
            {
                rc = SetDCPower(cw, (int)dataDict[(int)ChannelTag.DCPower]);
            }
            else if (dataDict.ContainsKey((int)ChannelTag.RLCPower))
            {
                rc = SetRLCPower(cw, (int)dataDict[(int)ChannelTag.RLCPower]);
            }
            else if (dataDict.ContainsKey((int)ChannelTag.ICF))
            {
                rc = SetCrestFactor(cw, (float)dataDict[(int)ChannelTag.ICF]);
            }
            else if (dataDict.ContainsKey((int)ChannelTag.PowerFactor))
            {
                rc = SetPowerFactor(cw, (float)dataDict[(int)ChannelTag.PowerFactor]);
            }
            else if (dataDict.ContainsKey((int)ChannelTag.CurrentPeek))
            {
                rc = SetCurrentPeek(cw, (float)dataDict[(int)ChannelTag.CurrentPeek]);
            }

            return (rc ? 1 : 0);
        }

        /// <summary>
        /// Returns null for any other CommType, or for TMCTL when no connection is open. Every
        /// command helper checks for null and returns false instead of sending.
        /// </summary>
        private CommWrapper MakeWrapper(IComm comm)
        {
            CommWrapper cw = null;

            if (_commParam.CommType == CommType.CommX)
                cw = new CommWrapper(comm);
            else if (_commParam.CommType == CommType.TMCTL && _tmctlComm != null)
                cw = new CommWrapper(_tmctlComm);
            return cw;
        }

        /// <summary>
        /// The rc &amp;&amp; chains short-circuit, so after the first failed query no further
        /// commands are sent. Fields filled before the failure keep their new values, and later
        /// ones keep the caller's values.
        /// </summary>
        private bool ReadDeviceData(IComm comm, ref LoadDeviceData data)
        {
            bool rc = true;
            bool loadOnStatus = false;

            CommWrapper cw = MakeWrapper(comm);

            // Load ON status
            rc = rc && CheckLoadStatus(cw, ref loadOnStatus);
            if (rc)
                data.LoadOnState = (short)(loadOnStatus ? 1 : 0);

            // Protect status
            int status = 0;
            // The raw integer is stored unchanged. It may combine several LoadProtectStatus flag
            // values.
            rc = rc && GetProtectStatus(cw, ref status);
            if (rc)
                data.ProtectState = (short)status;

            // Clear protect status
            data.ClearProtectStatus = 0;

            // Load mode
            DevLoadMode loadMode = DevLoadMode.ConstantCurrent;
            rc = rc && GetLoadMode(cw, out loadMode);
            if (rc)
                data.LoadMode = (short)loadMode;

            // Phase selection
            PhaseSelection phase = PhaseSelection.A;
            rc = rc && GetPhaseSelection(cw, out phase);
            if (rc)
                data.PhaseSelection = (short)phase;

            // AC Power
            int acPower = 0;
            rc = rc && GetACPower(cw, out acPower);
            if (rc)
                data.ACPower = (short)acPower;

            // DC Power
            int dcPower = 0;
            rc = rc && GetDCPower(cw, out dcPower);
            if (rc)
                data.DCPower = (short)dcPower;

            // RLC Power
            int rlcPower = 0;
            rc = rc && GetRLCPower(cw, out rlcPower);
            if (rc)
                data.RLCPower = (short)rlcPower;

            // Crest factor
            float ICF = 0;
            rc = rc && GetCrestFactor(cw, out ICF);
            if (rc)
                data.ICrestFactor = ICF;

            // Power factor
            float p = 0;
            rc = rc && GetPowerFactor(cw, out p);
            if (rc)
                data.PowerFactor = p;

            // Current peek
            float ip = 0;
            rc = rc && GetCurrentPeek(cw, out ip);
            if (rc)
                data.CurrentPeek = ip;

            return rc;
        }

        // TMC port API's
        private bool QueryDevSerialNo(CommWrapper comm, out string serialNo)
        {
            bool rc = false;
            serialNo = null;

            if (comm != null)
            {
                string sn;
                // The identity reply is returned whole, without splitting it into fields.
                rc = comm.QueryValue("*IDN?", out sn);

                serialNo = sn;
            }

            return rc;
        }

        private bool SetLoadOn(CommWrapper comm, bool loadOn)
        {
            if (comm != null)
                return comm.Send("LOAD " + (loadOn ? "ON" : "OFF"));

            return false;
        }

        private bool CheckLoadStatus(CommWrapper comm, ref bool loadOn)
        {
            if (comm != null)
            {
                // The lambda accepts only "0" or "1" after the newline trim. A reply such as "ON"
                // makes the query fail.
                return comm.QueryValue<bool>("LOAD:STATUS?", (string v, out bool bv) =>
                {
                    bool rc = true;
                    bv = false;

                    // QueryValue returns this parse result, so an unparsable reply returns false
                    // with loadOn unchanged.
                    if (v == "0")
                        bv = false;
                    else  if (v == "1")
                        bv = true;
                    else
                        rc = false;

                    return rc;
                },
                ref loadOn);
            }

            return false;
        }

        private bool GetProtectStatus(CommWrapper comm, ref int protectStatus)
        {
            // int.TryParse uses the current culture and rejects decimals, so a reply such as "8.0"
            // fails and protectStatus keeps its previous value.
            return (comm == null ? false :
                comm.QueryValue<int>("LOAD:PROTect?", int.TryParse, ref protectStatus));
        }

        private bool ClearProtectStatus(CommWrapper comm)
        {
            return (comm == null ? false : comm.Send("LOAD:PROTect:CLE"));
        }

        private bool SetLoadMode(CommWrapper comm, DevLoadMode mode)
        {
            // The mode must be a key of _loadModeTrans, or the indexer throws
            // KeyNotFoundException. WriteData checks this with Enum.IsDefined before calling.
            return (comm == null ? false : comm.Send("MODE " + _loadModeTrans[mode]));
        }

        /// <summary>
        /// Fails, with mode left at ConstantCurrent, when the transport fails or the reply is not
        /// one of the words in _nameToModeTrans.
        /// </summary>
        private bool GetLoadMode(CommWrapper comm, out DevLoadMode mode)
        {
            bool rc = false;
            mode = DevLoadMode.ConstantCurrent;

            string modeStr = "";

            rc = (comm == null ? false : comm.QueryValue("MODE?", out modeStr));
            if (rc)
            {
                if (_nameToModeTrans.ContainsKey(modeStr))
                    mode = _nameToModeTrans[modeStr];
                else
                    rc = false;
            }

            return rc;
        }

        private bool SetPhaseSelection(CommWrapper comm, PhaseSelection phase)
        {
            // Sends the enum member name, for example "PHAS:SEL ALL".
            return (comm == null ? false : comm.Send("PHAS:SEL " + phase.ToString()));
        }

        private bool GetPhaseSelection(CommWrapper comm, out PhaseSelection phase)
        {
            phase = PhaseSelection.A;

            // Enum.TryParse is case-sensitive for names here but also accepts numeric strings, so
            // a reply of "2" gives C and a number outside the enum still parses.
            return (comm == null ? false :
                comm.QueryValue<PhaseSelection>("PHAS:SEL?", Enum.TryParse<PhaseSelection>, ref phase));
        }

        private bool SetACPower(CommWrapper comm, int power)
        {
            return (comm == null ? false : comm.Send("POW " + power.ToString()));
        }

        private bool GetACPower(CommWrapper comm, out int power)
        {
            power = 0;

            return (comm == null ? false :
                comm.QueryValue<int>("POW?", int.TryParse, ref power));
        }

        private bool SetDCPower(CommWrapper comm, int power)
        {
            return (comm == null ? false : comm.Send("POW:DC " + power.ToString()));
        }

        private bool GetDCPower(CommWrapper comm, out int power)
        {
            power = 0;

            return (comm == null ? false :
                comm.QueryValue<int>("POW:DC?", int.TryParse, ref power));
        }

        private bool SetRLCPower(CommWrapper comm, int power)
        {
            return (comm == null ? false : comm.Send("RLC:POW " + power.ToString()));
        }

        private bool GetRLCPower(CommWrapper comm, out int power)
        {
            power = 0;

            return (comm == null ? false :
                comm.QueryValue<int>("RLC:POW?", int.TryParse, ref power));
        }

        /// <summary>
        /// Values are truncated to int by WriteData before reaching this method. The same applies
        /// to the DC and RLC set commands.
        /// </summary>
        private bool SetCrestFactor(CommWrapper comm, float cf)
        {
            // Always sent with three decimals and a decimal point, for example 1.41421 becomes
            // "1.414".
            return (comm == null ? false : comm.Send("CFAC " + cf.ToString("F3", CultureInfo.InvariantCulture)));
        }

        private bool GetCrestFactor(CommWrapper comm, out float cf)
        {
            cf = 0;

            return (comm == null ? false :
                comm.QueryValue<float>("CFAC?", TryParseInvariant, ref cf));
        }

        private bool SetPowerFactor(CommWrapper comm, float pf)
        {
            // Formatted with three decimals in the invariant culture, so 0.95 is sent as "PFAC
            // 0.950" on any machine culture.
            return (comm == null ? false : comm.Send("PFAC " + pf.ToString("F3", CultureInfo.InvariantCulture)));
        }

        private bool GetPowerFactor(CommWrapper comm, out float pf)
        {
            pf = 0;

            return (comm == null ? false :
                comm.QueryValue<float>("PFAC?", TryParseInvariant, ref pf));
        }
        private bool SetRLCPowerFactor(CommWrapper comm, float pf)
        {
            // Same formatting as SetPowerFactor, sent under the RLC command prefix.
            return (comm == null ? false : comm.Send("RLC:PFAC " + pf.ToString("F3", CultureInfo.InvariantCulture)));
        }

        private bool GetRLCPowerFactor(CommWrapper comm, out float pf)
        {
            pf = 0;

            return (comm == null ? false :
                comm.QueryValue<float>("RLC:PFAC?", TryParseInvariant, ref pf));
        }

        private bool SetCurrentPeek(CommWrapper comm, float Ip)
        {
            // Uses one decimal only, so 12.34 is sent as "CURR:PEAK:MAX 12.3" and 12.35 is rounded
            // to one place.
            return (comm == null ? false : comm.Send("CURR:PEAK:MAX " + Ip.ToString("F1", CultureInfo.InvariantCulture)));
        }

        private bool GetCurrentPeek(CommWrapper comm, out float Ip)
        {
            Ip = 0;

            return (comm == null ? false :
                comm.QueryValue<float>("CURR:PEAK:MAX?", TryParseInvariant, ref Ip));
        }

        /// <summary>
        /// Uses the invariant culture so that a reply such as "0.950" parses the same under a
        /// culture whose decimal separator is a comma. NumberStyles.Float also allows surrounding
        /// whitespace, a sign and an exponent, but not thousands separators.
        /// </summary>
        private static bool TryParseInvariant(string text, out float value)
        {
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Builds four comma-separated integers: port number, baud index, frame index and a fixed
        /// value. For example, COM4 at 19200 baud with no parity, 8 data bits and one stop bit
        /// gives "4,4,0,2".
        /// </summary>
        private string MakeSerialConnectString(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            int port = 0;
            // Only names longer than three characters that start with COM in any case are parsed.
            // "COM" alone, other names, or an unparsable suffix such as "COMx" give port 0.
            if (portName.Length > 3 && String.Compare(portName.Substring(0, 3), "COM", true) == 0)
                int.TryParse(portName.Substring(3), out port);

            Dictionary<int, int> baudTable = new Dictionary<int, int>()
            {
                { 1200, 0 }, { 2400, 1 }, { 4800, 2 }, { 9600, 3 }, { 19200, 4 }, 
                { 38400, 5 }, { 57600, 6 }, { 115200, 7 },
            };

            // Rates outside the table give -1. For example, 14400 yields "-1" in the second field.
            int baudIndex = (baudTable.ContainsKey(baudRate) ? baudTable[baudRate] : -1);

            // The list position of each parity, data-bit and stop-bit combination is the value
            // written into the string. For example, even parity with 7 data bits and one stop bit
            // is index 1.
            Tuple<Parity, int, StopBits>[] frameTable = new Tuple<Parity, int, StopBits>[]
            {
                new Tuple<Parity, int, StopBits>(Parity.None, 8, StopBits.One),
                new Tuple<Parity, int, StopBits>(Parity.Even, 7, StopBits.One),
                new Tuple<Parity, int, StopBits>(Parity.Odd, 7, StopBits.One),
                new Tuple<Parity, int, StopBits>(Parity.Odd, 8, StopBits.One),
                new Tuple<Parity, int, StopBits>(Parity.None, 7, StopBits.OnePointFive),
                new Tuple<Parity, int, StopBits>(Parity.None, 8, StopBits.Two),
            };

            // Stays -1 when the requested combination is not in the table, such as even parity
            // with 8 data bits.
            int frameIndex = -1;
            for (int i = 0; i < frameTable.Length; ++i)
            {
                if (frameTable[i].Item1 == parity && frameTable[i].Item2 == dataBits && frameTable[i].Item3 == stopBits)
                {
                    frameIndex = i;
                    break;
                }
            }

            int hwFlow = 2;

            string connStr = string.Format("{0},{1},{2},{3}", port, baudIndex, frameIndex, hwFlow);

            return connStr;
        }
    }

    /// <summary>
    /// Gives the helpers one Send/Receive surface over either an IComm or a TMCTLComm. Each
    /// constructor sets exactly one of the two fields. When given null, both are null and every
    /// call returns false.
    /// </summary>
    class CommWrapper
    {
        readonly IComm _comm;
        readonly TMCTLComm _tmctlComm;

        public CommWrapper(IComm comm)
        {
            _comm = comm;
            _tmctlComm = null;
        }

        public CommWrapper(TMCTLComm tmctlComm)
        {
            _comm = null;
            _tmctlComm = tmctlComm;
        }

        /// <summary>
        /// Returns false when the transport or the parse fails. When parsing fails, value keeps
        /// its prior contents.
        /// </summary>
        public bool QueryValue<DataType>(string command, TMCTLComm.ParseFun<DataType> parseFunc, ref DataType value)
        {
            // Sends and then receives with no retry. A failed send skips the receive.
            bool rc = Send(command);

            string msg = "";
            if (rc)
                rc = Receive(out msg);

            if (rc)
            {
                // trim EOT
                if (msg.Length > 0 && msg[msg.Length - 1] == '\n')
                    msg = msg.Substring(0, msg.Length - 1);

                DataType parsedValue;
                // The parsed result is copied into value only on success. This is how the Get
                // helpers keep their preset defaults on a bad reply.
                rc = parseFunc(msg, out parsedValue);
                if (rc)
                    value = parsedValue;
            }

            return rc;
        }

        /// <summary>
        /// Same send, receive and trim steps as the generic overload, but value is set to an empty
        /// string on any failure, so it is never left unassigned.
        /// </summary>
        public bool QueryValue(string command, out string value)
        {
            bool rc = Send(command);

            string msg = "";
            if (rc)
                rc = Receive(out msg);

            if (rc)
            {
                // trim EOT
                if (msg.Length > 0 && msg[msg.Length - 1] == '\n')
                    msg = msg.Substring(0, msg.Length - 1);
                value = msg;
            }
            else
            {
                value = "";
            }

            return rc;
        }

        public bool Send(string cmd)
        {
            bool rc = false;

            // _comm is checked first. Since the constructors never set both fields, this order
            // only matters when both are null.
            if (_comm != null)
                rc = _comm.SendString(cmd);
            else if (_tmctlComm != null)
                rc = _tmctlComm.Send(cmd);

            return rc;
        }

        public bool Receive(out string msg)
        {
            bool rc = false;
            // Stays null when neither transport is set, and rc is then false, so callers never
            // read it.
            msg = null;

            if (_comm != null)
                rc = _comm.RecvString(out msg);
            else if (_tmctlComm != null)
                rc = _tmctlComm.Receive(out msg);

            return rc;
        }
    }

    /// <summary>
    /// The enum values are the channel indexes used by ReadChannelInfo, ReadData and WriteData, and
    /// ChannelCount gives the number of channels. Inserting a member before ChannelCount shifts
    /// every later channel number.
    /// </summary>
    enum ChannelTag
    {
        LoadOnState,
        ProtectState,
        ClearProtect,
        LoadMode,
        PhaseSelection,
        ACPower,
        DCPower,
        RLCPower,
        ICF,
        PowerFactor,
        CurrentPeek,
        ChannelCount,
    }

    /// <summary>
    /// A struct, which is why ReadDeviceData takes it by ref so that its writes reach the caller's
    /// copy.
    /// </summary>
    struct LoadDeviceData
    {
        public short LoadOnState { get; set; }
        public short ProtectState { get; set; }
        public short ClearProtectStatus { get; set; }
        public short LoadMode { get; set; }
        public short PhaseSelection { get; set; }
        public short ACPower { get; set; }
        public short DCPower { get; set; }
        public short RLCPower { get; set; }
        public float ICrestFactor { get; set; }
        public float PowerFactor { get; set; }
        public float CurrentPeek { get; set; }
    }

    /// <summary>
    /// The integer values are what the LoadMode channel reports and accepts. For example, 4 is RLC
    /// and 7 is Rectified.
    /// </summary>
    public enum DevLoadMode
    {
        ConstantCurrent,
        ConstantPower,
        ConstantVoltage,
        ConstantResistance,
        RLC,
        RLCConstantPower,
        RLCInrushCurrent,
        Rectified,
    }

    /// <summary>
    /// Values are powers of two except 6, which overlaps the bits of 2 and 4.
    /// </summary>
    public enum LoadProtectStatus
    {
        FE = 1,
        UV = 6,
        OVP = 8,
        OVPP = 16,
        OCP = 32,
        OPP = 64,
        OTP = 128,
        FANFAIL = 256,
        LDF = 512,
        FREQ_ERR = 1024,
        PWRFAIL = 2048,
    }

    public enum PhaseSelection
    {
        A,
        B,
        C,
        ALL,
    }
}
