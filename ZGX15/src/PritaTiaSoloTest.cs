/*
 * Runs three bench routines, one for each of three power-source drivers, over an Ethernet socket:
 * a DC source, a source whose steps carry one AC voltage, and one whose steps carry separate A, B
 * and C voltages. Each routine configures the driver, connects, reads the model and channel list,
 * and loads a list of output steps through its list helper. It then polls measurements about every
 * 100 ms and prints the first value of each channel. A failed read triggers a disconnect, a
 * ten-second wait and a reconnect, and polling carries on. Afterwards the sequence is stopped, the
 * output is switched off and the link is closed.
 */
using MelviRix.Driver;
using MelviRix.Data.Core;
using MelviRix.DriverEx;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelviRix.Driver
{
    /// <summary>
    /// Static routines with no shared state; each test method builds its own parameters, socket and
    /// driver, so they can be called in any order.
    /// </summary>
    internal static class PritaTiaSoloTest
    {
        /// <summary>
        /// Runs against the DC driver: setup, connect, list start, 99 polls, then shutdown. Nothing
        /// is cleaned up when the first Connect fails, because nothing was started.
        /// </summary>
        internal static void TestPritaTia()
        {
            CommParam commParam = new CommParam();
            commParam.CommType = CommType.CommType_Ethernet;
            commParam.Ethernet.Host = "192.168.0.211";
            commParam.Ethernet.Port = (ushort)1024;
            commParam.ExtData = ",,,";
            // The socket gets the same host and port that commParam holds, and commParam itself is
            // passed as well; the same pComm object is handed to every later driver call.
            IComm pComm = new SyncSocket(commParam.Ethernet.Host, (int)commParam.Ethernet.Port, 5000, commParam);

            List<ChannelInfo> listChannelInfo = new List<ChannelInfo>();
            IDeviceComm pDev = new ZGX15DCPower();
            // Configuration must come before Connect; the one-second span matches the initial
            // period, which ReadBasicInfo sets through its out argument.
            pDev.SetConfig(pComm, commParam, TimeSpan.FromSeconds(1), null);
            pDev.GetDriverInfo(out string[] strDrvTypes, out ushort[] ndDrvVers, out string strDeviceTypes, out int nChannelNum);
            // The whole test body depends on this first Connect returning true; otherwise the
            // method returns without any device command or Disconnect.
            if (pDev.Connect(pComm, false, null) == true)
            {
                // These starting values are never read back, because C# requires ReadBasicInfo to
                // assign every out argument before it returns.
                string modelName = "";
                TimeSpan period = TimeSpan.FromSeconds(1);
                bool isConstantMode = false;
                bool isPulseMode = false;
                // Channel info is read only when basic info succeeds; otherwise listChannelInfo
                // stays the empty list created above, while the print loop still indexes it by
                // channel key.
                if (pDev.ReadBasicInfo(pComm, out modelName, out period, out isConstantMode, out isPulseMode) == true)
                    pDev.ReadChannelInfo(pComm, out listChannelInfo);
                // The 'as' cast gives null when the driver lacks the DC power interface; then no
                // list is started, only reads run, and the shutdown block below is skipped by the
                // same null check.
                IDevDCPower pPower = pDev as IDevDCPower;
                if (pPower != null)
                {
                    // Test List output
                    SetListDCPower(pPower);
                    // One second passes between starting the list and the first measurement read.
                    System.Threading.Thread.Sleep(1000);
                }
                // i runs from 1 to 99, so there are 99 reads; with the 100 ms pause each, that is
                // at least 9.9 s plus read time, and each failed read adds about 10 s more.
                for (int i = 1; i < 100; i++)
                {
                    DateTime gettime = DateTime.MinValue;
                    Dictionary<int, List<double>> datas = null;
                    bool isAlarm = false;
                    bool isAlert = false;
                    if (pDev.ReadData(pComm, out gettime, out datas, out isAlarm, out isAlert) == true)
                    {
                        if (datas != null)
                        {
                            // Only the first entry's list length is checked, yet every channel is
                            // printed through its element 0, so every list must hold at least one
                            // value when the first one does.
                            if (datas.FirstOrDefault().Value.Count > 0)
                            {
                                Console.WriteLine($"---------------------------Start ChNum:{datas.Count}, DataNum:{datas.FirstOrDefault().Value.Count}---------------------");
                                foreach (var item in datas)
                                {
                                    // item.Key is used as a position in listChannelInfo to fetch
                                    // tagNo, and F02 prints two decimals; a reading of 29.996
                                    // prints as 30.00.
                                    Console.Write($"CH{listChannelInfo[item.Key].tagNo}:{item.Value[0]:F02},");
                                }
                                Console.WriteLine("");
                                Console.WriteLine("---------------------------End---------------------");
                            }
                        }
                    }
                    else
                    {
                        // gettime holds whatever ReadData assigned to its out argument on failure;
                        // the format gives hours without a leading zero, then minutes, seconds and
                        // milliseconds.
                        Console.WriteLine($"ReadData error at {gettime:H:mm:ss.fff}");
                        pDev.Disconnect(pComm);
                        System.Threading.Thread.Sleep(10000);
                        // The reconnect's result is not checked, so the loop goes on either way,
                        // and the failed iteration still counts toward the 99.
                        pDev.Connect(pComm, true, null);
                    }
                    System.Threading.Thread.Sleep(100);
                }
                if (pPower != null)
                {
                    pPower.StopExecuteSequence();
                    pPower.SetPowerStatus(StatusMode.STATUS_MODE_OFF);
                }
                // Disconnect runs only on the path where the first Connect succeeded.
                pDev.Disconnect(pComm);
            }
        }

        /// <summary>
        /// Puts a DC source into normal mode with a constant 30 V in CV, then turns output on;
        /// voltage is set before the function mode.
        /// </summary>
        internal static void SetFixedDCPower(IDevDCPower dcPower)
        {
            // Casting one enum to another converts by the underlying integer, so the
            // DEVICE_DCPOWER values must match the ACDCMode values numerically.
            dcPower.SetPowerACDCMode((ACDCMode)Device_DCPower_ACDCMode.DEVICE_DCPOWER_ACDCMODE_DC);
            dcPower.SetPowerVoltage(30.0);
            dcPower.SetPowerFuncMode(PowerFuncMode.POWER_FUNC_MODE_NORMAL);
            dcPower.SetPowerOutputMode(PowerOutputMode.POWER_OUTPUT_MODE_CV);
            dcPower.SetPowerStatus(StatusMode.STATUS_MODE_ON);
        }
        /// <summary>
        /// Prepares a DC list run: DC mode, list function, CV, then four steps are uploaded, and
        /// output is switched on only when the upload is accepted.
        /// </summary>
        internal static void SetListDCPower(IDevDCPower dcPower)
        {
            dcPower.SetPowerACDCMode((ACDCMode)Device_DCPower_ACDCMode.DEVICE_DCPOWER_ACDCMODE_DC);
            dcPower.SetPowerFuncMode(PowerFuncMode.POWER_FUNC_MODE_LIST);
            dcPower.SetPowerOutputMode(PowerOutputMode.POWER_OUTPUT_MODE_CV);
            // A one-second pause separates the mode commands from the sequence upload.
            System.Threading.Thread.Sleep(1000);

            List<DCPowerSequenceStep> dcSteps = new List<DCPowerSequenceStep>();
            // A fresh instance is made for each step before it is filled, so each list entry keeps
            // its own values whether the step type is a class or a struct.
            DCPowerSequenceStep dcStep = new DCPowerSequenceStep();
            dcStep.VoltageLow = 0.0;
            // The upper voltages across the four steps are 30, 35, 40 and 20 V, each held 5 s with
            // no ramp, so one pass of the list lasts 20 s.
            dcStep.VoltageHigh = 30.0;
            dcStep.CurrentHigh = 10.0;
            dcStep.CurrentLow = 0.0;
            dcStep.PowerHigh = 1000.0;
            dcStep.PowerLow = 1000.0;
            dcStep.PowerOutputMode = PowerOutputMode.POWER_OUTPUT_MODE_CV;
            dcStep.RampTimeSec = 0.0;
            dcStep.DurationTimeSec = 5.0;
            dcSteps.Add(dcStep);
            dcStep = new DCPowerSequenceStep();
            dcStep.VoltageLow = 0.0;
            dcStep.VoltageHigh = 35.0;
            dcStep.CurrentHigh = 10.0;
            dcStep.CurrentLow = 0.0;
            dcStep.PowerHigh = 1000.0;
            dcStep.PowerLow = 1000.0;
            dcStep.PowerOutputMode = PowerOutputMode.POWER_OUTPUT_MODE_CV;
            dcStep.RampTimeSec = 0.0;
            dcStep.DurationTimeSec = 5.0;
            dcSteps.Add(dcStep);
            dcStep = new DCPowerSequenceStep();
            dcStep.VoltageLow = 0.0;
            dcStep.VoltageHigh = 40.0;
            dcStep.CurrentHigh = 10.0;
            dcStep.CurrentLow = 0.0;
            dcStep.PowerHigh = 1000.0;
            dcStep.PowerLow = 1000.0;
            dcStep.PowerOutputMode = PowerOutputMode.POWER_OUTPUT_MODE_CV;
            dcStep.RampTimeSec = 0.0;
            dcStep.DurationTimeSec = 5.0;
            dcSteps.Add(dcStep);
            dcStep = new DCPowerSequenceStep();
            dcStep.VoltageLow = 0.0;
            dcStep.VoltageHigh = 20.0;
            dcStep.CurrentHigh = 10.0;
            dcStep.CurrentLow = 0.0;
            dcStep.PowerHigh = 1000.0;
            dcStep.PowerLow = 1000.0;
            dcStep.PowerOutputMode = PowerOutputMode.POWER_OUTPUT_MODE_CV;
            dcStep.RampTimeSec = 0.0;
            dcStep.DurationTimeSec = 5.0;
            dcSteps.Add(dcStep);

            // On failure the message is printed and output is left off, yet the caller still polls
            // and still calls StopExecuteSequence and the off command afterwards.
            if (dcPower.StartExecuteSequence(dcSteps, 5, out string result))
            {
                dcPower.SetPowerStatus(StatusMode.STATUS_MODE_ON);
            }
            else
            {
                Console.WriteLine(result);
            }
        }



        /// <summary>
        /// Same flow as the DC routine, using the driver with single AC-voltage steps and 399 reads
        /// instead of 99.
        /// </summary>
        internal static void TestPritaTiaAC()
        {
            CommParam commParam = new CommParam();
            commParam.CommType = CommType.CommType_Ethernet;
            commParam.Ethernet.Host = "192.168.168.80";
            commParam.Ethernet.Port = (ushort)1024;
            commParam.ExtData = ",,,";
            IComm pComm = new SyncSocket(commParam.Ethernet.Host, (int)commParam.Ethernet.Port, 5000, commParam);

            List<ChannelInfo> listChannelInfo = new List<ChannelInfo>();
            IDeviceComm pDev = new ZGX15SACPower();
            pDev.SetConfig(pComm, commParam, TimeSpan.FromSeconds(1), null);
            pDev.GetDriverInfo(out string[] strDrvTypes, out ushort[] ndDrvVers, out string strDeviceTypes, out int nChannelNum);
            if (pDev.Connect(pComm, false, null) == true)
            {
                string modelName = "";
                TimeSpan period = TimeSpan.FromSeconds(1);
                bool isConstantMode = false;
                bool isPulseMode = false;
                if (pDev.ReadBasicInfo(pComm, out modelName, out period, out isConstantMode, out isPulseMode) == true)
                    pDev.ReadChannelInfo(pComm, out listChannelInfo);
                // A null result from the cast skips both the list setup and the final stop and off
                // commands.
                IDevSACPower pPower = pDev as IDevSACPower;
                if (pPower != null)
                {
                    // Test List output
                    SetListACPower(pPower);
                    System.Threading.Thread.Sleep(1000);
                }
                // 399 iterations at 100 ms give at least 39.9 s of polling, which covers more than
                // one 25 s pass of the list set below.
                for (int i = 1; i < 400; i++)
                {
                    DateTime gettime = DateTime.MinValue;
                    Dictionary<int, List<double>> datas = null;
                    bool isAlarm = false;
                    bool isAlert = false;
                    if (pDev.ReadData(pComm, out gettime, out datas, out isAlarm, out isAlert) == true)
                    {
                        if (datas != null)
                        {
                            if (datas.FirstOrDefault().Value.Count > 0)
                            {
                                Console.WriteLine($"---------------------------Start ChNum:{datas.Count}, DataNum:{datas.FirstOrDefault().Value.Count}---------------------");
                                foreach (var item in datas)
                                {
                                    Console.Write($"CH{listChannelInfo[item.Key].tagNo}:{item.Value[0]:F02},");
                                }
                                Console.WriteLine("");
                                Console.WriteLine("---------------------------End---------------------");
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine($"ReadData error at {gettime:H:mm:ss.fff}");
                        pDev.Disconnect(pComm);
                        System.Threading.Thread.Sleep(10000);
                        pDev.Connect(pComm, true, null);
                    }
                    System.Threading.Thread.Sleep(100);
                }
                if (pPower != null)
                {
                    pPower.StopExecuteSequence();
                    pPower.SetPowerStatus(StatusMode.STATUS_MODE_OFF);
                }
                pDev.Disconnect(pComm);
            }
        }
        /// <summary>
        /// Sets a constant output of 30 V AC with 5 V DC, a 2 A current, 400 Hz and a 1000 power
        /// value in normal CV mode, then turns the output on.
        /// </summary>
        internal static void SetFixedACPower(IDevSACPower acPower)
        {
            acPower.SetPowerACDCMode((ACDCMode)Device_DCPower_ACDCMode.DEVICE_DCPOWER_ACDCMODE_AC);
            acPower.SetPowerACVoltage(30.0);
            acPower.SetPowerDCVoltage(5.0);
            acPower.SetPowerFuncMode(PowerFuncMode.POWER_FUNC_MODE_NORMAL);
            acPower.SetPowerOutputMode(PowerOutputMode.POWER_OUTPUT_MODE_CV);
            acPower.SetPowerCurrent(2.0);
            acPower.SetPowerFrequency(400.0);
            acPower.SetPowerPower(1000.0);
            acPower.SetPowerStatus(StatusMode.STATUS_MODE_ON);
        }
        internal static void SetListACPower(IDevSACPower acPower)
        {
            // The device is put in COMPOSITE mode and CV, while each step below carries VI as its
            // own output mode.
            acPower.SetPowerACDCMode((ACDCMode)Device_DCPower_ACDCMode.DEVICE_DCPOWER_ACDCMODE_COMPOSITE);
            acPower.SetPowerFuncMode(PowerFuncMode.POWER_FUNC_MODE_LIST);
            acPower.SetPowerOutputMode(PowerOutputMode.POWER_OUTPUT_MODE_CV);
            System.Threading.Thread.Sleep(1000);

            // Step records are SACPowerSequenceStep even though the list and variable names start
            // with dc.
            List<SACPowerSequenceStep> dcSteps = new List<SACPowerSequenceStep>();
            SACPowerSequenceStep dcStep = new SACPowerSequenceStep();
            dcStep.ACVoltage = 30.0;
            dcStep.DCVoltage = 0.0;
            dcStep.CurrentHigh = 5;
            dcStep.CurrentLow = 0.0;
            dcStep.PowerHigh = 1000.0;
            dcStep.PowerLow = 1000.0;
            dcStep.Frequency = 400.0;
            dcStep.PowerOutputMode = PowerOutputMode.POWER_OUTPUT_MODE_VI;
            // Both steps use a 0.025 s ramp; their durations add to 25 s, with 20 s at 400 Hz
            // followed by 5 s at 410 Hz.
            dcStep.RampTimeSec = 0.025;
            dcStep.DurationTimeSec = 20.0;
            dcSteps.Add(dcStep);
            dcStep = new SACPowerSequenceStep();
            dcStep.ACVoltage = 30.0;
            dcStep.DCVoltage = 0.0;
            dcStep.CurrentHigh = 5;
            dcStep.CurrentLow = 0.0;
            dcStep.PowerHigh = 1000.0;
            dcStep.PowerLow = 1000.0;
            // Only the frequency differs from the first step, so this step moves from 400 Hz to
            // 410 Hz at the same 30 V AC.
            dcStep.Frequency = 410.0;
            dcStep.PowerOutputMode = PowerOutputMode.POWER_OUTPUT_MODE_VI;
            dcStep.RampTimeSec = 0.025;
            dcStep.DurationTimeSec = 5.0;
            dcSteps.Add(dcStep);
            // This call passes 3 where the DC helper passes 5; output is turned on only if the
            // call returns true.
            if (acPower.StartExecuteSequence(dcSteps, 3, out string result))
            {
                acPower.SetPowerStatus(StatusMode.STATUS_MODE_ON);
            }
            else
            {
                Console.WriteLine(result);
            }
        }

        /// <summary>
        /// Same flow as the other two routines, using the driver whose steps carry separate A, B
        /// and C voltages, with 399 reads.
        /// </summary>
        internal static void TestPritaTiaTAC()
        {
            CommParam commParam = new CommParam();
            commParam.CommType = CommType.CommType_Ethernet;
            commParam.Ethernet.Host = "192.168.168.80";
            commParam.Ethernet.Port = (ushort)1024;
            commParam.ExtData = ",,,";
            IComm pComm = new SyncSocket(commParam.Ethernet.Host, (int)commParam.Ethernet.Port, 5000, commParam);

            List<ChannelInfo> listChannelInfo = new List<ChannelInfo>();
            IDeviceComm pDev = new ZGX15TACPower();
            pDev.SetConfig(pComm, commParam, TimeSpan.FromSeconds(1), null);
            pDev.GetDriverInfo(out string[] strDrvTypes, out ushort[] ndDrvVers, out string strDeviceTypes, out int nChannelNum);
            if (pDev.Connect(pComm, false, null) == true)
            {
                string modelName = "";
                TimeSpan period = TimeSpan.FromSeconds(1);
                bool isConstantMode = false;
                bool isPulseMode = false;
                if (pDev.ReadBasicInfo(pComm, out modelName, out period, out isConstantMode, out isPulseMode) == true)
                    pDev.ReadChannelInfo(pComm, out listChannelInfo);
                // When the driver lacks this interface, pPower is null and only the polling runs.
                IDevTACPower pPower = pDev as IDevTACPower;
                if (pPower != null)
                {
                    // Test List output
                    SetListTACPower(pPower);
                    System.Threading.Thread.Sleep(1000);
                }
                for (int i = 1; i < 400; i++)
                {
                    DateTime gettime = DateTime.MinValue;
                    Dictionary<int, List<double>> datas = null;
                    bool isAlarm = false;
                    bool isAlert = false;
                    if (pDev.ReadData(pComm, out gettime, out datas, out isAlarm, out isAlert) == true)
                    {
                        if (datas != null)
                        {
                            if (datas.FirstOrDefault().Value.Count > 0)
                            {
                                Console.WriteLine($"---------------------------Start ChNum:{datas.Count}, DataNum:{datas.FirstOrDefault().Value.Count}---------------------");
                                foreach (var item in datas)
                                {
                                    Console.Write($"CH{listChannelInfo[item.Key].tagNo}:{item.Value[0]:F02},");
                                }
                                Console.WriteLine("");
                                Console.WriteLine("---------------------------End---------------------");
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine($"ReadData error at {gettime:H:mm:ss.fff}");
                        pDev.Disconnect(pComm);
                        System.Threading.Thread.Sleep(10000);
                        pDev.Connect(pComm, true, null);
                    }
                    System.Threading.Thread.Sleep(100);
                }
                if (pPower != null)
                {
                    // As in the DC and single-phase routines, the sequence is stopped before
                    // output is switched off.
                    pPower.StopExecuteSequence();
                    pPower.SetPowerStatus(StatusMode.STATUS_MODE_OFF);
                }
                pDev.Disconnect(pComm);
            }
        }
        /// <summary>
        /// Each per-phase setter is called with PHASE_SELECTION_ALL, so one value covers every
        /// phase: 30 V, a 2 A limit, 400 Hz and a 1000 power limit.
        /// </summary>
        internal static void SetFixedTACPower(IDevTACPower acPower)
        {
            // Unlike the single-voltage fixed helper, this one uses COMPOSITE mode and VI output.
            acPower.SetPowerACDCMode((ACDCMode)Device_DCPower_ACDCMode.DEVICE_DCPOWER_ACDCMODE_COMPOSITE);
            acPower.SetPowerACVoltage(PhaseSelection.PHASE_SELECTION_ALL, 30.0);
            acPower.SetPowerFuncMode(PowerFuncMode.POWER_FUNC_MODE_NORMAL);
            acPower.SetPowerOutputMode(PowerOutputMode.POWER_OUTPUT_MODE_VI);
            acPower.SetPowerCurrentLimit(PhaseSelection.PHASE_SELECTION_ALL, 2.0);
            acPower.SetPowerACFrequency(PhaseSelection.PHASE_SELECTION_ALL, 400.0);
            acPower.SetPowerPowerLimit(PhaseSelection.PHASE_SELECTION_ALL, 1000.0);
            acPower.SetPowerStatus(StatusMode.STATUS_MODE_ON);
        }
        /// <summary>
        /// Loads three 5 s steps, each with a 0.025 s ramp, so one pass is 15 s plus ramps; output
        /// is switched on only if the upload is accepted.
        /// </summary>
        internal static void SetListTACPower(IDevTACPower acPower)
        {
            acPower.SetPowerACDCMode((ACDCMode)Device_DCPower_ACDCMode.DEVICE_DCPOWER_ACDCMODE_COMPOSITE);
            acPower.SetPowerFuncMode(PowerFuncMode.POWER_FUNC_MODE_LIST);
            acPower.SetPowerOutputMode(PowerOutputMode.POWER_OUTPUT_MODE_CV);
            System.Threading.Thread.Sleep(1000);

            List<TACPowerSequenceStep> dcSteps = new List<TACPowerSequenceStep>();
            TACPowerSequenceStep dcStep = new TACPowerSequenceStep();
            // Phase voltages are 30, 20 and 10 V for A, B and C here, then reversed to 10, 20 and
            // 30 V, then equal at 20 V.
            dcStep.ACVoltageA = 30.0;
            dcStep.ACVoltageB = 20.0;
            dcStep.ACVoltageC = 10.0;
            dcStep.DCVoltageA = 0.0;
            dcStep.DCVoltageB = 0.0;
            dcStep.DCVoltageC = 0.0;
            dcStep.PhaseDegreeA = 0.0;
            // Phase angles stay at 0, 120 and 240 degrees in every step, so each step changes only
            // the amplitudes.
            dcStep.PhaseDegreeB = 120.0;
            dcStep.PhaseDegreeC = 240.0;
            dcStep.CurrentHigh = 5;
            dcStep.CurrentLow = 0.0;
            dcStep.PowerHigh = 1000.0;
            dcStep.PowerLow = 1000.0;
            dcStep.Frequency = 400.0;
            dcStep.PowerOutputMode = PowerOutputMode.POWER_OUTPUT_MODE_VI;
            dcStep.RampTimeSec = 0.025;
            dcStep.DurationTimeSec = 5.0;
            dcSteps.Add(dcStep);
            dcStep = new TACPowerSequenceStep();
            dcStep.ACVoltageA = 10.0;
            dcStep.ACVoltageB = 20.0;
            dcStep.ACVoltageC = 30.0;
            dcStep.DCVoltageA = 0.0;
            dcStep.DCVoltageB = 0.0;
            dcStep.DCVoltageC = 0.0;
            dcStep.PhaseDegreeA = 0.0;
            dcStep.PhaseDegreeB = 120.0;
            dcStep.PhaseDegreeC = 240.0;
            dcStep.CurrentHigh = 5;
            dcStep.CurrentLow = 0.0;
            dcStep.PowerHigh = 1000.0;
            dcStep.PowerLow = 1000.0;
            dcStep.Frequency = 400.0;
            dcStep.PowerOutputMode = PowerOutputMode.POWER_OUTPUT_MODE_VI;
            dcStep.RampTimeSec = 0.025;
            dcStep.DurationTimeSec = 5.0;
            dcSteps.Add(dcStep);
            dcStep = new TACPowerSequenceStep();
            dcStep.ACVoltageA = 20.0;
            dcStep.ACVoltageB = 20.0;
            dcStep.ACVoltageC = 20.0;
            dcStep.DCVoltageA = 0.0;
            dcStep.DCVoltageB = 0.0;
            dcStep.DCVoltageC = 0.0;
            dcStep.PhaseDegreeA = 0.0;
            dcStep.PhaseDegreeB = 120.0;
            dcStep.PhaseDegreeC = 240.0;
            dcStep.CurrentHigh = 5;
            dcStep.CurrentLow = 0.0;
            dcStep.PowerHigh = 1000.0;
            dcStep.PowerLow = 1000.0;
            dcStep.Frequency = 400.0;
            dcStep.PowerOutputMode = PowerOutputMode.POWER_OUTPUT_MODE_VI;
            dcStep.RampTimeSec = 0.025;
            dcStep.DurationTimeSec = 5.0;
            dcSteps.Add(dcStep);

            // The step count is three and the second argument is 3; a false return prints the
            // message and leaves the output off.
            if (acPower.StartExecuteSequence(dcSteps, 3, out string result))
            {
                acPower.SetPowerStatus(StatusMode.STATUS_MODE_ON);
            }
            else
            {
                Console.WriteLine(result);
            }
        }
    }
}
