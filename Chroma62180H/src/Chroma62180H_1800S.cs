/*
 * Drives a DC power supply through SCPI-style text commands, over either a TMCTLComm serial link
 * or an IComm socket or local link, chosen by the configured CommType. Connect opens the link and
 * keeps it in a field. Each IDevDCPower setter and getter then builds a short-lived CommWrapper
 * through MakeWrapper, sends a command and, for queries, parses the reply. ReadData runs
 * ReadDeviceData's fixed chain of queries into a PowerDeviceData and unpacks it into a dictionary
 * keyed by ChannelTag ordinal, which matches the channel numbering from ReadChannelInfo.
 * CommWrapper hides the two link types behind Send, Receive and QueryValue; it appends CRLF to
 * every command and strips the trailing line feed from replies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

using MelviRix.Data.Core;
using MelviRix.DriverEx;
using MelviRix.TMCTL;
using MelviRix.Log;

namespace MelviRix.Driver
{
    /// <summary>
    /// Holds one polling cycle. ReadDeviceData fills the short fields with codes: ACDCMode is fixed
    /// at 1, OutputMode is 4 for CVCC and 0 otherwise, and Status is 1 for ON and 0 otherwise. Each
    /// double keeps 0 if its query failed or was never reached.
    /// </summary>
    internal struct PowerDeviceData
    {
        public short ACDCMode { get; set; }
        public short OutputMode { get; set; }
        public short Status { get; set;}
        public double VoltageSet { get; set; }
        public double CurrentSet { get; set; }
        public double Voltage { get; set; }
        public double Current { get; set; }
        public double Power { get; set; }
        public double VoltageLimitMin { get; set; }
        public double VoltageLimitMax { get; set; }
        public double CurrentLimitMin { get; set; }
        public double CurrentLimitMax { get; set; }
        public double PowerLimit { get; set; }
    }

    /// <summary>
    /// The ordinals serve as channel numbers in ReadChannelInfo and as dictionary keys in ReadData,
    /// so reordering the members moves values to other channels. ChannelCount comes last and equals
    /// 13; it is a loop bound, not a channel.
    /// </summary>
    internal enum ChannelTag
    {
        ACDCMode = 0,
        OutputMode,
        Status,
        VoltageSet,
        CurrentSet,
        Voltage,
        Current,
        Power,
        VoltageLimitMin,
        VoltageLimitMax,
        CurrentLimitMin,
        CurrentLimitMax,
        PowerLimit,
        ChannelCount
    }

    public class Chroma62180H_1800S : DeviceCommBase, IDevDCPower, IDevCommon
    {
        /// <summary>
        /// _comm is set by Connect for local and Ethernet links, and _tmctlComm only when a TMCTL
        /// open succeeds. The parameterless MakeWrapper picks between them by CommType.
        /// </summary>
        private IComm _comm= null;
        private TMCTLComm _tmctlComm = null;

        /// <summary>
        /// Nothing in this class reassigns acdcMode, so GetPowerACDCMode always reports DC.
        /// </summary>
        ACDCMode acdcMode = ACDCMode.DC;

        public override bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null)
        {
            bool result = false;

            // The serial settings are turned into an index string for TMCTLComm.Open, and the
            // callback accepts only the three model strings it lists. On failure the field is
            // reset to null, so the next Connect can try again.
            if (_commParam.CommType == CommType.CommTypeTMCTL)
            {
                if (_tmctlComm == null)
                {
                    _tmctlComm = new TMCTLComm();
                    string connectParam = MakeSerialConnectString(_commParam.RS232.Port, _commParam.RS232.BaudRate, _commParam.RS232.Parity, _commParam.RS232.DataBits, _commParam.RS232.StopBits);
                    result = _tmctlComm.Open(connectParam, 2 /*Chroma*/, (model) =>
                    {
                        return (model == "62180H-1800S" 
                            || model == "62020H-150S"
                            || model == "62050H-600S");
                    });
                    if (!result)
                        _tmctlComm = null;
                }
            }
            else if (_commParam.CommType == CommType.CommTypeLocalPC)
            {
                // The comm passed in is stored so that IDevDCPower calls, which receive no comm,
                // can reach it later through MakeWrapper().
                result = comm.Open();
                _comm = comm;
            }
            else if (_commParam.CommType == CommType.CommTypeEthernetPromise)
            {
                result = comm.Open();
                _comm = comm;
            }
            // Any other CommType falls through and returns false.
            return result;
        }

        /// <summary>
        /// Closes the TMCTL link when one is open and otherwise closes the comm passed in; it
        /// returns true either way.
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
            // This list gives the model names the driver reports to callers. Connect's TMCTL check
            // accepts a narrower set.
            devTypes = new string[] { "Chroma-62180H-1800S",
                "Chroma-62020H-150S",
                "Chroma-62050H-600S",
                "Chroma-62100H-600S",
                "Chroma-62150H-1000S",
                "Chroma-62150H-600S",
                "Chroma-62180H-1800S",
                "Chroma-A620027",
                "Chroma-A620028"
            };

            portNos = new ushort[] { 2101 };
            // The string holds a {0} placeholder for the caller to format.
            configUrl = "http://{0}";
            id = 40065;

            return true;
        }

        /// <summary>
        /// serialNo is the whole reply to *IDN?, not one field of it. interval, fifoMode and
        /// timeCalib are fixed values that never come from the device, and only the identity query
        /// decides the result.
        /// </summary>
        public override bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            CommWrapper commWrapper = MakeWrapper(comm);
            bool retbool = QueryDevSerialNo(commWrapper, out serialNo);
            interval = new TimeSpan(0, 0, 1);
            fifoMode = false;
            timeCalib = false;
            return retbool;
        }

        /// <summary>
        /// Builds thirteen channels numbered 0 to 12 in ChannelTag order, so the keys ReadData uses
        /// index straight into this list. Each channel is named after its enum member with no unit
        /// and then, for the voltage, current and power entries, renamed and given V, A or W.
        /// ACDCMode, OutputMode and Status keep their enum names and an empty unit. It touches no
        /// device and always succeeds.
        /// </summary>
        public override bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            channels = new List<ChannelInfo>();
            for (int i = 0; i < (int)ChannelTag.ChannelCount; i++)
            {
                ChannelInfo channel = new ChannelInfo
                {
                    no = i,
                    tagNo = ((ChannelTag)i).ToString(),
                    tagComment = ((ChannelTag)i).ToString(),
                    decimalPoint = 2,
                    min = 0,
                    max = 100,
                    unit = "",
                    type = 0x0104,
                };
                channels.Add(channel);
            }
            channels[(int)ChannelTag.VoltageSet].tagNo = "VoltageSet";
            channels[(int)ChannelTag.VoltageSet].tagComment = "VoltageSet";
            channels[(int)ChannelTag.VoltageSet].unit = "V";

            channels[(int)ChannelTag.CurrentSet].tagNo = "CurrentSet";
            channels[(int)ChannelTag.CurrentSet].tagComment = "CurrentSet";
            channels[(int)ChannelTag.CurrentSet].unit = "A";

            channels[(int)ChannelTag.Voltage].tagNo = "Voltage";
            channels[(int)ChannelTag.Voltage].tagComment = "Voltage";
            channels[(int)ChannelTag.Voltage].unit = "V";

            channels[(int)ChannelTag.Current].tagNo = "Current";
            channels[(int)ChannelTag.Current].tagComment = "Current";
            channels[(int)ChannelTag.Current].unit = "A";

            channels[(int)ChannelTag.Power].tagNo = "Power";
            channels[(int)ChannelTag.Power].tagComment = "Power";
            channels[(int)ChannelTag.Power].unit = "W";

            channels[(int)ChannelTag.VoltageLimitMin].tagNo = "Voltage_Limit_Min";
            channels[(int)ChannelTag.VoltageLimitMin].tagComment = "Voltage_Limit_Min";
            channels[(int)ChannelTag.VoltageLimitMin].unit = "V";

            channels[(int)ChannelTag.VoltageLimitMax].tagNo = "Voltage_Limit_Max";
            channels[(int)ChannelTag.VoltageLimitMax].tagComment = "Voltage_Limit_Max";
            channels[(int)ChannelTag.VoltageLimitMax].unit = "V";

            channels[(int)ChannelTag.CurrentLimitMin].tagNo = "Current_Limit_Min";
            channels[(int)ChannelTag.CurrentLimitMin].tagComment = "Current_Limit_Min";
            channels[(int)ChannelTag.CurrentLimitMin].unit = "A";

            channels[(int)ChannelTag.CurrentLimitMax].tagNo = "Current_Limit_Max";
            channels[(int)ChannelTag.CurrentLimitMax].tagComment = "Current_Limit_Max";
            channels[(int)ChannelTag.CurrentLimitMax].unit = "A";

            channels[(int)ChannelTag.PowerLimit].tagNo = "PowerLimit";
            channels[(int)ChannelTag.PowerLimit].tagComment = "PowerLimit";
            channels[(int)ChannelTag.PowerLimit].unit = "W";

            return true;
        }

        public override bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            // On failure dataDict stays null, so callers must check the result before using it.
            dataDict = null;
            PowerDeviceData data = new PowerDeviceData();

            bool isSuccess = ReadDeviceData(comm, out data);

            if (isSuccess)
            {
                // Every key gets a one-element list, because this driver produces one sample per
                // channel per call.
                dataDict = new Dictionary<int, List<double>>();
                dataDict[(int)ChannelTag.ACDCMode] = new List<double> { (double)data.ACDCMode };
                dataDict[(int)ChannelTag.OutputMode] = new List<double> { (double)data.OutputMode };
                dataDict[(int)ChannelTag.Status] = new List<double> { (double)data.Status };
                dataDict[(int)ChannelTag.VoltageSet] = new List<double> { data.VoltageSet };
                dataDict[(int)ChannelTag.CurrentSet] = new List<double> { data.CurrentSet };
                dataDict[(int)ChannelTag.Voltage] = new List<double> { data.Voltage };
                dataDict[(int)ChannelTag.Current] = new List<double> { data.Current };
                dataDict[(int)ChannelTag.Power] = new List<double> { data.Power };
                dataDict[(int)ChannelTag.VoltageLimitMin] = new List<double> { data.VoltageLimitMin };
                dataDict[(int)ChannelTag.VoltageLimitMax] = new List<double> { data.VoltageLimitMax };
                dataDict[(int)ChannelTag.CurrentLimitMin] = new List<double> { data.CurrentLimitMin };
                dataDict[(int)ChannelTag.CurrentLimitMax] = new List<double> { data.CurrentLimitMax };
                dataDict[(int)ChannelTag.PowerLimit] = new List<double> { data.PowerLimit };

            }

            // The two change flags are always false, and the timestamp comes from the host clock
            // after all queries have finished, not from the device.
            configChanged = false;
            sessionChanged = false;
            dataTime = DateTime.Now;
            return isSuccess;
        }

        /// <summary>
        /// Passes a raw command through the stored link; Send adds CRLF. It returns false when
        /// MakeWrapper finds no usable link.
        /// </summary>
        public bool ExecuteOnDevice(string command)
        {
            CommWrapper commWrapper = MakeWrapper();
            return commWrapper != null && commWrapper.Send(command);
        }

        /// <summary>
        /// Sends a raw command and reads one reply. A failed Send skips Receive, and recvMessage
        /// then stays empty.
        /// </summary>
        public bool ExecuteAndRecv(string command, out string recvMessage)
        {
            recvMessage = "";
            CommWrapper commWrapper = MakeWrapper();
            return commWrapper != null && commWrapper.Send(command) && commWrapper.Receive(out recvMessage);
        }

        #region IDevDCPower interface methods
        /// <summary>
        /// Only DC is accepted, and it returns true without sending anything, since the device
        /// state isn't changed. AC and ACDC are logged and rejected.
        /// </summary>
        public bool SetPowerACDCMode(ACDCMode acdc)
        {
            if (acdc == ACDCMode.AC || acdc == ACDCMode.ACDC)
            {
                LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Information, string.Format("SetPowerACDCMode:{0} failed", acdc.ToString()));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only CVCC maps to a device command, which goes out as "OUTP:MODE CVCC". Every other mode
        /// is logged and returns false, as does a missing link.
        /// </summary>
        public bool SetPowerOutputMode(PowerOutputMode output)
        {
            string output_str = "";
            CommWrapper commWrapper = MakeWrapper();
            if (output == PowerOutputMode.CVCC)
            {
                //Constant Voltage or constant Current
                output_str = "cvcc";
                if (commWrapper != null)
                    return commWrapper.Send("OUTP:MODE " + output_str.ToString().ToUpper());
            }
            else
            {
                LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Information, string.Format("SetPowerOutputMode:{0} failed", output.ToString()));
                return false;
            }
            return false;
        }

        /// <summary>
        /// No function mode can be set; every request is logged and refused.
        /// </summary>
        public bool SetPowerFuncMode(PowerFuncMode funcMode)
        {
            LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Information, string.Format("SetPowerFuncMode:{0} failed", funcMode.ToString()));
            return false;
        }

        /// <summary>
        /// Sends "OUTP:STAT ON" or "OUTP:STAT OFF". Any value other than the ON member sends OFF.
        /// </summary>
        public bool SetPowerStatus(StatusMode status)
        {
            CommWrapper commWrapper = MakeWrapper();
            if (commWrapper != null)
                return commWrapper.Send("OUTP:STAT "+(status == StatusMode.ON ? "ON" : "OFF"));
            return false;
        }

        public bool SetPowerVoltage(double voltage)
        {
            CommWrapper commWrapper = MakeWrapper();
            // The value is formatted with the invariant culture, so 12.5 always goes out as
            // "12.5".
            if (commWrapper != null)
                return commWrapper.Send("SOUR:VOLT " + voltage.ToString(CultureInfo.InvariantCulture));
            return false;
        }

        public bool SetPowerCurrent(double current)
        {
            CommWrapper commWrapper = MakeWrapper();
            if (commWrapper != null)
                return commWrapper.Send("SOUR:CURR " + current.ToString(CultureInfo.InvariantCulture));
            return false;
        }

        /// <summary>
        /// Writes the power value as the high power-protection setting, not as a source level.
        /// </summary>
        public bool SetPowerPower(double power)
        {
            CommWrapper commWrapper = MakeWrapper();
            return commWrapper != null && commWrapper.Send("SOUR:POW:PROT:HIGH " + power.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// LOW is sent before HIGH. If LOW fails, HIGH is never sent, so the device can end up with
        /// only the low limit changed.
        /// </summary>
        public bool SetPowerVoltageLimit(double min, double max)
        {
            CommWrapper commWrapper = MakeWrapper();
            if ((commWrapper != null) && commWrapper.Send("SOUR:VOLT:LIM:LOW " + min.ToString(CultureInfo.InvariantCulture)) && commWrapper.Send("SOUR:VOLT:LIM:HIGH " + max.ToString(CultureInfo.InvariantCulture)))
                return true;
            return false;
        }

        public bool SetPowerCurrentLimit(double min, double max)
        {
            CommWrapper commWrapper = MakeWrapper();
            // Returns false when no link is open, like the voltage variant.
            return commWrapper != null && commWrapper.Send("SOUR:CURR:LIM:LOW " + min.ToString(CultureInfo.InvariantCulture)) && commWrapper.Send("SOUR:CURR:LIM:HIGH " + max.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Only max is written, to the same protection setting SetPowerPower uses; min is not sent
        /// to the device.
        /// </summary>
        public bool SetPowerPowerLimit(double min, double max)
        {
            CommWrapper commWrapper = MakeWrapper();
            return commWrapper != null && commWrapper.Send("SOUR:POW:PROT:HIGH " + max.ToString(CultureInfo.InvariantCulture));
        }

        public bool StartExecuteSequence(List<DCPowerSequenceStep> stepList, int repeatCount, out string errorMsg)
        {
            errorMsg = "Not supported";
            return false;
        }

        public bool StopExecuteSequence()
        {
            return false;
        }

        public bool GetPowerACDCMode(out ACDCMode acdc)
        {
            acdc = acdcMode;
            return true;
        }

        /// <summary>
        /// A reply of exactly "CVCC" maps to CVCC and anything else to CV. If the query fails,
        /// output stays CV and the result is false.
        /// </summary>
        public bool GetPowerOutputMode(out PowerOutputMode output)
        {
            CommWrapper commWrapper = MakeWrapper();
            output = PowerOutputMode.CV;
            string value="";
            bool retval = commWrapper != null && commWrapper.QueryValue("OUTP:MODE?", out value);
            if(retval)
            {
                output = (value == "CVCC") ? PowerOutputMode.CVCC : PowerOutputMode.CV;
            }
            return retval;
        }

        public bool GetPowerFuncMode(out PowerFuncMode funcMode)
        {
            funcMode = PowerFuncMode.Fix;
            return true;
        }

        /// <summary>
        /// Only an exact "ON" reply maps to On; a failed query leaves Off.
        /// </summary>
        public bool GetPowerStatus(out StatusMode status)
        {
            CommWrapper commWrapper = MakeWrapper();
            status = StatusMode.Off;
            string recvString = "";
            bool retval = commWrapper != null && commWrapper.QueryValue("OUTP:STAT?", out recvString);
            if(retval)
            {
                status = (recvString == "ON") ? StatusMode.On : StatusMode.Off;
            }
            return retval;
        }

        /// <summary>
        /// Reads the voltage setpoint with SOUR:VOLT?, not a measurement. A reply that fails
        /// ParseInvariant still returns true and leaves voltage at 0.
        /// </summary>
        public bool GetPowerVoltage(out double voltage)
        {
            voltage = 0;
            CommWrapper commWrapper = MakeWrapper();
            return commWrapper != null && commWrapper.QueryValue<double>("SOUR:VOLT?", ParseInvariant, ref voltage);
        }

        public bool GetPowerCurrent(out double current)
        {
            current = 0;
            CommWrapper commWrapper = MakeWrapper();
            return commWrapper != null && commWrapper.QueryValue<double>("SOUR:CURR?", ParseInvariant, ref current);
        }

        /// <summary>
        /// Power is worked out from the two setpoint queries rather than measured: 12 V set with 2
        /// A set gives 24. A null wrapper makes the first GetDCMeasureValue return false, so the
        /// result is false and power stays 0.
        /// </summary>
        public bool GetPowerPower(out double power)
        {
            power = 0;
            CommWrapper commWrapper = MakeWrapper();
            bool retval = true;
            double value1 = 0;
            double value2 = 0;
            if (retval)
                retval = GetDCMeasureValue(commWrapper, "SOUR:VOLT?", out value1);
            if (retval)
                retval = GetDCMeasureValue(commWrapper, "SOUR:CURR?", out value2);
            if (retval)
                power = value1 * value2;
            return retval;
        }

        public bool GetPowerVoltageLimit(out double min, out double max)
        {
            min = 0;
            max = 0;
            CommWrapper commWrapper = MakeWrapper();
            // Limits are queried LOW then HIGH, and a failure on LOW leaves max at 0.
            return commWrapper != null && commWrapper.QueryValue<double>("SOUR:VOLT:LIM:LOW?", ParseInvariant, ref min) && commWrapper.QueryValue<double>("SOUR:VOLT:LIM:HIGH?", ParseInvariant, ref max);
        }

        public bool GetPowerCurrentLimit(out double min, out double max)
        {
            min = 0;
            max = 0;
            CommWrapper commWrapper = MakeWrapper();
            return commWrapper != null && commWrapper.QueryValue<double>("SOUR:CURR:LIM:LOW?", ParseInvariant, ref min) && commWrapper.QueryValue<double>("SOUR:CURR:LIM:HIGH?", ParseInvariant, ref max);
        }

        /// <summary>
        /// Only the high protection value is read into max; min always stays 0.
        /// </summary>
        public bool GetPowerPowerLimit(out double min, out double max)
        {
            min = 0;
            max = 0;
            CommWrapper commWrapper = MakeWrapper();
            return commWrapper != null && commWrapper.QueryValue<double>("SOUR:POW:PROT:HIGH?", ParseInvariant, ref max);
        }
        #endregion

        #region private member function
        /// <summary>
        /// Queries run in a fixed order, and each step runs only if every earlier one succeeded.
        /// After the first failure the remaining fields stay 0. In order, it reads output mode,
        /// output state, the voltage and current setpoints, the measured voltage, current and
        /// power, then the voltage and current limits and the power protection value.
        /// </summary>
        private bool ReadDeviceData(IComm comm, out PowerDeviceData data)
        {
            bool retVal = true;
            CommWrapper commWrapper = MakeWrapper(comm);
            double measure_value = 0;

            data = new PowerDeviceData();

            // DC Mode는 읽지 않고 1(DC) 로 간주
            data.ACDCMode = 1;

            string outputMode = "";
            if (retVal)
                retVal = commWrapper != null && commWrapper.QueryValue("OUTP:MODE?", out outputMode);
            if (retVal)
                data.OutputMode = (short)(outputMode == "CVCC" ? 4 : 0);

            string output_status = "";
            if (retVal)
                retVal = commWrapper.QueryValue("OUTP:STAT?", out output_status);
            if (retVal)
                data.Status = (short)(output_status == "ON" ? 1 : 0);

            if (retVal)
                retVal = GetDCMeasureValue(commWrapper, "SOUR:VOLT?", out measure_value);
            if (retVal) data.VoltageSet = measure_value; else data.VoltageSet = 0;

            if (retVal)
                retVal = GetDCMeasureValue(commWrapper, "SOUR:CURR?", out measure_value);
            if (retVal) data.CurrentSet = measure_value; else data.CurrentSet = 0;

            if (retVal)
                retVal = GetDCMeasureValue(commWrapper, "MEAS:VOLT?", out measure_value);
            if (retVal) data.Voltage = measure_value; else data.Voltage = 0;

            if (retVal)
                retVal = GetDCMeasureValue(commWrapper, "MEAS:CURR?", out measure_value);
            if (retVal) data.Current = measure_value; else data.Current = 0;

            if (retVal)
                retVal = GetDCMeasureValue(commWrapper, "MEAS:POW?", out measure_value);
            if (retVal) data.Power = measure_value; else data.Power = 0;

            if (retVal) retVal = GetDCMeasureValue(commWrapper, "SOUR:VOLT:LIM:LOW?", out measure_value);
            if (retVal) data.VoltageLimitMin = measure_value; else data.VoltageLimitMin = 0;
            if (retVal) retVal = GetDCMeasureValue(commWrapper, "SOUR:VOLT:LIM:HIGH?", out measure_value);
            if (retVal) data.VoltageLimitMax = measure_value; else data.VoltageLimitMax = 0;

            if (retVal) retVal = GetDCMeasureValue(commWrapper, "SOUR:CURR:LIM:LOW?", out measure_value);
            if (retVal) data.CurrentLimitMin = measure_value; else data.CurrentLimitMin = 0;
            if (retVal) retVal = GetDCMeasureValue(commWrapper, "SOUR:CURR:LIM:HIGH?", out measure_value);
            if (retVal) data.CurrentLimitMax = measure_value; else data.CurrentLimitMax = 0;

            if (retVal) retVal = GetDCMeasureValue(commWrapper, "SOUR:POW:PROT:HIGH?", out measure_value);
            if (retVal) data.PowerLimit = measure_value; else data.PowerLimit = 0;

            // Returns false after a failed query, so ReadData publishes nothing for that
            // cycle.
            return retVal;
        }

        /// <summary>
        /// Returns false for a null wrapper and leaves result at 0. Otherwise it returns whatever
        /// QueryValue reports, which can be true even when the reply doesn't parse.
        /// </summary>
        private bool GetDCMeasureValue(CommWrapper comm, string command, out double result)
        {
            result = 0;
            return comm != null ? comm.QueryValue<double>(command, ParseInvariant, ref result) : false;
        }

        /// <summary>
        /// Parses an instrument reply with the invariant culture, so "12.5" reads as 12.5 on any host.
        /// </summary>
        private static bool ParseInvariant(string s, out double value)
        {
            // Float allows a sign, a decimal point and an exponent, and AllowThousands allows
            // commas: "1.25E+01" reads as 12.5 and "1,234.5" as 1234.5, whatever the host culture.
            return double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Wraps the link stored by Connect. For TMCTL it returns null until a TMCTL open has
        /// succeeded, and for any other CommType it returns null, which callers treat as failure.
        /// </summary>
        private CommWrapper MakeWrapper()
        {
            CommWrapper commWrapper = null;
            if (_commParam.CommType == CommType.CommTypeLocalPC || _commParam.CommType == CommType.CommTypeEthernetPromise)
                commWrapper = new CommWrapper(_comm);
            else if (_commParam.CommType == CommType.CommTypeTMCTL && _tmctlComm != null)
                commWrapper = new CommWrapper(_tmctlComm);
            return commWrapper;
        }

        /// <summary>
        /// Same as MakeWrapper() except that local and Ethernet links use the comm passed in. For
        /// TMCTL the argument is ignored and the stored _tmctlComm is used.
        /// </summary>
        private CommWrapper MakeWrapper(IComm comm)
        {
            CommWrapper commWrapper = null;
            if (_commParam.CommType == CommType.CommTypeLocalPC || _commParam.CommType == CommType.CommTypeEthernetPromise)
                commWrapper = new CommWrapper(comm);
            else if (_commParam.CommType == CommType.CommTypeTMCTL && _tmctlComm != null)
                commWrapper = new CommWrapper(_tmctlComm);
            return commWrapper;
        }

        /// <summary>
        /// With a null wrapper the result is false and serialNo stays null. Otherwise serialNo gets
        /// the raw reply, which is empty after a failed query.
        /// </summary>
        private bool QueryDevSerialNo(CommWrapper comm, out string serialNo)
        {
            bool retbool = false;
            serialNo = null;
            if (comm != null)
            {
                string loadResponse;
                retbool = comm.QueryValue("*IDN?", out loadResponse);
                serialNo = loadResponse;
            }
            return retbool;
        }

        /// <summary>
        /// Builds "port,baudIndex,frameIndex,terminatorIndex". For example, "COM3" at 9600 baud
        /// with no parity, 8 data bits and one stop bit gives "3,3,0,2".
        /// </summary>
        private string MakeSerialConnectString(string portName, int baudRate, System.IO.Ports.Parity parity, int dataBits, System.IO.Ports.StopBits stopBits)
        {
            int port = 0;
            // The comparison ignores case, so "com5" gives 5. A bare "COM" or a non-numeric suffix
            // leaves port at 0.
            if (portName.Length > 3 && string.Compare(portName.Substring(0, 3), "COM", true) == 0)
            {
                int.TryParse(portName.Substring(3), out port);
            }
            Dictionary<int, int> baudRateDictionary = new Dictionary<int, int>();
            baudRateDictionary.Add(1200, 0);
            baudRateDictionary.Add(2400, 1);
            baudRateDictionary.Add(4800, 2);
            baudRateDictionary.Add(9600, 3);
            baudRateDictionary.Add(19200, 4);
            baudRateDictionary.Add(38400, 5);
            baudRateDictionary.Add(57600, 6);
            baudRateDictionary.Add(115200, 7);

            // Baud rates outside the table map to -1.
            int mode = baudRateDictionary.ContainsKey(baudRate) ? baudRateDictionary[baudRate] : -1;

            // A setting's position in this array is the frame index sent to TMCTLComm. Any
            // combination that isn't listed leaves target at -1.
            Tuple<System.IO.Ports.Parity, int, System.IO.Ports.StopBits>[] frameControlInput = new Tuple<System.IO.Ports.Parity, int, System.IO.Ports.StopBits>[6] {
                    new Tuple<System.IO.Ports.Parity, int, System.IO.Ports.StopBits>(System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One),
                    new Tuple<System.IO.Ports.Parity, int, System.IO.Ports.StopBits>(System.IO.Ports.Parity.Even, 7, System.IO.Ports.StopBits.One),
                    new Tuple<System.IO.Ports.Parity, int, System.IO.Ports.StopBits>(System.IO.Ports.Parity.Odd, 7, System.IO.Ports.StopBits.One),
                    new Tuple<System.IO.Ports.Parity, int, System.IO.Ports.StopBits>(System.IO.Ports.Parity.Odd, 8, System.IO.Ports.StopBits.One),
                    new Tuple<System.IO.Ports.Parity, int, System.IO.Ports.StopBits>(System.IO.Ports.Parity.None, 7, System.IO.Ports.StopBits.OnePointFive),
                    new Tuple<System.IO.Ports.Parity, int, System.IO.Ports.StopBits>(System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.Two),
            };

            int target = -1;
            for (int index = 0; index < frameControlInput.Length; index++)
            {
                if (frameControlInput[index].Item1 == parity && frameControlInput[index].Item2 == dataBits && frameControlInput[index].Item3 == stopBits)
                {
                    target = index;
                    break;
                }
            }
            int terminaterIndex = 2;// 0 : None, 1 : CR, 2 : LF, 3 : CRLF.

            return string.Format("{0},{1},{2},{3}", port, mode, target, terminaterIndex);
        }
        #endregion
    }

    /// <summary>
    /// Lets driver methods talk to either link type through one interface. Each instance holds
    /// exactly one link: the other field is null, and Send and Receive test _comm first.
    /// </summary>
    internal class CommWrapper
    {
        private readonly IComm _comm= null;
        private readonly TMCTLComm _tmctlComm = null;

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
        /// Sends, receives, strips one trailing line feed and parses. The result reflects only the
        /// send and receive; if parseFunc rejects the reply, value keeps what the caller passed in.
        /// </summary>
        public bool QueryValue<DataType>(string command, TMCTLComm.ParseFun<DataType> parseFunc, ref DataType value)
        {
            bool retbool = Send(command);
            string rxstr = "";
            if (retbool)
                retbool = Receive(out rxstr);

            if (retbool)
            {
                if ((rxstr.Length > 0) && (rxstr[rxstr.Length - 1] == '\n'))
                {
                    rxstr = rxstr.Substring(0, rxstr.Length - 1);
                }
                DataType tempValue;
                if (parseFunc(rxstr, out tempValue))
                    value = tempValue;
            }

            return retbool;
        }

        /// <summary>
        /// Unlike the generic overload, value is always assigned: the stripped reply on success and
        /// "" on failure.
        /// </summary>
        public bool QueryValue(string command, out string value)
        {
            bool retbool = Send(command);
            string rxstr = "";
            if (retbool)
                retbool = Receive(out rxstr);

            if (retbool)
            {
                if ((rxstr.Length > 0) && (rxstr[rxstr.Length - 1] == '\n'))
                {
                    rxstr = rxstr.Substring(0, rxstr.Length - 1);
                }
                value = rxstr;
            }
            else
                value = "";
            return retbool;
        }

        public bool Send(string cmd)
        {
            bool retbool = false;
            // Every command gets CRLF appended, so callers pass bare commands.
            cmd = cmd + "\r\n";

            if (_comm != null)
            {
                retbool = _comm.SendString(cmd);
            }
            else if (_tmctlComm != null)
            {
                retbool = _tmctlComm.Send(cmd);
            }

            // With neither link set, the result is false.
            return retbool;
        }

        public bool Receive(out string msg)
        {
            bool retbool = false;
            msg = null;
            if (_comm != null)
            {
                // Reads up to a line-feed byte, then drops trailing NUL and line-feed characters;
                // a carriage return before the line feed is not removed here.
                retbool = _comm.RecvString(out msg, new byte[] { 0x0A });

                if (retbool)
                {
                    if (msg != null)
                        msg = msg.TrimEnd(new char[] { '\x00', '\n' });
                }
            }
            else if (_tmctlComm != null)
            {
                // TMCTL replies are returned as received, and QueryValue strips a trailing line
                // feed afterwards.
                retbool = _tmctlComm.Receive(out msg);
            }
            return retbool;
        }
    }
}
