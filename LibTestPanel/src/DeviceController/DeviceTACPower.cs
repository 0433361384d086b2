/*
 * Controls an AC/DC power source remotely. Each method serializes its reflected signature and
 * argument values with DeviceTools.GetMethodInfo and runs the result on devName through the
 * inherited iDevice.ExecuteOnDeviceEx. Getters take one named entry from the returned dictionary
 * and report false when the call fails or the entry is missing; setters return only the call's
 * success. StartExecuteSequence sends a step list with a repeat count and copies back an error
 * message even after a failed call, and StopExecuteSequence sends a call with no arguments. No
 * state is kept between calls.
 */
using System.Collections.Generic;
using MelviRix.DriverEx;

namespace MelviRix.Test.Panel.DeviceController
{
    /// <summary>
    /// Stateless: iDevice and devName are inherited from DeviceCommon, and a null iDevice makes
    /// each method below return false without sending anything.
    /// </summary>
    public class DeviceTACPower : DeviceCommon, IDevTACPower
    {

        /// <summary>
        /// Forwards both arguments to DeviceCommon without checks.
        /// </summary>
        public DeviceTACPower(IRemoteDeviceControl iDevice, string devName) : base(iDevice, devName)
        {
        }
        /// <summary>
        /// Device-wide read with one out parameter, so exactly one value goes to GetMethodInfo. On
        /// failure acdc stays AC, a valid mode, so it is meaningful only when true is returned.
        /// </summary>
        public bool GetPowerACDCMode(out ACDCMode acdc)
        {
            bool val = false;
            // Must be assigned here because GetMethodInfo reads acdc before the remote call
            // supplies a value.
            acdc = ACDCMode.AC;
            if (iDevice != null)
            {
                Dictionary<string, object> outDic = new Dictionary<string, object>();
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), acdc);
                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo, out outDic);
                if (val)
                {
                    if (outDic.ContainsKey("acdc"))
                    {
                        // The stored object must be a boxed ACDCMode or a boxed value of its
                        // underlying type for this unboxing cast to succeed.
                        acdc = (ACDCMode)outDic["acdc"];
                    }
                    else
                    {
                        val = false;
                    }
                }
            }
            return val;
        }

        /// <summary>
        /// Per-phase read keyed by "frequency"; the phase value and the initial 0 both go into the
        /// request, matching the two parameters.
        /// </summary>
        public bool GetPowerACFrequency(PhaseSelection phase, out double frequency)
        {
            bool val = false;
            frequency = 0;

            if (iDevice != null)
            {
                Dictionary<string, object> outDic = new Dictionary<string, object>();
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), phase, frequency);

                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo, out outDic);
                if (val)
                {
                    if (outDic.ContainsKey("frequency"))
                    {
                        frequency = (double)outDic["frequency"];
                    }
                    else
                    {
                        val = false;
                    }
                }
            }
            return val;
        }

        /// <summary>
        /// Keyed by "degree", with 0 on failure.
        /// </summary>
        public bool GetPowerACPhaseDegree(PhaseSelection phase, out double degree)
        {
            bool val = false;
            degree = 0;

            if (iDevice != null)
            {
                Dictionary<string, object> outDic = new Dictionary<string, object>();
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), phase, degree);
                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo, out outDic);
                if (val)
                {
                    if (outDic.ContainsKey("degree"))
                    {
                        degree = (double)outDic["degree"];
                    }
                    else
                    {
                        val = false;
                    }
                }
            }
            return val;
        }

        /// <summary>
        /// The AC and DC voltage reads both use the key "voltage"; only the method name taken from
        /// GetCurrentMethod tells the remote side which one is meant.
        /// </summary>
        public bool GetPowerACVoltage(PhaseSelection phase, out double voltage)
        {
            bool val = false;
            voltage = 0;

            if (iDevice != null)
            {
                Dictionary<string, object> outDic = new Dictionary<string, object>();
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), phase, voltage);

                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo, out outDic);
                if (val)
                {
                    if (outDic.ContainsKey("voltage"))
                    {
                        voltage = (double)outDic["voltage"];
                    }
                    else
                    {
                        val = false;
                    }
                }
            }
            return val;
        }

        /// <summary>
        /// The key is "current", the parameter's name, not the method's CurrentLimit wording; in
        /// this class each getter's key equals its out parameter's name.
        /// </summary>
        public bool GetPowerCurrentLimit(PhaseSelection phase, out double current)
        {
            bool val = false;
            current = 0;

            if (iDevice != null)
            {
                Dictionary<string, object> outDic = new Dictionary<string, object>();
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), phase, current);

                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo, out outDic);
                if (val)
                {
                    if (outDic.ContainsKey("current"))
                    {
                        current = (double)outDic["current"];
                    }
                    else
                    {
                        val = false;
                    }
                }
            }
            return val;
        }

        /// <summary>
        /// Same key as the AC voltage read; the name GetPowerDCVoltage in the request is what
        /// selects DC.
        /// </summary>
        public bool GetPowerDCVoltage(PhaseSelection phase, out double voltage)
        {
            bool val = false;
            voltage = 0;

            if (iDevice != null)
            {
                Dictionary<string, object> outDic = new Dictionary<string, object>();
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), phase, voltage);

                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo, out outDic);
                if (val)
                {
                    if (outDic.ContainsKey("voltage"))
                    {
                        voltage = (double)outDic["voltage"];
                    }
                    else
                    {
                        val = false;
                    }
                }
            }
            return val;
        }

        /// <summary>
        /// Device-wide read; None is the fallback, so None together with false means the read
        /// failed.
        /// </summary>
        public bool GetPowerOutputMode(out PowerOutputMode output)
        {
            bool val = false;
            output = PowerOutputMode.None;

            if (iDevice != null)
            {
                Dictionary<string, object> outDic = new Dictionary<string, object>();
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), output);

                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo, out outDic);
                if (val)
                {
                    if (outDic.ContainsKey("output"))
                    {
                        output = (PowerOutputMode)outDic["output"];
                    }
                    else
                    {
                        val = false;
                    }
                }
            }
            return val;
        }

        /// <summary>
        /// Keyed by "power", not by the method's PowerLimit wording.
        /// </summary>
        public bool GetPowerPowerLimit(PhaseSelection phase, out double power)
        {
            bool val = false;
            power = 0;

            if (iDevice != null)
            {
                Dictionary<string, object> outDic = new Dictionary<string, object>();
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), phase, power);

                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo, out outDic);
                if (val)
                {
                    if (outDic.ContainsKey("power"))
                    {
                        power = (double)outDic["power"];
                    }
                    else
                    {
                        val = false;
                    }
                }
            }
            return val;
        }

        /// <summary>
        /// Device-wide read with Stop as the fallback value.
        /// </summary>
        public bool GetPowerStatus(out StatusMode status)
        {
            bool val = false;
            status = StatusMode.Stop;

            if (iDevice != null)
            {
                Dictionary<string, object> outDic = new Dictionary<string, object>();
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), status);

                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo, out outDic);
                if (val)
                {
                    if (outDic.ContainsKey("status"))
                    {
                        status = (StatusMode)outDic["status"];
                    }
                    else
                    {
                        val = false;
                    }
                }
            }
            return val;
        }

        /// <summary>
        /// Setters send the value in the serialized arguments and return only the success flag from
        /// the overload without outputs; nothing is read back.
        /// </summary>
        public bool SetPowerACDCMode(ACDCMode acdc)
        {
            bool val = false;

            if (iDevice != null)
            {
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), acdc);

                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo);
            }
            return val;
        }

        /// <summary>
        /// phase must come before frequency, matching the signature order in which GetMethodInfo
        /// lists ParamNames.
        /// </summary>
        public bool SetPowerACFrequency(PhaseSelection phase, double frequency)
        {
            bool val = false;

            if (iDevice != null)
            {
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), phase, frequency);

                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo);
            }
            return val;
        }

        public bool SetPowerACPhaseDegree(PhaseSelection phase, double degree)
        {
            bool val = false;

            if (iDevice != null)
            {
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), phase, degree);

                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo);
            }
            return val;
        }

        public bool SetPowerACVoltage(PhaseSelection phase, double voltage)
        {
            bool val = false;

            if (iDevice != null)
            {
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), phase, voltage);

                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo);
            }
            return val;
        }

        public bool SetPowerCurrentLimit(PhaseSelection phase, double current)
        {
            bool val = false;

            if (iDevice != null)
            {
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), phase, current);

                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo);
            }
            return val;
        }

        /// <summary>
        /// Sends a DC voltage under this method's own name, which is what separates it from
        /// SetPowerACVoltage with the same parameter list.
        /// </summary>
        public bool SetPowerDCVoltage(PhaseSelection phase, double voltage)
        {
            bool val = false;

            if (iDevice != null)
            {
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), phase, voltage);

                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo);
            }
            return val;
        }

        /// <summary>
        /// Device-wide: output is the only argument.
        /// </summary>
        public bool SetPowerOutputMode(PowerOutputMode output)
        {
            bool val = false;

            if (iDevice != null)
            {
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), output);

                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo);
            }
            return val;
        }

        public bool SetPowerPowerLimit(PhaseSelection phase, double power)
        {
            bool val = false;

            if (iDevice != null)
            {
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), phase, power);

                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo);
            }
            return val;
        }

        public bool SetPowerStatus(StatusMode status)
        {
            bool val = false;

            if (iDevice != null)
            {
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), status);

                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo);
            }
            return val;
        }

        /// <summary>
        /// Sends a list of steps and a repeat count in one call; the step objects are serialized by
        /// Newtonsoft.Json along with the other arguments. The return value is the call's success,
        /// while errorMsg carries any text the outputs provide.
        /// </summary>
        public bool StartExecuteSequence(List<TACPowerSequenceStep> stepList, int repeatCount, out string errorMsg)
        {
            bool val = false;
            // Starts empty so that a missing entry leaves an empty message; it also has to be set
            // before GetMethodInfo reads it.
            errorMsg = "";


            if (iDevice != null)
            {
                Dictionary<string, object> outDic = new Dictionary<string, object>();
                // Three values for three parameters, errorMsg included, in declaration order.
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), stepList, repeatCount, errorMsg);

              
                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo, out outDic);
                // Outputs are read regardless of val, unlike the getters, so the dictionary is
                // checked for null first.
                if (outDic != null)
                {
                    if (outDic.ContainsKey("errorMsg"))
                    {
                        // A reference cast: a stored null gives a null errorMsg, and a non-string
                        // value throws InvalidCastException.
                        errorMsg = (string)outDic["errorMsg"];
                    }
                }
            }

            return val;
        }

        /// <summary>
        /// No parameters, so GetMethodInfo receives an empty argument array that matches the empty
        /// parameter list.
        /// </summary>
        public bool StopExecuteSequence()
        {
            bool val = false;

            if (iDevice != null)
            {
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod());

                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo);
            }

            return val;
        }

        /// <summary>
        /// Device-wide setter; funcMode is the only argument.
        /// </summary>
        public bool SetPowerFuncMode(PowerFuncMode funcMode)
        {
            bool val = false;

            if (iDevice != null)
            {
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), funcMode);

                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo);
            }
            return val;
        }

        /// <summary>
        /// Reads the function mode with CV as the fallback; the key "funcMode" follows the out
        /// parameter's name like the other getters.
        /// </summary>
        public bool GetPowerFuncMode(out PowerFuncMode funcMode)
        {
            bool val = false;
            funcMode = PowerFuncMode.CV;

            if (iDevice != null)
            {
                Dictionary<string, object> outDic = new Dictionary<string, object>();
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), funcMode);

                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo, out outDic);
                if (val)
                {
                    if (outDic.ContainsKey("funcMode"))
                    {
                        // Unboxing needs a boxed PowerFuncMode or a boxed value of its underlying
                        // type.
                        funcMode = (PowerFuncMode)outDic["funcMode"];
                    }
                    else
                    {
                        val = false;
                    }
                }
            }
            return val;
        }
    }
}
