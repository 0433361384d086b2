/*
 * Drives a three-phase AC power source over a text command link, exposing its status and
 * measurements as numbered channels and its setpoints through get and set methods. ReadChannelInfo
 * and ReadData both walk the ChannelTag values 0 to 23 in order, so a channel's number is also its
 * index in the returned list and its key in the data dictionary. The getters and setters that talk
 * to the device build a command string and pass it to ReadDoubleValue or SendCommand on _comm,
 * returning false when _comm is null. All-phase requests are split into separate commands for
 * phases A, B and C. StartExecuteSequence needs the device to already be in list mode, then
 * checks, uploads and starts a step sequence.
 */
using MelviRix.Data.Core;
using MelviRix.DriverEx;
using MelviRix.Log;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelviRix.Driver
{
    public class ZGX15TACPower : ZGX15Common, IDevTACPower
    {
        /// <summary>
        /// The values double as channel numbers and as list indices, so they must stay contiguous
        /// from 0 with ChannelCount last; ChannelCount is a count, not a channel, and has no
        /// handler entry.
        /// </summary>
        private enum ChannelTag
        {
            PowerSts = 0,
            OutputSts = 1,
            HasFault = 2,
            IsReady = 3,
            MeasUrmsA = 4,
            MeasUrmsB = 5,
            MeasUrmsC = 6,
            MeasIrmsA = 7,
            MeasIrmsB = 8,
            MeasIrmsC = 9,
            MeasPA = 10,
            MeasPB = 11,
            MeasPC = 12,
            MeasFreqA = 13,
            MeasFreqB = 14,
            MeasFreqC = 15,
            MeasVDCA = 16,
            MeasVDCB = 17,
            MeasVDCC = 18,
            MeasIDCA = 19,
            MeasIDCB = 20,
            MeasIDCC = 21,
            MeasOutP = 22,
            MeasOutQ = 23,
            ChannelCount = 24
        }

        /// <summary>
        /// Maps each channel to its value type and device read command. ReadData reads only tags
        /// that have an entry here, and ReadChannelInfo marks a channel as a setpoint when its
        /// entry reports CanWrite; every entry here sets only readCmd.
        /// </summary>
        private readonly Dictionary<ChannelTag, TagHandleInfo<ChannelTag>> TagHandlerDict = new Dictionary<ChannelTag, TagHandleInfo<ChannelTag>>()
        {
            {
                ChannelTag.PowerSts,
                new TagHandleInfo<ChannelTag>(ChannelTag.PowerSts,TagValueType.Bool, readCmd:"STAT:POWER")
            },
            {
                ChannelTag.OutputSts,
                new TagHandleInfo<ChannelTag>(ChannelTag.OutputSts, TagValueType.Bool, readCmd:"STAT:OUTPUT")
            },
            {
                ChannelTag.HasFault,
                new TagHandleInfo<ChannelTag>(ChannelTag.HasFault, TagValueType.Bool, readCmd:"STAT:FAULT")
            },
            {
                ChannelTag.IsReady,
                new TagHandleInfo<ChannelTag>(ChannelTag.IsReady, TagValueType.Bool, readCmd:"STAT:READY")
            },
            {
                ChannelTag.MeasUrmsA,
                new TagHandleInfo<ChannelTag>(ChannelTag.MeasUrmsA,TagValueType.Number, readCmd:"MEAS:UA")
            },
            {
                ChannelTag.MeasUrmsB,
                new TagHandleInfo<ChannelTag>(ChannelTag.MeasUrmsB,TagValueType.Number, readCmd:"MEAS:UB")
            },
            {
                ChannelTag.MeasUrmsC,
                new TagHandleInfo<ChannelTag>(ChannelTag.MeasUrmsC, TagValueType.Number, readCmd:"MEAS:UC")
            },
            {
                ChannelTag.MeasIrmsA,
                new TagHandleInfo<ChannelTag>(ChannelTag.MeasIrmsA,TagValueType.Number, readCmd:"MEAS:IA")
            },
            {
                ChannelTag.MeasIrmsB,
                new TagHandleInfo<ChannelTag>(ChannelTag.MeasIrmsB,TagValueType.Number, readCmd:"MEAS:IB")
            },
            {
                ChannelTag.MeasIrmsC,
                new TagHandleInfo<ChannelTag>(ChannelTag.MeasIrmsC, TagValueType.Number, readCmd:"MEAS:IC")
            },
            {
                ChannelTag.MeasPA,
                new TagHandleInfo<ChannelTag>(ChannelTag.MeasPA, TagValueType.Number, readCmd:"MEAS:PA")
            },
            {
                ChannelTag.MeasPB,
                new TagHandleInfo<ChannelTag>(ChannelTag.MeasPB, TagValueType.Number, readCmd:"MEAS:PB")
            },
            {
                ChannelTag.MeasPC,
                new TagHandleInfo<ChannelTag>(ChannelTag.MeasPC, TagValueType.Number, readCmd:"MEAS:PC")
            },
            {
                ChannelTag.MeasFreqA,
                new TagHandleInfo<ChannelTag>(ChannelTag.MeasFreqA, TagValueType.Number, readCmd:"MEAS:FREQA")
            },
            {
                ChannelTag.MeasFreqB,
                new TagHandleInfo<ChannelTag>(ChannelTag.MeasFreqB, TagValueType.Number, readCmd:"MEAS:FREQB")
            },
            {
                ChannelTag.MeasFreqC,
                new TagHandleInfo<ChannelTag>(ChannelTag.MeasFreqC, TagValueType.Number, readCmd:"MEAS:FREQC")
            },
            {
                ChannelTag.MeasVDCA,
                new TagHandleInfo<ChannelTag>(ChannelTag.MeasVDCA, TagValueType.Number, readCmd:"MEAS:VDCA")
            },
            {
                ChannelTag.MeasVDCB,
                new TagHandleInfo<ChannelTag>(ChannelTag.MeasVDCB, TagValueType.Number, readCmd:"MEAS:VDCB")
            },
            {
                ChannelTag.MeasVDCC,
                new TagHandleInfo<ChannelTag>(ChannelTag.MeasVDCC, TagValueType.Number, readCmd:"MEAS:VDCC")
            },
            {
                ChannelTag.MeasIDCA,
                new TagHandleInfo<ChannelTag>(ChannelTag.MeasIDCA, TagValueType.Number, readCmd:"MEAS:IDCA")
            },
            {
                ChannelTag.MeasIDCB,
                new TagHandleInfo<ChannelTag>(ChannelTag.MeasIDCB, TagValueType.Number, readCmd:"MEAS:IDCB")
            },
            {
                ChannelTag.MeasIDCC,
                new TagHandleInfo<ChannelTag>(ChannelTag.MeasIDCC, TagValueType.Number, readCmd:"MEAS:IDCC")
            },
            {
                ChannelTag.MeasOutP,
                new TagHandleInfo<ChannelTag>(ChannelTag.MeasOutP, TagValueType.Number, readCmd:"MEAS:OUTP")
            },
            {
                ChannelTag.MeasOutQ,
                new TagHandleInfo<ChannelTag>(ChannelTag.MeasOutQ, TagValueType.Number, readCmd:"MEAS:OUTQ")
            }
        };

        /// <summary>
        /// Returns fixed identification values without any device I/O and always succeeds;
        /// configUrl is a composite format string whose {0} the caller fills in.
        /// </summary>
        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[]{ "PritaTia-ZGX15TAC" };
            portNos = new ushort[] { 1024 };
            configUrl = "http://{0}";
            id = 40068;
            return true;
        }

        /// <summary>
        /// Builds one descriptor per tag in enum order from shared defaults (3 decimals, range 0 to
        /// 100, no unit, virtual type), then overrides them group by group; comm is not used.
        /// </summary>
        public override bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            channels = new List<ChannelInfo>();
            for (var i = 0; i < (int)ChannelTag.ChannelCount; i++)
            {
                var info = new ChannelInfo()
                {
                    no = i,
                    tagNo = ((ChannelTag)i).ToString(),
                    tagComment = ((ChannelTag)i).ToString(),
                    decimalPoint = 3,
                    min = 0,
                    max = 100,
                    unit = "",
                    type = (int)MelviRix.Data.Core.ChannelType.Virtual
                };
                channels.Add(info);
            }

            // Indexing by (int)tag is valid only because the list was filled in enum order. The
            // four status flags become boolean channels with no decimals.
            channels[(int)ChannelTag.PowerSts].max = 2;
            channels[(int)ChannelTag.PowerSts].type = (int)ChannelType.BoolType;
            channels[(int)ChannelTag.PowerSts].decimalPoint = 0;
            channels[(int)ChannelTag.OutputSts].max = 2;
            channels[(int)ChannelTag.OutputSts].type = (int)ChannelType.BoolType;
            channels[(int)ChannelTag.OutputSts].decimalPoint = 0;
            channels[(int)ChannelTag.HasFault].max = 2;
            channels[(int)ChannelTag.HasFault].type = (int)ChannelType.BoolType;
            channels[(int)ChannelTag.HasFault].decimalPoint = 0;
            channels[(int)ChannelTag.IsReady].max = 2;
            channels[(int)ChannelTag.IsReady].type = (int)ChannelType.BoolType;
            channels[(int)ChannelTag.IsReady].decimalPoint = 0;

            // Each group below covers phases A, B and C. The current, power and output-power
            // groups keep the default max of 100 but gain units and their own decimal counts.
            foreach (var voltagechn in new[] { ChannelTag.MeasUrmsA, ChannelTag.MeasUrmsB, ChannelTag.MeasUrmsC })
            {
                channels[(int)voltagechn].max = 600;
                channels[(int)voltagechn].decimalPoint = 2;
                channels[(int)voltagechn].unit = "V";
            }
            foreach (var currentchn in new[] { ChannelTag.MeasIrmsA, ChannelTag.MeasIrmsB, ChannelTag.MeasIrmsC })
            {
                channels[(int)currentchn].max = 100;
                channels[(int)currentchn].decimalPoint = 2;
                channels[(int)currentchn].unit = "A";
            }
            foreach (var powerchn in new[] { ChannelTag.MeasPA, ChannelTag.MeasPB, ChannelTag.MeasPC })
            {
                channels[(int)powerchn].max = 100;
                channels[(int)powerchn].decimalPoint = 3;
                channels[(int)powerchn].unit = "kW";
            }
            foreach (var freqchn in new[] { ChannelTag.MeasFreqA, ChannelTag.MeasFreqB, ChannelTag.MeasFreqC })
            {
                channels[(int)freqchn].max = 500;
                channels[(int)freqchn].decimalPoint = 2;
                channels[(int)freqchn].unit = "Hz";
            }
            foreach (var dcvoltagechn in new[] { ChannelTag.MeasVDCA, ChannelTag.MeasVDCB, ChannelTag.MeasVDCC })
            {
                channels[(int)dcvoltagechn].max = 600;
                channels[(int)dcvoltagechn].decimalPoint = 2;
                channels[(int)dcvoltagechn].unit = "V";
            }
            foreach (var dccurrentchn in new[] { ChannelTag.MeasIDCA, ChannelTag.MeasIDCB, ChannelTag.MeasIDCC })
            {
                channels[(int)dccurrentchn].max = 100;
                channels[(int)dccurrentchn].decimalPoint = 2;
                channels[(int)dccurrentchn].unit = "A";
            }

            channels[(int)ChannelTag.MeasOutP].max = 100;
            channels[(int)ChannelTag.MeasOutP].decimalPoint = 3;
            channels[(int)ChannelTag.MeasOutP].unit = "kW";
            channels[(int)ChannelTag.MeasOutQ].max = 100;
            channels[(int)ChannelTag.MeasOutQ].decimalPoint = 3;
            channels[(int)ChannelTag.MeasOutQ].unit = "kVar";

            // The type field is a bit set, so OR-ing in SetPoint keeps the Bool or Virtual bit and
            // adds the writable flag. The result is then narrowed back to int. The change sticks
            // because the indexer returns the object already stored in the list.
            for (var i = 0; i < (int)ChannelTag.ChannelCount; i++)
            {
                var currChn = channels[i];
                if (TagHandlerDict.TryGetValue((ChannelTag)i, out var hdl) && hdl.CanWrite)
                {
                    currChn.type = (int)(currChn.type | (long)ChannelType.SetPoint);
                }
            }
            return true;
        }

        /// <summary>
        /// Polls every handled channel once, in channel order, through ReadValue. configChanged and
        /// sessionChanged are always false.
        /// </summary>
        public override bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict
            , out bool configChanged, out bool sessionChanged)
        {
            bool bret = false;
            // The timestamp is taken before any read, so it marks the start of the poll rather
            // than its end.
            dataTime = DateTime.Now;
            dataDict = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;
            bret = true;
            for (int i = 0; i < (int)ChannelTag.ChannelCount; i++)
            {
                if (TagHandlerDict.TryGetValue((ChannelTag)i, out var handler))
                {
                    if (ReadValue(comm, handler, out var value))
                    {
                        // Each channel yields a one-element list keyed by its channel number; for
                        // example, MeasUrmsB reading 230.1 gives key 5 mapped to [230.1].
                        dataDict.Add(i, new List<double> { value });
                    }
                    else
                    {
                        // Stops at the first failed read. The method then returns false, while
                        // dataDict keeps the channels read before the failure.
                        bret = false;
                        break;
                    }
                }
            }
            return bret;
        }

        /// <summary>
        /// The phase argument is ignored, because one frequency setting serves all phases. With no
        /// link the method returns false and frequency stays 0.
        /// </summary>
        public bool GetPowerACFrequency(PhaseSelection phase, out double frequency)
        {
            frequency = 0;
            return _comm != null && ReadDoubleValue(_comm, "ACSET:FREQ?", out frequency);
        }

        public bool GetPowerACPhaseDegree(PhaseSelection phase, out double degree)
        {
            degree = 0;
            bool bret = false;
            if (phase != PhaseSelection.PhaseABC)
            {
                // The phase value is appended to the command through its enum name.
                bret = _comm != null && ReadDoubleValue(_comm, $"ACSET:PHASE{phase}?", out degree);
                if (bret)
                {
                    // The device's sign convention is the opposite of the caller's.
                    // SetPowerACPhaseDegree negates before sending, so setting 120 sends -120, and
                    // reading back -120 returns 120.
                    degree = 0 - degree;
                }
            }
            else
            {
                // All-phase reads are not supported; the call is only logged and returns false
                // with degree 0.
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Don't support get phase degree for All phase.");
            }
            return bret;
        }

        public bool GetPowerACVoltage(PhaseSelection phase, out double voltage)
        {
            voltage = 0;
            bool bret = false;
            if (phase != PhaseSelection.PhaseABC)
            {
                bret = _comm != null && ReadDoubleValue(_comm, $"ACSET:U{phase}?", out voltage);
            }
            else
            {
                double va = 0, vb = 0, vc = 0;
                // Because of &&, reading stops at the first failure, and the phases not yet read
                // keep 0.
                bret = _comm != null && ReadDoubleValue(_comm, $"ACSET:UA?", out va)
                    && ReadDoubleValue(_comm, $"ACSET:UB?", out vb)
                    && ReadDoubleValue(_comm, $"ACSET:UC?", out vc);
                // Uses exact double equality, so 230.0, 230.0 and 230.1 are rejected. A failed
                // read also lands in the else branch. In both cases voltage stays 0 and the
                // warning shows the values read so far.
                if (bret && va == vb && vb == vc)
                {
                    voltage = va;
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, $"Voltage is not same for each phase, A: {va}, B: {vb}, C: {vc}.");
                    bret = false;
                }
            }
            return bret;
        }

        /// <summary>
        /// Follows the same per-phase and all-phase pattern as GetPowerACVoltage, using the
        /// current-limit commands.
        /// </summary>
        public bool GetPowerCurrentLimit(PhaseSelection phase, out double current)
        {
            current = 0;
            bool bret = false;
            if (phase != PhaseSelection.PhaseABC)
            {
                bret = _comm != null && ReadDoubleValue(_comm, $"ACSET:ILIM{phase}?", out current);
            }
            else
            {
                double vaa = 0, vb = 0, vc = 0;
                bret = _comm != null && ReadDoubleValue(_comm, $"ACSET:ILIMA?", out vaa)
                    && ReadDoubleValue(_comm, $"ACSET:ILIMB?", out vb)
                    && ReadDoubleValue(_comm, $"ACSET:ILIMC?", out vc);
                if (bret && vaa == vb && vb == vc)
                {
                    current = vaa;
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, $"Current limit is not same for each phase, A: {vaa}, B: {vb}, C: {vc}.");
                    bret = false;
                }
            }
            return bret;
        }

        /// <summary>
        /// Reports Peripheral without querying the device and always succeeds.
        /// </summary>
        public bool GetPowerOutputMode(out PowerOutputMode output)
        {
            output = PowerOutputMode.Peripheral;
            return true;
        }

        /// <summary>
        /// Follows the same pattern as GetPowerACVoltage on the power-limit commands, then converts
        /// the result to the caller's unit.
        /// </summary>
        public bool GetPowerPowerLimit(PhaseSelection phase, out double power)
        {
            power = 0;
            bool bret = false;
            if (phase != PhaseSelection.PhaseABC)
            {
                bret = _comm != null && ReadDoubleValue(_comm, $"ACSET:PLIM{phase}?", out power);
            }
            else
            {
                double pa = 0, pb = 0, pc = 0;
                bret = _comm != null && ReadDoubleValue(_comm, $"ACSET:PLIMA?", out pa)
                    && ReadDoubleValue(_comm, $"ACSET:PLIMB?", out pb)
                    && ReadDoubleValue(_comm, $"ACSET:PLIMC?", out pc);
                if (bret && pa == pb && pb == pc)
                {
                    power = pa;
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, $"Power limit is not same for each phase, A: {pa}, B: {pb}, C: {pc}.");
                    bret = false;
                }
            }
            // Runs on every path, so a failed read still yields 0; a device value of 2.5 is
            // returned as 2500.
            power *= 1000;  // Driver uses KW instead of W.
            return bret;
        }

        /// <summary>
        /// Accepts 0 to 1000 inclusive, and outside that range returns false without logging; the
        /// phase is ignored. FormattableString.Invariant keeps '.' as the decimal separator under
        /// any culture, so 50.5 is sent as "ACSET:FREQ 50.5".
        /// </summary>
        public bool SetPowerACFrequency(PhaseSelection phase, double frequency)
        {
            bool bret = false;
            if (frequency >= 0 && frequency <= 1000)
            {
                bret = _comm != null && SendCommand(_comm, FormattableString.Invariant($"ACSET:FREQ {frequency}"), _timeout);
            }
            return bret;
        }

        public bool SetPowerACPhaseDegree(PhaseSelection phase, double degree)
        {
            bool bret = false;
            // Both bounds are inclusive, so -360 and 360 are accepted.
            if (degree >= -360 && degree <= 360)
            {
                if (phase != PhaseSelection.PhaseABC)
                {
                    // Negated to match the device's sign convention, which GetPowerACPhaseDegree
                    // reverses on read.
                    degree = 0 - degree;
                    bret = _comm != null && SendCommand(_comm, FormattableString.Invariant($"ACSET:PHASE{phase} {degree}"), _timeout);
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, $"Can't set phase degree for all phase.");
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, $"Phase degree valid range is: -360 ~ 360, input {degree} is out of range.");
            }
            return bret;
        }

        public bool SetPowerACVoltage(PhaseSelection phase, double voltage)
        {
            bool bret = false;
            // Zero is accepted; only negative input is rejected and logged.
            if (voltage >= 0)
            {
                if (phase != PhaseSelection.PhaseABC)
                {
                    bret = _comm != null && SendCommand(_comm, FormattableString.Invariant($"ACSET:U{phase} {voltage}"), _timeout);
                }
                else
                {
                    // An all-phase set is three separate commands. A failure stops the chain and
                    // leaves any phases already sent changed.
                    bret = _comm != null && SendCommand(_comm, FormattableString.Invariant($"ACSET:UA {voltage}"), _timeout)
                        && SendCommand(_comm, FormattableString.Invariant($"ACSET:UB {voltage}"), _timeout)
                        && SendCommand(_comm, FormattableString.Invariant($"ACSET:UC {voltage}"), _timeout);
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, $"Voltage must be greater than 0, input: {voltage}.");
            }
            return bret;
        }

        /// <summary>
        /// Follows the same pattern as SetPowerACVoltage, writing the per-phase current-limit
        /// commands.
        /// </summary>
        public bool SetPowerCurrentLimit(PhaseSelection phase, double current)
        {
            bool bret = false;
            if (current >= 0)
            {
                if (phase != PhaseSelection.PhaseABC)
                {
                    bret = _comm != null && SendCommand(_comm, FormattableString.Invariant($"ACSET:ILIM{phase} {current}"), _timeout);
                }
                else
                {
                    bret = _comm != null && SendCommand(_comm, FormattableString.Invariant($"ACSET:ILIMA {current}"), _timeout)
                        && SendCommand(_comm, FormattableString.Invariant($"ACSET:ILIMB {current}"), _timeout)
                        && SendCommand(_comm, FormattableString.Invariant($"ACSET:ILIMC {current}"), _timeout);
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, $"Current be greater than 0, input: {current}.");
            }
            return bret;
        }

        /// <summary>
        /// This setter has no range check, so negative offsets are sent as given. It pairs with
        /// GetPowerDCVoltage, which reads the same offset commands.
        /// </summary>
        public bool SetPowerDCVoltage(PhaseSelection phase, double voltage)
        {
            bool bret = false;
            if (phase != PhaseSelection.PhaseABC)
            {
                bret = _comm != null && SendCommand(_comm, FormattableString.Invariant($"ACSET:OFFSET{phase} {voltage}"), _timeout);
            }
            else
            {
                bret = _comm != null && SendCommand(_comm, FormattableString.Invariant($"ACSET:OFFSETA {voltage}"), _timeout)
                    && SendCommand(_comm, FormattableString.Invariant($"ACSET:OFFSETB {voltage}"), _timeout)
                    && SendCommand(_comm, FormattableString.Invariant($"ACSET:OFFSETC {voltage}"), _timeout);
            }
            return bret;
        }

        /// <summary>
        /// Only validates the mode: Peripheral and OutputAC return true, anything else returns
        /// false, and nothing is sent to the device.
        /// </summary>
        public bool SetPowerOutputMode(PowerOutputMode output)
        {
            return output == PowerOutputMode.Peripheral || output == PowerOutputMode.OutputAC;
        }

        public bool SetPowerPowerLimit(PhaseSelection phase, double power)
        {
            bool bret = false;
            if (power >= 0)
            {
                // The caller's value is divided by 1000 before sending, so 2500 goes out as 2.5.
                // This mirrors the multiplication in GetPowerPowerLimit.
                power /= 1000;   // Driver use KW instead of W.

                if (phase != PhaseSelection.PhaseABC)
                {
                    bret = _comm != null && SendCommand(_comm, FormattableString.Invariant($"ACSET:PLIM{phase} {power}"), _timeout);
                }
                else
                {
                    bret = _comm != null && SendCommand(_comm, FormattableString.Invariant($"ACSET:PLIMA {power}"), _timeout)
                        && SendCommand(_comm, FormattableString.Invariant($"ACSET:PLIMB {power}"), _timeout)
                        && SendCommand(_comm, FormattableString.Invariant($"ACSET:PLIMC {power}"), _timeout);
                }
            }
            else
            {
                // Logs the input unchanged, because the division runs only on the accepted path.
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, $"Power be greater than 0, input: {power}.");
            }
            return bret;
        }

        /// <summary>
        /// Reads the offset commands written by SetPowerDCVoltage. An all-phase read needs all
        /// three offsets to be exactly equal.
        /// </summary>
        public bool GetPowerDCVoltage(PhaseSelection phase, out double voltage)
        {
            voltage = 0;
            bool bret = false;
            if (phase != PhaseSelection.PhaseABC)
            {
                bret = _comm != null && ReadDoubleValue(_comm, $"ACSET:OFFSET{phase}?", out voltage);
            }
            else
            {
                double va = 0, vb = 0, vc = 0;
                bret = _comm != null && ReadDoubleValue(_comm, $"ACSET:OFFSETA?", out va)
                    && ReadDoubleValue(_comm, $"ACSET:OFFSETB?", out vb)
                    && ReadDoubleValue(_comm, $"ACSET:OFFSETC?", out vc);
                if (bret && va == vb && vb == vc)
                {
                    voltage = va;
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, $"Voltage offset is not same for each phase, A: {va}, B: {vb}, C: {vc}.");
                    bret = false;
                }
            }
            return bret;
        }

        /// <summary>
        /// The checks run in this order: the function mode must read back as List, then the steps
        /// are validated, uploaded with ApplySequenceList, and only then executed. Any failure
        /// leaves an explanation in errorMsg and returns false.
        /// </summary>
        public bool StartExecuteSequence(List<TACPowerSequenceStep> stepList, int repeatCount, out string errorMsg)
        {
            bool bret = false;
            errorMsg = "";
            if (GetPowerFuncMode(out PowerFuncMode funcMode))
            {
                if (funcMode == PowerFuncMode.List)
                {
                    // On failure errorMsg already holds IsSequenceValid's message, and nothing is
                    // sent to the device.
                    if (IsSequenceValid(stepList, repeatCount, out errorMsg))
                    {
                        var cmdList = MakeSequenceListCommands(stepList, repeatCount);
                        if(ApplySequenceList(cmdList, out errorMsg))
                        {
                            // Execution starts only after the whole list has been applied.
                            bret = _comm != null && SendCommand(_comm, $"LIST:CMD EXE", _timeout);
                            if (!bret)
                            {
                                errorMsg = "Send start execute list failed.";
                            }
                        }
                    }
                }
                else
                {
                    errorMsg = "Is not in SEQ mode.";
                }
            }
            else
            {
                errorMsg = "Get func mode failed.";
            }
            return bret;
        }

        /// <summary>
        /// Checks the repeat count, then emptiness, then each step's output mode, then the step
        /// count. The first failing check sets errorMsg and returns false.
        /// </summary>
        bool IsSequenceValid(List<TACPowerSequenceStep> stepList, int repeatCount, out string errorMsg)
        {
            errorMsg = "";
            bool bret = false;
            if(repeatCount >= 1)
            {
                if(stepList != null && stepList.Any())
                {
                    if(stepList.All(s => s.PowerOutputMode == PowerOutputMode.OutputAC || s.PowerOutputMode == PowerOutputMode.Peripheral))
                    {
                        // A list of exactly 96 steps is accepted.
                        if(stepList.Count <= 96)
                        {
                            bret = true;
                        }
                        else
                        {
                            errorMsg = $"Steps count must be less than {96}."; 
                        }

                    }
                    else
                    {
                        errorMsg = $"Device support AC CV mode steps only.";
                    }
                }
                else
                {
                    errorMsg = $"Step list is empty.";
                }
            }
            else
            {
                errorMsg = $"Repeat count must be greater than 0.";
            }
            return bret;
        }

        /// <summary>
        /// Builds one command line per step. Assumes the list has already passed IsSequenceValid,
        /// because it reads stepList without a null check.
        /// </summary>
        List<string> MakeSequenceListCommands(List<TACPowerSequenceStep> stepList, int repeatCount)
        {
            List<string> ret = new List<string>();
            for(int i = 0; i < stepList.Count; i++)
            {
                TACPowerSequenceStep step = stepList[i];
                // Step numbers are 1-based and zero-padded to three digits: index 0 becomes
                // LIST:DATA001 and index 11 becomes LIST:DATA012.
                string cmd = $"LIST:DATA" + (i + 1).ToString("D3");
                // Loop markers are added only when repeating. A one-step list with repeatCount 3
                // gets both " LOOPB;" and " LOOPE 3;", while repeatCount 1 gets neither and the
                // list runs once.
                if (i == 0 && repeatCount > 1)
                {
                    cmd += " LOOPB;";
                }
                if (i == stepList.Count - 1 && repeatCount > 1)
                {
                    cmd += $" LOOPE {repeatCount};";
                }
                cmd += FormattableString.Invariant($" AMP {step.ACVoltageA},{step.ACVoltageB},{step.ACVoltageC};");
                // Phase degrees are sent as given, without the sign flip that
                // SetPowerACPhaseDegree applies.
                cmd += FormattableString.Invariant($" PHASE {step.PhaseDegreeA},{step.PhaseDegreeB},{step.PhaseDegreeC};");
                cmd += FormattableString.Invariant($" FREQ {step.Frequency};");
                cmd += FormattableString.Invariant($" OFFSET {step.DCVoltageA},{step.DCVoltageB},{step.DCVoltageC};");
                // Seconds are converted to milliseconds, so a RampTimeSec of 1.5 is sent as "RAMP
                // 1500".
                cmd += FormattableString.Invariant($" RAMP {step.RampTimeSec * 1000};");
                cmd += FormattableString.Invariant($" Duration {step.DurationTimeSec * 1000};");
                // Example line: the first step of two with repeatCount 3, 230 V on each phase,
                // phases 0, 120 and 240, 50 Hz, zero offsets, a 1 s ramp and a 5 s duration gives
                // "LIST:DATA001 LOOPB; AMP 230,230,230; PHASE 0,120,240; FREQ 50; OFFSET 0,0,0;
                // RAMP 1000; Duration 5000;".
                ret.Add(cmd);
            }
            return ret;
        }
    }
}
