/*
 * Client-side proxy for a DC power supply in a running test. Each method turns its own signature
 * and arguments into command JSON with DeviceTools.GetMethodInfo. It sends that JSON for devName
 * through iDevice.ExecuteOnDeviceEx, where iDevice and devName come from DeviceCommon. Setters
 * return whatever that call returns. Getters pass their out parameters along as placeholders, then
 * read the reply dictionary by parameter name. A missing key turns a successful call into false.
 * With no iDevice, every method returns false and leaves its out values at their defaults.
 */
using System.Collections.Generic;
using System.Reflection;
using MelviRix.DriverEx;

namespace MelviRix.Test.Panel.DeviceController
{
    /// <summary>
    /// Created by DeviceControllerManager.GetDeviceController after the server confirms that the
    /// named device supports IDevDCPower.
    /// </summary>
    public class DeviceDCPower : DeviceCommon, IDevDCPower
    {
        public DeviceDCPower(IRemoteDeviceControl iDevice, string devName) : base(iDevice, devName)
        {
        }

        /// <summary>
        /// MethodBase.GetCurrentMethod puts this method's own name and parameter list in the
        /// command, so the method name and argument order must match what the device side expects.
        /// </summary>
        public bool SetPowerACDCMode(ACDCMode acdc)
        {
            bool retval = false;
            if (iDevice != null)
            {
                // The enum value is sent as an argument; on the way back, enums are rebuilt by
                // number or by name.
                var commandJson = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), acdc);
                retval = iDevice.ExecuteOnDeviceEx(devName, commandJson);
            }
            return retval;
        }

        public bool SetPowerOutputMode(PowerOutputMode output)
        {
            bool retval = false;
            if (iDevice != null)
            {
                var commandJson = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), output);
                retval = iDevice.ExecuteOnDeviceEx(devName, commandJson);
            }
            return retval;
        }

        public bool SetPowerStatus(StatusMode status)
        {
            bool retval = false;
            if (iDevice != null)
            {
                var commandJson = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), status);
                retval = iDevice.ExecuteOnDeviceEx(devName, commandJson);
            }
            return retval;
        }

        public bool SetPowerVoltage(double voltage)
        {
            bool retval = false;
            if (iDevice != null)
            {
                var commandJson = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), voltage);
                retval = iDevice.ExecuteOnDeviceEx(devName, commandJson);
            }
            return retval;
        }

        public bool SetPowerCurrent(double current)
        {
            bool retval = false;
            if (iDevice != null)
            {
                var commandJson = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), current);
                retval = iDevice.ExecuteOnDeviceEx(devName, commandJson);
            }
            return retval;
        }

        public bool SetPowerPower(double power)
        {
            bool retval = false;
            if (iDevice != null)
            {
                var commandJson = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), power);
                retval = iDevice.ExecuteOnDeviceEx(devName, commandJson);
            }
            return retval;
        }

        /// <summary>
        /// Both bounds go in one command, in the order of the parameters.
        /// </summary>
        public bool SetPowerVoltageLimit(double min, double max)
        {
            bool retval = false;
            if (iDevice != null)
            {
                var commandJson = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), min, max);
                retval = iDevice.ExecuteOnDeviceEx(devName, commandJson);
            }
            return retval;
        }

        public bool SetPowerCurrentLimit(double min, double max)
        {
            bool retval = false;
            if (iDevice != null)
            {
                var commandJson = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), min, max);
                retval = iDevice.ExecuteOnDeviceEx(devName, commandJson);
            }
            return retval;
        }

        /// <summary>
        /// Getter pattern: the out parameter is set to a default before any call, so the caller
        /// always gets a value, even when the call fails.
        /// </summary>
        public bool GetPowerACDCMode(out ACDCMode acdc)
        {
            bool retval = false;
            acdc = (ACDCMode) 0;
            if (iDevice != null)
            {
                var outParam = new Dictionary<string, object>();
                // The placeholder value is sent only so the command lists every parameter; the
                // real value comes back in outParam.
                var commandJson = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), acdc);
                retval = iDevice.ExecuteOnDeviceEx(devName, commandJson, out outParam);
                if (retval)
                {
                    // The key must equal the parameter name, since outputs are matched to the
                    // command's parameter names.
                    if (outParam.ContainsKey("acdc"))
                        acdc = (ACDCMode) outParam["acdc"];
                    else
                        retval = false;
                }
            }
            return retval;
        }

        public bool GetPowerOutputMode(out PowerOutputMode output)
        {
            bool retval = false;
            // The default here is the enum value 1, unlike GetPowerACDCMode, which defaults to 0.
            output = (PowerOutputMode) 1;
            if (iDevice != null)
            {
                var outParam = new Dictionary<string, object>();
                var commandJson = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), output);
                retval = iDevice.ExecuteOnDeviceEx(devName, commandJson, out outParam);
                if (retval)
                {
                    if (outParam.ContainsKey("output"))
                        output = (PowerOutputMode) outParam["output"];
                    else
                        retval = false;
                }
            }
            return retval;
        }

        public bool GetPowerStatus(out StatusMode status)
        {
            bool retval = false;
            // The default is StatusMode value 1 when the call fails or iDevice is null.
            status = (StatusMode) 1;
            if (iDevice != null)
            {
                var outParam = new Dictionary<string, object>();
                var commandJson = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), status);
                retval = iDevice.ExecuteOnDeviceEx(devName, commandJson, out outParam);
                if (retval)
                {
                    if (outParam.ContainsKey("status"))
                        status = (StatusMode) outParam["status"];
                    else
                        retval = false;
                }
            }
            return retval;
        }

        public bool GetPowerVoltage(out double voltage)
        {
            bool retval = false;
            // NaN marks "no reading", so a failed read cannot be taken for a real 0 V.
            voltage = double.NaN;
            if (iDevice != null)
            {
                var outParam = new Dictionary<string, object>();
                var commandJson = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), voltage);
                retval = iDevice.ExecuteOnDeviceEx(devName, commandJson, out outParam);
                if (retval)
                {
                    // A boxed double is expected here; the manager deserializes ref/out doubles to
                    // double, and NaN or infinities from their string forms.
                    if (outParam.ContainsKey("voltage"))
                        voltage = (double) outParam["voltage"];
                    else
                        retval = false;
                }
            }
            return retval;
        }

        public bool GetPowerCurrent(out double current)
        {
            bool retval = false;
            current = double.NaN;
            if (iDevice != null)
            {
                var outParam = new Dictionary<string, object>();
                var commandJson = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), current);
                retval = iDevice.ExecuteOnDeviceEx(devName, commandJson, out outParam);
                if (retval)
                {
                    // As with voltage, current stays NaN unless the call succeeds and returns the
                    // key.
                    if (outParam.ContainsKey("current"))
                        current = (double) outParam["current"];
                    else
                        retval = false;
                }
            }
            return retval;
        }

        public bool GetPowerPower(out double power)
        {
            bool retval = false;
            power = double.NaN;
            if (iDevice != null)
            {
                var outParam = new Dictionary<string, object>();
                var commandJson = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), power);
                retval = iDevice.ExecuteOnDeviceEx(devName, commandJson, out outParam);
                if (retval)
                {
                    // The same key-by-parameter-name rule applies to the power reading.
                    if (outParam.ContainsKey("power"))
                        power = (double) outParam["power"];
                    else
                        retval = false;
                }
            }
            return retval;
        }

        public bool GetPowerVoltageLimit(out double min, out double max)
        {
            bool retval = false;
            min = double.NaN;
            max = double.NaN;
            if (iDevice != null)
            {
                var outParam = new Dictionary<string, object>();
                var commandJson = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), min, max);
                retval = iDevice.ExecuteOnDeviceEx(devName, commandJson, out outParam);
                if (retval)
                {
                    // Both bounds must come back; if either is missing, the call reports false,
                    // and min and max stay NaN.
                    if (outParam.ContainsKey("min") && outParam.ContainsKey("max"))
                    {
                        min = (double) outParam["min"];
                        max = (double) outParam["max"];
                    }
                    else
                        retval = false;
                }
            }
            return retval;
        }

        public bool GetPowerCurrentLimit(out double min, out double max)
        {
            bool retval = false;
            min = double.NaN;
            max = double.NaN;
            if (iDevice != null)
            {
                var outParam = new Dictionary<string, object>();
                var commandJson = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), min, max);
                retval = iDevice.ExecuteOnDeviceEx(devName, commandJson, out outParam);
                if (retval)
                {
                    // Same all-or-nothing rule for the current limits.
                    if (outParam.ContainsKey("min") && outParam.ContainsKey("max"))
                    {
                        min = (double) outParam["min"];
                        max = (double) outParam["max"];
                    }
                    else
                        retval = false;
                }
            }
            return retval;
        }

        public bool SetPowerFuncMode(PowerFuncMode funcMode)
        {
            var retval = false;
            if (iDevice != null)
            {
                // Sends the function mode as a single enum argument, like the other setters.
                string commandJson = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), funcMode);
                retval = iDevice.ExecuteOnDeviceEx(devName, commandJson);
            }
            return retval;
        }

        public bool SetPowerPowerLimit(double min, double max)
        {
            var retval = false;
            if (iDevice != null)
            {
                // The power limits are sent as a min/max pair, like the voltage and current
                // limits.
                string commandJson = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), min, max);
                retval = iDevice.ExecuteOnDeviceEx(devName, commandJson);
            }
            return retval;
        }

        /// <summary>
        /// The whole step list and the repeat count go in one command; errorMsg is sent empty and
        /// filled from the reply.
        /// </summary>
        public bool StartExecuteSequence(List<DCPowerSequenceStep> stepList, int repeatCount, out string errorMsg)
        {
            var retval = false;
            errorMsg = "";
            if (iDevice != null)
            {
                var outParam = new Dictionary<string, object>();
                string commandJson = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), stepList, repeatCount, errorMsg);
                retval = iDevice.ExecuteOnDeviceEx(devName, commandJson, out outParam);
                // errorMsg is read whether or not the call succeeded, so a failed start can still
                // explain itself.
                if (outParam != null && outParam.ContainsKey("errorMsg"))
                {
                    errorMsg = (string)outParam["errorMsg"];
                }
            }
            return retval;
        }

        public bool StopExecuteSequence()
        {
            var retval = false;
            if (iDevice != null)
            {
                // No arguments, so the command holds only the method description.
                string commandJson = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod());
                retval = iDevice.ExecuteOnDeviceEx(devName, commandJson);
            }
            return retval;
        }

        public bool GetPowerFuncMode(out PowerFuncMode funcMode)
        {
            var retval = false;
            // PowerFuncMode.Fixed is the value the caller sees when the call fails.
            funcMode = PowerFuncMode.Fixed;
            if (iDevice != null)
            {
                var outParam = new Dictionary<string, object>();
                var commandJson = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), funcMode);
                retval = iDevice.ExecuteOnDeviceEx(devName, commandJson, out outParam);
                if (retval)
                {
                    if (outParam.ContainsKey("funcMode"))
                        funcMode = (PowerFuncMode) outParam["funcMode"];
                    else
                        retval = false;
                }
            }
            return retval;
        }

        /// <summary>
        /// Unlike the voltage and current limit getters, this one defaults both bounds to 0, not
        /// NaN.
        /// </summary>
        public bool GetPowerPowerLimit(out double min, out double max)
        {
            bool retval = false;
            min = 0;
            max = 0;
            if (iDevice != null)
            {
                var outParam = new Dictionary<string, object>();
                var commandJson = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), min, max);
                retval = iDevice.ExecuteOnDeviceEx(devName, commandJson, out outParam);
                if (retval)
                {
                    // Both keys are required, as in the other limit getters; otherwise the method
                    // returns false, and min and max stay 0.
                    if (outParam.ContainsKey("min") && outParam.ContainsKey("max"))
                    {
                        min = (double) outParam["min"];
                        max = (double) outParam["max"];
                    }
                    else
                        retval = false;
                }
            }
            return retval;
        }
    }
}
