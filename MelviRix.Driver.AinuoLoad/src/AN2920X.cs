/*
 * Drives a three-phase AC load over three connections: phase A uses the connection passed to
 * Connect, and phases B and C use two extra sockets whose hosts add 1 and 2 to the last part of
 * the configured host. Every device exchange goes through SendOneLine or SendAndRecvOneLine, which
 * append CRLF, space commands per connection with a shared stopwatch and last-send table, and read
 * replies up to a newline. Readings come from TagHandlerDict, where each ChannelTag holds a query
 * template that ReadValue fills with the phase index and parses as a number, keyword or on/off
 * flag. MakeConfigureCommand turns the same templates into configure commands. Power-factor
 * settings keep the last factor and lead/lag mode in fields and re-apply both as wave type, crest
 * factor and phase shift. Connect must succeed first, since it opens the slaves, restarts the
 * stopwatch and assigns the phase A connection that the other methods select.
 */
using MelviRix.Data.Core;
using MelviRix.Driver;
using MelviRix.DriverEx;
using MelviRix.Log;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MelviRix.Driver.AinuoLoad
{
    /// <summary>
    /// Per-phase getters and setters map PhaseSelection A, B and C to indexes 0, 1 and 2, pick that
    /// phase's connection and put the index into the command text; the device and channel
    /// interfaces read all three phases in turn.
    /// </summary>
    public class AN2920X : DeviceCommBase, IDevTACLoad, IDevCommon
    {
        /// <summary>
        /// Maps the uppercase keyword of a work-mode reply to the number ReadValue returns;
        /// GetACLoadWorkMode turns 0, 1 and 2 back into CC, CR and CP, and ReadChannelInfo gives
        /// this channel no decimals.
        /// </summary>
        private static readonly Dictionary<string, int> ModeDict = new Dictionary<string, int>
        {
            { "CC", 0 },
            { "CR", 1 },
            { "CP", 2 }
        };

        /// <summary>
        /// Keyword table for the AC/DC query reply; like ModeDict it is only read by ReadValue for
        /// String tags.
        /// </summary>
        private static readonly Dictionary<string, int> ACDCDict = new Dictionary<string, int>
        {
            { "DC", 0 },
            { "AC", 1 }
        };

        /// <summary>
        /// The value of each tag fixes its channel numbers: channel = tag value × 3 + phase index,
        /// so MeasVoltage (4) on phase B (1) is channel 13. Reordering or inserting members
        /// renumbers channels and breaks the fixed offsets in ReadChannelInfo.
        /// </summary>
        private enum ChannelTag
        {
            Mode, ACDC, LoadState, MeasCurrent, MeasVoltage, MeasFrequence, MeasPower, MeasPowerFactor,
            CCSetCurrent, CRSetResistance, CPSetPower,
            /// <summary>
            /// Must stay last, since its value (11) is used as the tag count, giving 33 channels in
            /// ReadChannelInfo and the loop bound in ReadData.
            /// </summary>
            ChannelCount
        };

        private enum TagValueType
        {
            String, Bool, Number
        }

        /// <summary>
        /// Describes how one tag is queried and decoded; the instances are built once in
        /// TagHandlerDict and never changed.
        /// </summary>
        private class TagHandleInfo
        {
            public ChannelTag Tag { get; private set; }
            public TagValueType ValueType { get; private set; }
            public Dictionary<string, int> StringValueTransDict { get; private set; }
            public bool CanWrite { get; private set; }

            /// <summary>
            /// Format template whose {0} takes the phase index; ReadValue appends "?" to query it,
            /// and MakeConfigureCommand swaps a leading INQU for CONF and appends the value to set
            /// it.
            /// </summary>
            public string CommandLine { get; private set; }

            /// <summary>
            /// When true, ReadValue sends nothing and reports 0 as a successful reading; no entry
            /// in TagHandlerDict sets it.
            /// </summary>
            public bool IsAction { get; private set; }

            public TagHandleInfo(ChannelTag tag, TagValueType valueType, Dictionary<string, int> stringValueTransDict, bool canWrite, string commandLine, bool isAction = false)
            {
                Tag = tag;
                ValueType = valueType;
                StringValueTransDict = stringValueTransDict;
                CanWrite = canWrite;
                CommandLine = commandLine;
                IsAction = isAction;
            }
        }

        /// <summary>
        /// Has an entry for each ChannelTag except ChannelCount, and each entry has CanWrite false.
        /// Both ReadData and ReadChannelInfo look tags up here, so a tag without an entry is
        /// skipped by ReadData and left read-only.
        /// </summary>
        private readonly Dictionary<ChannelTag, TagHandleInfo> TagHandlerDict = new Dictionary<ChannelTag, TagHandleInfo>
        {
            { ChannelTag.Mode, new TagHandleInfo(ChannelTag.Mode, TagValueType.String, ModeDict, false, "INQU {0}:STEP:STATE:MODE") },
            { ChannelTag.ACDC, new TagHandleInfo(ChannelTag.ACDC, TagValueType.String, ACDCDict, false, "INQU {0}:SYST:ACDC") },
            { ChannelTag.LoadState, new TagHandleInfo(ChannelTag.LoadState, TagValueType.Bool, null, false, "INQU {0}:STARt") },
            { ChannelTag.MeasCurrent, new TagHandleInfo(ChannelTag.MeasCurrent, TagValueType.Number, null, false, "MEAS {0}:CURR") },
            { ChannelTag.MeasVoltage, new TagHandleInfo(ChannelTag.MeasVoltage, TagValueType.Number, null, false, "MEAS {0}:VOLT") },
            { ChannelTag.MeasPower, new TagHandleInfo(ChannelTag.MeasPower, TagValueType.Number, null, false, "MEAS {0}:PPOW") },
            { ChannelTag.MeasFrequence, new TagHandleInfo(ChannelTag.MeasFrequence, TagValueType.Number, null, false, "MEAS {0}:FREQU") },
            { ChannelTag.MeasPowerFactor, new TagHandleInfo(ChannelTag.MeasPowerFactor, TagValueType.Number, null, false, "MEAS {0}:PFREQU") },
            { ChannelTag.CCSetCurrent, new TagHandleInfo(ChannelTag.CCSetCurrent, TagValueType.Number, null, false, "INQU {0}:STEP:LEVE:CC") },
            { ChannelTag.CRSetResistance, new TagHandleInfo(ChannelTag.CRSetResistance, TagValueType.Number, null, false, "INQU {0}:STEP:LEVE:CR") },
            { ChannelTag.CPSetPower, new TagHandleInfo(ChannelTag.CPSetPower, TagValueType.Number, null, false, "INQU {0}:STEP:LEVE:CP") }
        };

        /// <summary>
        /// Phase A connection; it is also the only connection that gets the global LOAD on/off
        /// command and the identity query at connect time.
        /// </summary>
        private IComm _comm;

        /// <summary>
        /// Phase B and C connections, created by MakeSlaveConnections and closed and cleared with
        /// _comm on failed connect or disconnect.
        /// </summary>
        private IComm _slave1;
        private IComm _slave2;

        /// <summary>
        /// Single receive buffer reused by all three connections; ReceiveLine decodes it into a
        /// string before the next receive overwrites it.
        /// </summary>
        private byte[] _recvBuffer = new byte[_bufSize];

        private const int _bufSize = 1024 * 20;

        /// <summary>
        /// Passed as the receive timeout for every query reply.
        /// </summary>
        private int _timeout = 1000;

        /// <summary>
        /// Last power factor passed to SetACLoadPowerFactor; SetACLoadPFMode reads it, so both
        /// setters apply the pair of values together.
        /// </summary>
        double _settingPowerFactor = 1;

        /// <summary>
        /// Last lead/lag mode passed to SetACLoadPFMode; it chooses the sign of the phase shift
        /// that SetACLoadPowerFactor sends.
        /// </summary>
        private PFMode _settingPFMode = PFMode.Lag;

        /// <summary>
        /// Stopwatch tick of the last command sent on each connection, used by WaitForCommandDelay;
        /// Connect and Disconnect replace it so stale ticks from an earlier stopwatch run are not
        /// compared with new ones.
        /// </summary>
        private Dictionary<IComm, long> _lastCommandTimeTickDict = new Dictionary<IComm, long>();

        /// <summary>
        /// Common time base for the tick table; values are only compared with its own ElapsedTicks,
        /// so they are in Stopwatch units, not TimeSpan ticks.
        /// </summary>
        System.Diagnostics.Stopwatch _stopwatch = new System.Diagnostics.Stopwatch();

        /// <summary>
        /// Opens the given connection, then both slaves, then checks the identity reply; any
        /// failure closes whatever was opened and clears all three connection fields before
        /// returning false.
        /// </summary>
        public override bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null)
        {
            var ret = comm.Open();
            if (ret)
            {
                // The slaves are opened before the identity query, so a bad slave address fails
                // the connect even when phase A itself would answer.
                ret = MakeSlaveConnections();
                if (ret)
                {
                    // The tick table and stopwatch are reset before the first send, since
                    // WaitForCommandDelay compares elapsed ticks with these entries; a missing
                    // entry reads as 0, so the first command on each connection waits until the
                    // stopwatch passes the delay, at most ten 20 ms sleeps.
                    _lastCommandTimeTickDict = new Dictionary<IComm, long>();
                    _stopwatch.Restart();
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Succeed to connect device.");
                    var cmd = "*IDN?";
                    var response = "";
                    // The reply must start with the expected model prefix; any other reply or a
                    // failed exchange is treated as the wrong device.
                    if (SendAndRecvOneLine(comm, cmd, out response, _timeout) && response.StartsWith("AINUO AN2920"))
                    {
                        // _comm must be assigned before InitDeviceConfig, because that method
                        // calls GetACLoadStatus, which selects phase A through _comm.
                        _comm = comm;
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Succeed to connect {0}.", response));


                        // Each call re-reads the status of all three phases and only sends the
                        // setup commands when the whole load is off; a setup failure is logged and
                        // does not fail the connect.
                        InitDeviceConfig(_comm, 0);
                        InitDeviceConfig(_slave1, 1);
                        InitDeviceConfig(_slave2, 2);
                    }
                    else
                    {
                        ret = false;
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to connect or match Ainuo 2920X device info. Response:{0}", response));
                        comm.Close();
                    }
                }
                else
                {
                    comm.Close();
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to connect device.");
            }

            // Shared cleanup for every failure path, including slave open and identity mismatch.
            if (!ret)
            {
                _comm?.Close();
                _comm = null;
                _slave1?.Close();
                _slave1 = null;
                _slave2?.Close();
                _slave2 = null;
            }
            return ret;
        }

        /// <summary>
        /// Derives both slave hosts from the configured host by adding 1 and 2 to its last
        /// dot-separated part, so a last part of 10 gives 11 and 12, and opens them on the same
        /// port. It returns true only when both open; if the second fails, the first is closed
        /// again.
        /// </summary>
        private bool MakeSlaveConnections()
        {
            bool ret = false;
            var parts = _commParam.Ethernet.Host.Split('.');
            // A host that does not split into four parts makes no slaves and returns false without
            // logging.
            if (parts.Length == 4)
            {
                // int.Parse throws on a non-numeric last part; Connect does not catch this.
                int lastPart = int.Parse(parts.Last());
                parts[3] = (lastPart + 1).ToString();
                var slave1Ip = string.Join(".", parts);
                parts[3] = (lastPart + 2).ToString();
                var slave2Ip = string.Join(".", parts);
                // The 3000 and the comm parameters are passed to SyncSocket as given for each
                // slave; only the host differs from the master.
                _slave1 = new SyncSocket(slave1Ip, _commParam.Ethernet.Port, 3000, _commParam);
                if (_slave1.Open())
                {
                    _slave2 = new SyncSocket(slave2Ip, _commParam.Ethernet.Port, 3000, _commParam);
                    ret = _slave2.Open();
                    if (!ret)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to connect Ainuo 2920X slave: {0}.", slave2Ip));
                        _slave1.Close();
                    }
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to connect Ainuo 2920X slave: {0}.", slave1Ip));
                }

            }
            // False when the host format is wrong or either slave fails to open.
            return ret;
        }

        /// <summary>
        /// Closes the given connection and both slaves and clears the tick table, and it always
        /// returns true; _comm is cleared without calling Close on it, so the caller's connection
        /// is the one closed.
        /// </summary>
        public override bool Disconnect(IComm comm)
        {
            comm.Close();
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Succeed to disconnect Ainuo 2920X device.");
            _comm = null;
            _slave1?.Close();
            _slave1 = null;
            _slave2?.Close();
            _slave2 = null;
            // A fresh table means the next Connect starts without send times carried over from
            // this session.
            _lastCommandTimeTickDict = new Dictionary<IComm, long>();
            return true;
        }

        /// <summary>
        /// Raw passthrough to phase A only: sends the text as one line and returns the first reply
        /// line with CRLF removed; false when not connected.
        /// </summary>
        public bool ExecuteAndRecv(string command, out string recvMessage)
        {
            recvMessage = "";
            if (_comm == null)
                return false;
            return SendAndRecvOneLine(_comm, command, out recvMessage, _timeout);
        }

        /// <summary>
        /// Raw send to phase A without reading a reply; false when not connected.
        /// </summary>
        public bool ExecuteOnDevice(string command)
        {
            if (_comm == null)
                return false;
            return SendOneLine(_comm, command);
        }

        /// <summary>
        /// Reads the crest factor of one phase with a direct query string rather than a
        /// TagHandlerDict entry; ABC and unknown phases return false with crestFactor 0.
        /// </summary>
        public bool GetACLoadCrestFactor(PhaseSelection phase, out double crestFactor)
        {
            bool ret = false;
            crestFactor = 0;
            // Getters return one value, so a multi-phase selection cannot be answered and is
            // rejected before any I/O.
            if (phase == PhaseSelection.ABC)
            {
                return false;
            }
            int phaseIndex = GetPhaseIndex(phase);
            if (phaseIndex >= 0)
            {
                var comm = SelectCommObj(phaseIndex);
                if (comm != null)
                {
                    // Built as "INQU 1:STEP:WAVE:CREST ?" for phase B; the reply is parsed with
                    // the invariant culture by ReadDoubleValue.
                    ret = ReadDoubleValue(comm, $"INQU {phaseIndex}:STEP:WAVE:CREST ?", out crestFactor);
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the configured CC current level of one phase, not a measured current; the
        /// measured value is channel MeasCurrent in ReadData.
        /// </summary>
        public bool GetACLoadCurrent(PhaseSelection phase, out double current)
        {
            bool ret = false;
            current = 0;
            if (phase == PhaseSelection.ABC)
            {
                return false;
            }
            int phaseIndex = GetPhaseIndex(phase);
            if (phaseIndex >= 0)
            {
                var comm = SelectCommObj(phaseIndex);
                if (comm != null)
                {
                    // Queries "INQU {index}:STEP:LEVE:CC?" and parses the reply as a number.
                    ret = ReadValue(comm, TagHandlerDict[ChannelTag.CCSetCurrent], phaseIndex, out current);
                }
            }
            return ret;
        }

        /// <summary>
        /// Reads the phase shift in degrees that SetACLoadDegree configures; GetACLoadPFMode
        /// derives lead/lag from it.
        /// </summary>
        public bool GetACLoadDegree(PhaseSelection phase, out double degree)
        {
            bool ret = false;
            degree = 0;
            if (phase == PhaseSelection.ABC)
            {
                return false;
            }
            int phaseIndex = GetPhaseIndex(phase);
            if (phaseIndex >= 0)
            {
                // This and the later getters pass the enum to SelectCommObj, while the first two
                // pass the index; both overloads pick the same connection for A, B and C.
                var comm = SelectCommObj(phase);
                if (comm != null)
                {
                    ret = ReadDoubleValue(comm, $"INQU {phaseIndex}:STEP:WAVE:SHIFTDE ?", out degree);
                }
            }
            return ret;
        }

        /// <summary>
        /// Lead/lag is inferred from the sign of the configured shift; if the read fails, pfMode
        /// stays Lag and false is returned.
        /// </summary>
        public bool GetACLoadPFMode(PhaseSelection phase, out PFMode pfMode)
        {
            pfMode = PFMode.Lag;
            bool ret = GetACLoadDegree(phase, out double degree);
            if (ret)
            {
                // Positive degrees mean Lag; zero and negative mean Lead, so a shift of 0 reads
                // back as Lead and -26 as Lead.
                pfMode = degree > 0 ? PFMode.Lag : PFMode.Lead;
            }
            return ret;
        }

        /// <summary>
        /// Always reports limit off and failure; no device command is sent.
        /// </summary>
        public bool GetACLoadPhaseLimit(PhaseSelection phase, out bool limitOn)
        {
            limitOn = false;
            return false;
        }

        /// <summary>
        /// Returns the configured CP power level of one phase through the CPSetPower query.
        /// </summary>
        public bool GetACLoadPower(PhaseSelection phase, out double power)
        {
            bool ret = false;
            power = 0;
            if (phase == PhaseSelection.ABC)
            {
                return false;
            }
            int phaseIndex = GetPhaseIndex(phase);
            if (phaseIndex >= 0)
            {
                var comm = SelectCommObj(phase);
                if (comm != null)
                {
                    // The reply of "INQU {index}:STEP:LEVE:CP?" is parsed as a number; a
                    // non-numeric reply gives false.
                    ret = ReadValue(comm, TagHandlerDict[ChannelTag.CPSetPower], phaseIndex, out power);
                }
            }
            return ret;
        }

        /// <summary>
        /// Power factor is not read directly; it is derived from the crest factor, so the result is
        /// only 1 or 0.8.
        /// </summary>
        public bool GetACLoadPowerFactor(PhaseSelection phase, out double powerFactor)
        {
            powerFactor = 1;
            double crestFactor = 1.4;
            // The 1.4 start value is overwritten by the out parameter, which is 0 on failure;
            // powerFactor then stays 1 and false is returned.
            bool ret = GetACLoadCrestFactor(phase, out crestFactor);
            if (ret)
            {
                // Crest 2.1, 2 or 1.7 gives 0.8; crest 1.4 or below gives 1, so any crest factor
                // above 1.4 reads as 0.8.
                powerFactor = CalcPowerFactor(crestFactor);
            }
            return ret;
        }

        /// <summary>
        /// Returns the configured CR resistance level of one phase via "INQU
        /// {index}:STEP:LEVE:CR?".
        /// </summary>
        public bool GetACLoadResistance(PhaseSelection phase, out double resistance)
        {
            bool ret = false;
            resistance = 0;
            if (phase == PhaseSelection.ABC)
            {
                return false;
            }
            int phaseIndex = GetPhaseIndex(phase);
            if (phaseIndex >= 0)
            {
                var comm = SelectCommObj(phase);
                if (comm != null)
                {
                    ret = ReadValue(comm, TagHandlerDict[ChannelTag.CRSetResistance], phaseIndex, out resistance);
                }
            }
            return ret;
        }

        /// <summary>
        /// Combines the three phases into one status: it queries phases A, B and C in order, stops
        /// at the first failed query, and reports Off only when every phase answered 0.
        /// </summary>
        public bool GetACLoadStatus(out StatusMode status)
        {
            bool ret = true;
            status = StatusMode.On;
            int phaseCount = 3;
            int[] states = new int[phaseCount];
            // ret in the loop condition stops polling after the first failure, and the partial
            // states are then ignored.
            for (int i = 0; i < phaseCount && ret; i++)
            {
                var value = 0d;
                // Casting i to PhaseSelection relies on A, B and C having values 0, 1 and 2, which
                // matches GetPhaseIndex.
                var comm = SelectCommObj((PhaseSelection)i);
                if (comm != null)
                {
                    ret = ReadValue(comm, TagHandlerDict[ChannelTag.LoadState], i, out value);
                }
                else
                {
                    ret = false;
                }
                if (ret)
                {
                    states[i] = (int)value;
                }
            }
            if (ret)
            {
                // One phase reporting 1 is enough for On; for example, states 0, 1, 0 give On and
                // 0, 0, 0 give Off.
                status = states.All(s => s == 0) ? StatusMode.Off : StatusMode.On;
            }
            return ret;
        }

        /// <summary>
        /// Reads the mode keyword of one phase and maps it to the interface enum; on failure
        /// workMode keeps its default and false is returned.
        /// </summary>
        public bool GetACLoadWorkMode(PhaseSelection phase, out ACLoadWorkMode workMode)
        {
            bool ret = false;
            workMode = default(ACLoadWorkMode);
            if (phase == PhaseSelection.ABC)
            {
                return false;
            }
            int phaseIndex = GetPhaseIndex(phase);
            if (phaseIndex >= 0)
            {
                var value = 0d;
                var comm = SelectCommObj(phase);
                if (comm != null)
                {
                    ret = ReadValue(comm,  TagHandlerDict[ChannelTag.Mode], phaseIndex, out value);
                }
                
                if (ret)
                {
                    // ReadValue only succeeds for keywords in ModeDict, so value is 0, 1 or 2 here
                    // and one branch always matches.
                    if ((int)value == 0)
                        workMode = ACLoadWorkMode.CC;
                    else if ((int)value == 1)
                        workMode = ACLoadWorkMode.CR;
                    else if ((int)value == 2)
                        workMode = ACLoadWorkMode.CP;
                }
            }
            return ret;
        }

        /// <summary>
        /// Static driver identity; the values are returned as given and always with true.
        /// </summary>
        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[] { "Ainuo-AN2920X" };
            portNos = new ushort[] { 20108 };
            // Template whose {0} is left for the caller to fill with the device address.
            configUrl = "http://{0}";
            id = 40071;
            return true;
        }

        /// <summary>
        /// Checks that the connection answers the identity query with the expected model prefix; it
        /// returns no serial number and a fixed 2 s polling interval.
        /// </summary>
        public override bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            serialNo = "";
            // Days, hours, minutes, seconds constructor, so this is 2 seconds.
            interval = new TimeSpan(0, 0, 0, 2);
            fifoMode = false;
            timeCalib = false;
            var rb = "";
            var ret = SendAndRecvOneLine(comm, "*IDN?", out rb, _timeout);
            if (ret)
            {
                if (rb.StartsWith("AINUO AN2920"))
                {
                    // The serial number stays empty even on a match; only the model check affects
                    // the result.
                    serialNo = "";
                }
                else
                {
                    ret = false;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, $"Device type is error in AN2920X.ReadBasicInfo. Ret:{rb}");
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Send *IDN? command error in AN2920X.ReadBasicInfo.");
            }
            return ret;
        }

        /// <summary>
        /// Builds 33 channel descriptions, three per tag in ChannelTag order (A, B, C), then fixes
        /// types and units by offset. The offsets p+0, p+3, and so on equal tag value × 3, so they
        /// must change with the enum order.
        /// </summary>
        public override bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            channels = new List<ChannelInfo>();
            string[] phaseTags = new string[] { "_A", "_B", "_C" };
            for (int c = 0; c < (int)ChannelTag.ChannelCount; c++)
            {
                for (int p = 0; p < 3; p++)
                {
                    // Default for every channel: read-only Float32, 3 decimals, range 0 to 100,
                    // named like "MeasVoltage_B".
                    ChannelInfo info = new ChannelInfo
                    {
                        no = c * 3 + p,
                        tagNo = $"{(ChannelTag)c}{phaseTags[p]}",
                        tagComment = $"{(ChannelTag)c}{phaseTags[p]}",
                        decimalPoint = 3,
                        min = 0,
                        max = 100,
                        unit = "",
                        type = (int)DataType.Float32 | (int)TagPermission.Read
                    };
                    channels.Add(info);
                }
            }

            // The first three tags (Mode, ACDC, LoadState) carry table codes rather than
            // measurements, so they become integers; Mode and ACDC get max 3 and LoadState gets
            // max 2.
            for (int p = 0; p < 3; p++)
            {
                channels[p + 0].max = 3;
                channels[p + 0].type = (int)DataType.Uint32;
                channels[p + 0].decimalPoint = 0;

                channels[p + 3].max = 3;
                channels[p + 3].type = (int)DataType.Uint32;
                channels[p + 3].decimalPoint = 0;

                channels[p + 6].max = 2;
                channels[p + 6].type = (int)DataType.Uint32;
                channels[p + 6].decimalPoint = 0;

                // Units follow the tag order: MeasCurrent at 9, MeasVoltage at 12, MeasFrequence
                // at 15, MeasPower at 18 and MeasPowerFactor at 21, which is unitless.
                channels[p + 9].unit = "A";
                channels[p + 12].unit = "V";
                channels[p + 18].unit = "W";

                channels[p + 15].unit = "Hz";
                channels[p + 21].unit = "";

                // The set-level channels are CC current at 24, CR resistance at 27 and CP power at
                // 30.
                channels[p + 24].unit = "A";
                channels[p + 27].unit = "Ω";
                channels[p + 30].unit = "W";
            }

            // Adds Write only to tags whose handler has CanWrite; the current table has none, so
            // every channel stays read-only.
            for (int i = 0; i < 3 * (int)ChannelTag.ChannelCount; i++)
            {
                var info = channels[i];
                // i / 3 recovers the tag from the channel number, so channels 24 to 26 all map to
                // CCSetCurrent (8).
                if (TagHandlerDict.TryGetValue((ChannelTag)(i / 3), out var handlerInfo) && handlerInfo.CanWrite)
                {
                    info.type = (int)(info.type | (long)TagPermission.Write);
                }
            }

            return true;
        }

        /// <summary>
        /// Polls every tag on every phase and stores each value under key tag × 3 + phase, the
        /// numbering from ReadChannelInfo. The first failed read stops the poll and returns false,
        /// keeping the values read so far in dataDict.
        /// </summary>
        public override bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            bool ret = false;
            dataTime = DateTime.Now;
            dataDict = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;
            ret = true;
            for (int i = 0; i < (int)ChannelTag.ChannelCount && ret; i++)
            {
                // Tags without a handler entry are skipped, leaving their keys absent from
                // dataDict.
                if (TagHandlerDict.TryGetValue((ChannelTag)i, out var info))
                {
                    for (int phaseIndex = 0; phaseIndex < 3; phaseIndex++)
                    {
                        // The comm argument is replaced for each phase, so the caller's connection
                        // only decides nothing here; phase B and C values always come from the
                        // slave connections.
                        comm = SelectCommObj((PhaseSelection)phaseIndex);
                        if (ReadValue(comm, info, phaseIndex, out var ch))
                        {
                            // Each key holds a one-element list; a duplicate key would throw, but
                            // each tag and phase pair is visited once.
                            dataDict.Add(i * 3 + phaseIndex, new List<double> { ch });
                        }
                        else
                        {
                            // break leaves the phase loop, and ret false then ends the tag loop as
                            // well.
                            ret = false;
                            break;
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Sets the crest factor on one phase or, for ABC, on A, B and C in turn; the first failure
        /// stops the loop, so earlier phases keep the new value.
        /// </summary>
        public bool SetACLoadCrestFactor(PhaseSelection phase, double crestFactor)
        {
            bool ret = false;
            var phaseIndexes = GetPhaseIndexesForSet(phase);
            if (phaseIndexes != null)
            {
                ret = true;
                foreach (var phaseIndex in phaseIndexes)
                {
                    var comm = SelectCommObj((PhaseSelection)phaseIndex);
                    if (comm != null)
                    {
                        // The invariant format keeps a dot decimal separator in any culture, so
                        // 1.7 on phase B is sent as "CONF 1:STEP:WAVE:CREST 1.7".
                        ret = SendOneLine(comm, FormattableString.Invariant($"CONF {phaseIndex}:STEP:WAVE:CREST {crestFactor}"));
                    }
                    else
                    {
                        ret = false;
                    }

                    // Stops at the first phase that fails so the returned false reflects the first
                    // failure.
                    if (!ret)
                        break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Sets the CC current level through the CCSetCurrent template with four decimals; ABC
        /// writes all three phases and stops at the first failure.
        /// </summary>
        public bool SetACLoadCurrent(PhaseSelection phase, double current)
        {
            bool ret = false;
            var phaseIndexes = GetPhaseIndexesForSet(phase);
            if (phaseIndexes != null)
            {
                ret = true;
                foreach (var phaseIndex in phaseIndexes)
                {
                    var comm = SelectCommObj(phaseIndex);
                    if (comm != null)
                    {
                        // For phase C and 5 A this sends "CONF 2:STEP:LEVE:CC 5.0000".
                        ret = SendOneLine(comm, MakeConfigureCommand(ChannelTag.CCSetCurrent, phaseIndex, current.ToString("F4", CultureInfo.InvariantCulture)));
                    }
                    else
                    {
                        ret = false;
                    }

                    if (!ret)
                        break;
                }
            }

            return ret;
        }

        /// <summary>
        /// Sets the phase shift in whole degrees on the selected phases; values outside -90 to 90
        /// are logged and rejected before any phase is touched.
        /// </summary>
        public bool SetACLoadDegree(PhaseSelection phase, double degree)
        {
            bool ret = false;
            // The range is inclusive, so exactly ±90 is accepted.
            if (degree < -90 || degree > 90)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, $"SetACLoadDegree is out of range, degree: {degree}");
                return ret;
            }
            var phaseIndexes = GetPhaseIndexesForSet(phase);
            if (phaseIndexes != null)
            {
                ret = true;
                foreach (var phaseIndex in phaseIndexes)
                {
                    var comm = SelectCommObj(phaseIndex);
                    if (comm != null)
                    {
                        // F0 rounds to a whole number, so 26.4 is sent as "26"; the negative sign
                        // carries lead mode.
                        ret = SendOneLine(comm, $"CONF {phaseIndex}:STEP:WAVE:SHIFTDE {degree.ToString("F0")}");
                    }
                    else
                    {
                        ret = false;
                    }

                    if (!ret)
                        break;
                }
            }

            return ret;
        }

        /// <summary>
        /// Stores the lead/lag mode and re-applies the stored power factor with it. A factor of
        /// exactly 1 selects a sine wave; any other factor selects the crest wave, then sets the
        /// crest factor and a shift whose sign follows the mode.
        /// </summary>
        public bool SetACLoadPFMode(PhaseSelection phase, PFMode pfMode)
        {
            // Stored before any I/O, so a later SetACLoadPowerFactor uses this mode even if these
            // commands fail.
            _settingPFMode = pfMode;
            bool ret = false;
            // Exact equality: only a stored 1 selects sine, and 0.9999 still goes the crest-wave
            // way.
            if (_settingPowerFactor == 1)
            {
                ret = SetCCWaveType(phase, "sine");
            }
            else
            {
                ret = SetCCWaveType(phase, "crest");
                // For 0.75 and Lead this gives crest 2.1 and shift -26; the steps stop at the
                // first failure, leaving earlier ones applied.
                CalcCrestFactorAndDegree(_settingPowerFactor, out double crestFactor, out double degree);
                if (ret)
                    ret = SetACLoadCrestFactor(phase, crestFactor);
                if (ret)
                    ret = SetACLoadDegree(phase, _settingPFMode == PFMode.Lag ? degree : -degree);
            }

            return ret;
        }

        /// <summary>
        /// Stores the power factor and applies it with the stored lead/lag mode, using the same
        /// steps as SetACLoadPFMode.
        /// </summary>
        public bool SetACLoadPowerFactor(PhaseSelection phase, double powerFactor)
        {
            // Stored before sending, so SetACLoadPFMode re-applies this value later even if this
            // call fails.
            _settingPowerFactor = powerFactor;
            bool ret = false;
            if (_settingPowerFactor == 1)
            {
                ret = SetCCWaveType(phase, "sine");
            }
            else
            {
                ret = SetCCWaveType(phase, "crest");
                CalcCrestFactorAndDegree(_settingPowerFactor, out double crestFactor, out double degree);
                if (ret)
                    ret = SetACLoadCrestFactor(phase, crestFactor);
                if (ret)
                    ret = SetACLoadDegree(phase, _settingPFMode == PFMode.Lag ? degree : -degree);
            }
            return ret;
        }

        /// <summary>
        /// Always returns false and sends nothing.
        /// </summary>
        public bool SetACLoadPhaseLimit(PhaseSelection phase, bool limitOn)
        {
            return false;
        }

        /// <summary>
        /// Sets the CP power level with four decimals on the selected phases, stopping at the first
        /// failure.
        /// </summary>
        public bool SetACLoadPower(PhaseSelection phase, double power)
        {
            bool ret = false;
            var phaseIndexes = GetPhaseIndexesForSet(phase);
            if (phaseIndexes != null)
            {
                ret = true;
                foreach (var phaseIndex in phaseIndexes)
                {
                    var comm = SelectCommObj(phaseIndex);
                    if (comm != null)
                    {
                        // For phase A and 100 W this sends "CONF 0:STEP:LEVE:CP 100.0000".
                        ret = SendOneLine(comm,MakeConfigureCommand(ChannelTag.CPSetPower, phaseIndex, power.ToString("F4", CultureInfo.InvariantCulture)));
                    }
                    else
                    {
                        ret = false;
                    }

                    if (!ret)
                        break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Sets the CR resistance level with four decimals on the selected phases, stopping at the
        /// first failure.
        /// </summary>
        public bool SetACLoadResistance(PhaseSelection phase, double resistance)
        {
            bool ret = false;
            var phaseIndexes = GetPhaseIndexesForSet(phase);
            if (phaseIndexes != null)
            {
                ret = true;
                foreach (var phaseIndex in phaseIndexes)
                {
                    var comm = SelectCommObj(phaseIndex);
                    if (comm != null)
                    {
                        ret = SendOneLine(comm, MakeConfigureCommand(ChannelTag.CRSetResistance, phaseIndex, resistance.ToString("F4", CultureInfo.InvariantCulture)));
                    }
                    else
                    {
                        ret = false;
                    }

                    if (!ret)
                        break;
                }
            }

            return ret;
        }

        /// <summary>
        /// Switches the whole load with one command on phase A's connection, waits 500 ms, reads
        /// the combined status of all phases and, if it differs, sends the command once more. The
        /// retry's send result is returned without another read-back.
        /// </summary>
        public bool SetACLoadStatus(StatusMode status)
        {
            bool ret = true;
            // The on/off command has no phase index, so it is sent on phase A only and the
            // combined status is checked afterwards.
            var comm = SelectCommObj(PhaseSelection.A);
            // Sent as "LOAD:on" or "LOAD:off"; any status other than On sends off.
            var cmd = $"LOAD:" + (status == StatusMode.On ? "on" : "off");
            if (comm != null)
            {
                ret = SendOneLine(comm, cmd);
            }
            else
            {
                ret = false;
            }
            if (ret)
            {
                // The pause gives the load time to change before the status is read back; reading
                // at once could see the old state and trigger a needless resend.
                System.Threading.Thread.Sleep(500);
                // GetACLoadStatus reports On if any phase is on, so turning off is confirmed only
                // when all three report 0.
                ret = GetACLoadStatus(out StatusMode getStatus);
                if (ret && getStatus != status)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, $"Read back ACLoad status is not desired, desired: {status}, going to set it again.");
                    // comm cannot be null on this path, because ret would already be false; the
                    // check keeps the retry self-contained.
                    if (comm != null)
                    {
                        ret = SendOneLine(comm, cmd);
                    }
                    else
                    {
                        ret = false;
                    }
                    System.Threading.Thread.Sleep(500);

                }
                else if (!ret)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, $"Read back ACLoad status failed.");
                }
            }
            return ret;
        }

        /// <summary>
        /// Maps the requested mode to a keyword and sets it on the selected phases; range modes are
        /// sent as plain CC or CP, and modes absent from the table are logged and return false.
        /// </summary>
        public bool SetACLoadWorkMode(PhaseSelection phase, ACLoadWorkMode workMode)
        {
            bool ret = false;
            var phaseIndexes = GetPhaseIndexesForSet(phase);
            if (phaseIndexes != null)
            {
                string cmd = "CC";
                // The "CC" start value of cmd is overwritten by TryGetValue, so it has no effect.
                var dict = new Dictionary<ACLoadWorkMode, string>
                {
                    { ACLoadWorkMode.CC, "CC" },
                    { ACLoadWorkMode.CR, "CR" },
                    { ACLoadWorkMode.CP, "CP" },
                    { ACLoadWorkMode.RangeCC, "CC" },   // ****range cc mode cmd is not accurate.
                    { ACLoadWorkMode.RangeCP, "CP" }    // ****range cp mode cmd is not accurate.
                };
                if (dict.TryGetValue(workMode, out cmd))
                {
                    ret = true;
                    foreach (var phaseIndex in phaseIndexes)
                    {
                        var comm = SelectCommObj(phaseIndex);
                        if (comm != null)
                        {
                            // MakeConfigureCommand turns the Mode query template into, for
                            // example, "CONF 1:STEP:STATE:MODE CP" for phase B.
                            ret = SendOneLine(comm, MakeConfigureCommand(ChannelTag.Mode, phaseIndex, cmd));
                        }
                        else
                        {
                            ret = false;
                        }
                        if (!ret)
                            break;
                    }
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, $"Unsupport ACLoadWorkMode: {workMode}.");
                }
            }

            return ret;
        }

        /// <summary>
        /// Sends the wave-type keyword ("sine" or "crest") to the selected phases, stopping at the
        /// first failure; the power-factor setters call it before setting crest and shift.
        /// </summary>
        private bool SetCCWaveType(PhaseSelection phase, string waveType)
        {
            bool ret = false;
            var phaseIndexes = GetPhaseIndexesForSet(phase);
            if (phaseIndexes != null)
            {
                ret = true;
                foreach (var phaseIndex in phaseIndexes)
                {
                    var comm = SelectCommObj(phaseIndex);
                    if (comm != null)
                    {
                        // The keyword is sent as given, so callers decide its case.
                        ret = SendOneLine(comm, $"CONF {phaseIndex}:STEP:WAVE:TYP {waveType}");
                    }
                    else
                    {
                        ret = false;
                    }

                    if (!ret)
                        break;
                }
            }

            return ret;
        }

        /// <summary>
        /// A connection with no recorded send returns 0, which is treated as long ago relative to
        /// the stopwatch.
        /// </summary>
        private long GetLastCommandTick(IComm comm)
        {
            if (!_lastCommandTimeTickDict.TryGetValue(comm, out long ret))
            {
                ret = 0;
            }
            return ret;
        }

        /// <summary>
        /// Overwrites the entry, so only the most recent send per connection is kept.
        /// </summary>
        private void UpdateLastCommandTick(IComm comm, long tick)
        {
            _lastCommandTimeTickDict[comm] = tick;
        }

        /// <summary>
        /// Holds a command back until a minimum gap has passed since the last command on the same
        /// connection. It polls at most 10 times with 20 ms sleeps, so after about 200 ms it
        /// returns and the caller sends anyway.
        /// </summary>
        private void WaitForCommandDelay(IComm comm)
        {
            // The gap is in Stopwatch ticks, so its length in time depends on Stopwatch.Frequency.
            long delayTick = 2000000;
            for (int i = 0; i < 10; i++)
            {
                // Each connection is timed separately, so commands to phases A, B and C are not
                // delayed by each other.
                if (_stopwatch.ElapsedTicks - GetLastCommandTick(comm) >= delayTick)
                    break;
                System.Threading.Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Records the send time for the next WaitForCommandDelay on this connection.
        /// </summary>
        private void UpdateLastCommandTime(IComm comm)
        {
            UpdateLastCommandTick(comm, _stopwatch.ElapsedTicks);
        }

        /// <summary>
        /// A maps to _comm, B to _slave1 and C to _slave2; ABC and other values give null, and so
        /// does a connection that is not open.
        /// </summary>
        private IComm SelectCommObj(PhaseSelection phaseSelection)
        {
            IComm ret = null;
            switch (phaseSelection)
            {
                case PhaseSelection.A:
                    ret = _comm;
                    break;
                case PhaseSelection.B:
                    ret = _slave1;
                    break;
                case PhaseSelection.C:
                    ret = _slave2;
                    break;
                default:
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Index overload used by the setters; an index outside 0 to 2 gives null, and valid ones
        /// go through the enum overload by cast.
        /// </summary>
        private IComm SelectCommObj(int phaseIndex)
        {
            IComm ret = null;
            if (phaseIndex >= 0 && phaseIndex < 3)
            {
                ret = SelectCommObj((PhaseSelection)phaseIndex);
            }
            return ret;
        }

        /// <summary>
        /// Reads up to the newline terminator into the shared buffer and strips the last two bytes
        /// as CRLF; with two or fewer bytes, response is empty but ret is returned as Receive gave
        /// it.
        /// </summary>
        private bool ReceiveLine(IComm comm, out string response, int timeout)
        {
            int recvLen = 0;
            // recvLen starts at 0 and is filled in by Receive with the byte count; the '\n' array
            // is passed as the end marker.
            bool ret = comm.Receive(_recvBuffer, ref recvLen, timeout, new byte[] { (byte)'\n' });
            // For "1.234\r\n" (7 bytes) the response becomes "1.234"; a bare "\r\n" gives an empty
            // string.
            if (ret && recvLen > 2)
            {
                response = Encoding.UTF8.GetString(_recvBuffer, 0, recvLen);
                // Assumes the line ends in CRLF; a reply ending in a bare "\n" would lose its last
                // data character.
                response = response.Substring(0, response.Length - 2);   // remove \r\n
                return ret;
            }
            // An empty or failed read still gives a non-null response, so callers can parse it
            // without a null check.
            response = "";
            return ret;
        }

        /// <summary>
        /// Fire-and-forget send: it appends CRLF, waits for the per-connection gap, sends, and
        /// records the time whether or not the send succeeded.
        /// </summary>
        private bool SendOneLine(IComm comm, string command)
        {
            command += "\r\n";
            // ASCII encoding replaces any non-ASCII character with '?', so command text must stay
            // ASCII.
            var cmd = Encoding.ASCII.GetBytes(command);
            WaitForCommandDelay(comm);
            bool ret = comm.Send(cmd, cmd.Length);
            // Updated even on a failed send, so a retry still waits the full gap.
            UpdateLastCommandTime(comm);
            return ret;
        }

        /// <summary>
        /// Query exchange: it waits for the gap, sends, reads one reply line only when the send
        /// succeeded, then records the time, so the next gap is counted from the end of the reply.
        /// </summary>
        private bool SendAndRecvOneLine(IComm comm, string command, out string response, int timeout)
        {
            response = "";
            command += "\r\n";
            var cmd = Encoding.ASCII.GetBytes(command);
            WaitForCommandDelay(comm);
            bool ret = comm.Send(cmd, cmd.Length);
            if (ret)
            {
                ret = ReceiveLine(comm, out response, timeout);
            }
            // Recorded after the receive so the gap also covers a slow reply.
            UpdateLastCommandTime(comm);
            return ret;
        }

        /// <summary>
        /// Runs a literal query and parses the reply with the invariant culture; a null connection,
        /// failed exchange or non-numeric reply gives false with value 0.
        /// </summary>
        private bool ReadDoubleValue(IComm comm, string command, out double value)
        {
            bool ret = false;
            value = 0;
            if (comm != null)
            {
                ret = SendAndRecvOneLine(comm, command, out string response, _timeout);
                if (ret)
                {
                    // Thousands separators are allowed, so "1,234.5" parses to 1234.5.
                    ret = double.TryParse(response, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value);
                }
            }

            return ret;
        }

        /// <summary>
        /// Generic tag reader: it fills the phase index into the tag's template, appends "?", and
        /// decodes the reply by value type into a double. Exceptions from formatting or I/O are
        /// logged with the connection's address and turned into false.
        /// </summary>
        private bool ReadValue(IComm comm, TagHandleInfo tagHandleInfo, int devChannelNo, out double val)
        {
            bool ret = false;
            val = 0;
            string cmd = "";
            try
            {
                // Action tags are not queried; they read as 0 and succeed.
                if (!tagHandleInfo.IsAction)
                {
                    // For LoadState on phase B this sends "INQU 1:STARt?".
                    cmd = string.Format(tagHandleInfo.CommandLine, devChannelNo) + "?";
                    ret = SendAndRecvOneLine(comm, cmd, out string response, _timeout);
                    if (ret)
                    {
                        if (tagHandleInfo.ValueType == TagValueType.Number)
                        {
                            ret = double.TryParse(response, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out val);
                        }
                        else if (tagHandleInfo.ValueType == TagValueType.String)    // keyword value
                        {
                            // Keeps only uppercase letters before the lookup, so "CR mode" becomes
                            // "CR" and maps to 1; a lowercase reply becomes empty and fails.
                            response = new string(response.Where(c => char.IsUpper(c)).ToArray());
                            // A keyword missing from the table, or a tag without a table, gives
                            // false with val 0.
                            ret = tagHandleInfo.StringValueTransDict != null && tagHandleInfo.StringValueTransDict.ContainsKey(response);
                            if (ret)
                            {
                                val = tagHandleInfo.StringValueTransDict[response];
                            }
                        }
                        else if (tagHandleInfo.ValueType == TagValueType.Bool)
                        {
                            // Accepts exactly "1" or "ON" and "0" or "OFF"; anything else is
                            // logged and returns false.
                            if (response == "1" || response == "ON")
                            {
                                val = 1;
                            }
                            else if (response == "0" || response == "OFF")
                            {
                                val = 0;
                            }
                            else
                            {
                                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, $"Unexpect bool value: {response}, command: {cmd}.");
                                ret = false;
                            }
                        }
                    }
                }
                else
                {
                    // val is already 0; the assignment keeps the action result explicit.
                    val = 0;
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                // The address is read inside the handler, so the log shows which phase's
                // connection failed.
                string commInfo = comm.GetDisplayAddress();
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, $"{commInfo} comm failed, cmd: {cmd}.");
                LogWriter.Instance.WriteToLog(ex);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Only A, B and C have an index; ABC and any other value give -1, which callers treat as
        /// not readable.
        /// </summary>
        private int GetPhaseIndex(PhaseSelection phaseSelection)
        {
            int ret = -1;
            if (phaseSelection == PhaseSelection.A)
            {
                ret = 0;
            }
            else if (phaseSelection == PhaseSelection.B)
            {
                ret = 1;
            }
            else if (phaseSelection == PhaseSelection.C)
            {
                ret = 2;
            }
            return ret;
        }

        /// <summary>
        /// For setters: ABC expands to all three indexes in order A, B, C, a single phase gives one
        /// index, and anything else gives null so the setter returns false.
        /// </summary>
        private int[] GetPhaseIndexesForSet(PhaseSelection phase)
        {
            int[] ret = null;
            if (phase == PhaseSelection.ABC)
            {
                ret = new int[] { 0, 1, 2 };
            }
            else
            {
                int phaseIndex = GetPhaseIndex(phase);
                if (phaseIndex >= 0)
                {
                    ret = new int[] { phaseIndex };
                }
            }
            return ret;
        }

        /// <summary>
        /// Builds a configure command from a tag's query template: INQU templates become CONF with
        /// the value appended, for example "CONF 0:STEP:LEVE:CR 12.5000" for CR on phase A.
        /// </summary>
        private string MakeConfigureCommand(ChannelTag tag, int phaseIndex, string cfgParam)
        {
            string cmd = "";
            cmd = string.Format(TagHandlerDict[tag].CommandLine, phaseIndex);
            // Templates that do not start with INQU, such as the MEAS ones, are returned with only
            // the index filled in and without the value.
            if (cmd.StartsWith("INQU"))
            {
                cmd = cmd.Replace("INQU", "CONF");
                cmd += " " + cfgParam;
            }
            return cmd;
        }

        /// <summary>
        /// Maps a power factor to a crest factor and phase shift by a fixed table, not a formula; a
        /// factor of 1 or more gives 1.4 and 0.
        /// </summary>
        private void CalcCrestFactorAndDegree(double powerFactor, out double crestFactor, out double degree)
        {
            crestFactor = 1.4;
            degree = 0;
            if (powerFactor < 1)
            {
                // Exact double equality: only values that are exactly 0.75 or 0.95 hit these rows.
                if (powerFactor == 0.75)
                {
                    crestFactor = 2.1;
                    degree = 26;
                }
                else if (powerFactor == 0.95)
                {
                    crestFactor = 1.7;
                    degree = 7;


                }
                else
                {
                    // Every other factor below 1, such as 0.8 or 0.5, gets crest 2 and shift 3.
                    crestFactor = 2;
                    degree = 3;
                }
            }
        }

        /// <summary>
        /// Inverse of the crest table in one step: above 1.4 gives 0.8, otherwise 1, so 1.7 gives
        /// 0.8 and 1.4 gives 1.
        /// </summary>
        private double CalcPowerFactor(double crestFactor)
        {
            double ret = 1;
            if (crestFactor > 1.4)
            {
                ret = 0.8;
            }
            return ret;
        }

        /// <summary>
        /// Computes the shift angle whose cosine is the power factor, negated for Lead; factors
        /// outside 0 to 1 are logged and give false with degree 0.
        /// </summary>
        private bool CalcPhaseDegree(PFMode pfMode, double powerFactor, out double degree)
        {
            bool ret = false;
            degree = 0;
            if (powerFactor >= 0 && powerFactor <= 1)
            {
                // Converts arccos from radians to degrees: 0.5 gives 60, 1 gives 0 and 0 gives 90.
                degree = Math.Acos(powerFactor) / Math.PI * 180;
                if (pfMode == PFMode.Lead)
                    degree = -degree;
                ret = true;
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, $"Invalid power factor value setting: {powerFactor}.");
            }

            return ret;
        }

        /// <summary>
        /// Sends fixed setup commands to one connection with its phase index, but only when the
        /// combined status of all three phases is Off. It sleeps 100 ms after each command and
        /// stops at the first failed send.
        /// </summary>
        private void InitDeviceConfig(IComm comm, int phaseIndex)
        {
            // The status check reads all phases, so a failure on any phase skips the setup of this
            // one; a null connection also ends up in the status-failure log.
            if (comm != null && GetACLoadStatus(out StatusMode statusMode))
            {
                // Skipping while the load is on keeps setup from changing the configuration of a
                // running load.
                if (statusMode == StatusMode.Off)
                {
                    List<string> cmds = new List<string>();
                    // The {0} in each command takes the phase index, so the same list serves all
                    // three connections.
                    cmds.Add("CONF {0}:GROUP:GTESTE OFF");
                    cmds.Add("CONF {0}:STEP:STEPN 49");
                    cmds.Add("CONF {0}:STEP:SEQ:ONOFF OFF");
                    cmds.Add("CONF {0}:STEP:STATE:STADYN STATIC");
                    cmds.Add("CONF {0}:STEP:WAVE:TYP SINE");
                    foreach (var cmd in cmds)
                    {
                        var actualCmd = string.Format(cmd, phaseIndex);
                        bool ret = SendOneLine(comm, actualCmd);
                        // The pause is added on top of the per-connection gap in SendOneLine.
                        System.Threading.Thread.Sleep(100);
                        if (!ret)
                        {
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Error, $"Send command: {cmd} failed.");
                            break;
                        }
                    }

                }
                else
                {
                    // Logged at error level, although the connect itself still succeeds.
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "AC load status is On, skip the init configs.");
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Get AC load status failed in InitDeviceConfig(). ");
            }
        }
    }
}
