/*
 * Controls an AC load remotely: each Get and Set method describes its own call through
 * DeviceTools.GetMethodInfo, which serializes the method's reflected name, parameter list and
 * current argument values to JSON. It then passes that string with devName to the inherited
 * iDevice.ExecuteOnDeviceEx. Getters use the overload that returns a dictionary of output values
 * and copy out the single entry named after their out parameter; setters use the overload that
 * returns only success. Nothing is cached between calls, so each request stands alone and the
 * class adds no ordering rules of its own.
 */
using MelviRix.DriverEx;
using System.Collections.Generic;

namespace MelviRix.Test.Panel.DeviceController
{
    /// <summary>
    /// Holds no fields of its own; iDevice and devName come from DeviceCommon and are read on each
    /// call, so a null iDevice makes each Get and Set method return false without sending anything.
    /// </summary>
    class DeviceTACLoad : DeviceCommon, IDevTACLoad
    {
        /// <summary>
        /// Passes both values to DeviceCommon unchanged; devName is what each later request names
        /// as its target device.
        /// </summary>
        public DeviceTACLoad(IRemoteDeviceControl iDevice, string devName) : base(iDevice, devName)
        {
        }
        /// <summary>
        /// Returns true only when the remote call succeeds and its outputs hold a "crestFactor"
        /// entry; otherwise crestFactor is left at 0 and false is returned.
        /// </summary>
        public bool GetACLoadCrestFactor(PhaseSelection phase, out double crestFactor)
        {
            bool val = false;
            // The out parameter must be assigned before GetMethodInfo reads it below, and 0 is
            // also the value seen on failure, which a caller can't tell from a real zero without
            // checking the return value.
            crestFactor = 0;

            if (iDevice != null)
            {
                Dictionary<string, object> outDic = new Dictionary<string, object>();
                // GetCurrentMethod gives this method's own signature, so the request names
                // GetACLoadCrestFactor with parameters phase and crestFactor. One value per
                // parameter is required, the out one included: passing only phase would give 1
                // value against 2 parameters and GetMethodInfo would throw.
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), phase, crestFactor);

                // The out overload supplies outDic with the returned values; it is read only when
                // the call reports success.
                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo, out outDic);
                if (val)
                {
                    // The key matches the out parameter's name, which GetMethodInfo also sent in
                    // ParamNames, so renaming the parameter means changing this literal too. A
                    // successful call whose outputs lack the key still counts as a failure.
                    if (outDic.ContainsKey("crestFactor"))
                    {
                        // Unboxing needs the stored object to be a boxed double; a boxed int or
                        // any other type throws InvalidCastException here rather than producing
                        // false.
                        crestFactor = (double)outDic["crestFactor"];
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
        /// Same request and reply flow as the crest factor read, keyed by "current"; on failure
        /// current stays 0.
        /// </summary>
        public bool GetACLoadCurrent(PhaseSelection phase, out double current)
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
        /// Same flow keyed by "degree", with 0 left in place on failure.
        /// </summary>
        public bool GetACLoadDegree(PhaseSelection phase, out double degree)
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
        /// Reads an enum rather than a number: the unboxing cast below accepts a boxed PFMode or a
        /// boxed value of PFMode's underlying type, and anything else throws.
        /// </summary>
        public bool GetACLoadPFMode(PhaseSelection phase, out PFMode pfMode)
        {
            bool val = false;
            // PObject is only the fallback left when the read fails, so it means something only
            // when true is returned.
            pfMode = PFMode.PObject;

            if (iDevice != null)
            {
                Dictionary<string, object> outDic = new Dictionary<string, object>();
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), phase, pfMode);

                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo, out outDic);
                if (val)
                {
                    if (outDic.ContainsKey("pfMode"))
                    {
                        pfMode = (PFMode)outDic["pfMode"];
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
        /// Returns a flag through the "limitOn" entry; because the fallback is false, a false
        /// limitOn is a real reading only when the method returns true.
        /// </summary>
        public bool GetACLoadPhaseLimit(PhaseSelection phase, out bool limitOn)
        {
            bool val = false;
            limitOn = false;

            if (iDevice != null)
            {
                Dictionary<string, object> outDic = new Dictionary<string, object>();
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), phase, limitOn);

                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo, out outDic);
                if (val)
                {
                    if (outDic.ContainsKey("limitOn"))
                    {
                        limitOn = (bool)outDic["limitOn"];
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
        /// Same flow keyed by "power", with 0 on failure.
        /// </summary>
        public bool GetACLoadPower(PhaseSelection phase, out double power)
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
        /// Same flow keyed by "powerFactor", with 0 on failure.
        /// </summary>
        public bool GetACLoadPowerFactor(PhaseSelection phase, out double powerFactor)
        {
            bool val = false;
            powerFactor = 0;

            if (iDevice != null)
            {
                Dictionary<string, object> outDic = new Dictionary<string, object>();
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), phase, powerFactor);

                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo, out outDic);
                if (val)
                {
                    if (outDic.ContainsKey("powerFactor"))
                    {
                        powerFactor = (double)outDic["powerFactor"];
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
        /// Same flow keyed by "resistance", with 0 on failure.
        /// </summary>
        public bool GetACLoadResistance(PhaseSelection phase, out double resistance)
        {
            bool val = false;
            resistance = 0;

            if (iDevice != null)
            {
                Dictionary<string, object> outDic = new Dictionary<string, object>();
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), phase, resistance);

                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo, out outDic);
                if (val)
                {
                    if (outDic.ContainsKey("resistance"))
                    {
                        resistance = (double)outDic["resistance"];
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
        /// Device-wide read with no phase parameter, so GetMethodInfo receives only status to match
        /// the single parameter. A failed read leaves Stop, which looks like a stopped load unless
        /// the return value is checked.
        /// </summary>
        public bool GetACLoadStatus(out StatusMode status)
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
        /// Fallback is CC; the cast below needs a boxed ACLoadWorkMode or a boxed value of its
        /// underlying type.
        /// </summary>
        public bool GetACLoadWorkMode(PhaseSelection phase, out ACLoadWorkMode workMode)
        {
            bool val = false;
            workMode = ACLoadWorkMode.CC;

            if (iDevice != null)
            {
                Dictionary<string, object> outDic = new Dictionary<string, object>();
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), phase, workMode);

                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo, out outDic);
                if (val)
                {
                    if (outDic.ContainsKey("workMode"))
                    {
                        workMode = (ACLoadWorkMode)outDic["workMode"];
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
        /// Setters send the new value inside the serialized arguments and return only
        /// ExecuteOnDeviceEx's success flag. Nothing is read back, so confirming that the device
        /// took the value needs the matching getter.
        /// </summary>
        public bool SetACLoadCrestFactor(PhaseSelection phase, double crestFactor)
        {
            bool val = false;

            if (iDevice != null)
            {
                // Values must follow declaration order, phase then crestFactor, because Args is
                // serialized in the order given, beside ParamNames in signature order.
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), phase, crestFactor);

                // The overload without an output dictionary is used because no result besides
                // success is read.
                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo);
            }
            return val;
        }

        /// <summary>
        /// Same send-only flow for the current setting.
        /// </summary>
        public bool SetACLoadCurrent(PhaseSelection phase, double current)
        {
            bool val = false;

            if (iDevice != null)
            {
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), phase, current);

                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo);
            }
            return val;
        }

        public bool SetACLoadDegree(PhaseSelection phase, double degree)
        {
            bool val = false;

            if (iDevice != null)
            {
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), phase, degree);

                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo);
            }
            return val;
        }

        /// <summary>
        /// Sends the enum value as it is; its JSON form is whatever the serializer in GetMethodInfo
        /// produces.
        /// </summary>
        public bool SetACLoadPFMode(PhaseSelection phase, PFMode pfMode)
        {
            bool val = false;

            if (iDevice != null)
            {
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), phase, pfMode);

                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo);
            }
            return val;
        }

        /// <summary>
        /// limitOn here is the requested state; the return value says only whether the call went
        /// through.
        /// </summary>
        public bool SetACLoadPhaseLimit(PhaseSelection phase, bool limitOn)
        {
            bool val = false;

            if (iDevice != null)
            {
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), phase, limitOn);

                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo);
            }
            return val;
        }

        public bool SetACLoadPower(PhaseSelection phase, double power)
        {
            bool val = false;

            if (iDevice != null)
            {
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), phase, power);

                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo);
            }
            return val;
        }

        public bool SetACLoadPowerFactor(PhaseSelection phase, double powerFactor)
        {
            bool val = false;

            if (iDevice != null)
            {
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), phase, powerFactor);

                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo);
            }
            return val;
        }

        public bool SetACLoadResistance(PhaseSelection phase, double resistance)
        {
            bool val = false;

            if (iDevice != null)
            {
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), phase, resistance);

                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo);
            }
            return val;
        }

        /// <summary>
        /// Device-wide like the status read: a single argument for the single parameter.
        /// </summary>
        public bool SetACLoadStatus(StatusMode status)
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
        /// Same send-only flow; workMode goes after phase to match the signature.
        /// </summary>
        public bool SetACLoadWorkMode(PhaseSelection phase, ACLoadWorkMode workMode)
        {
            bool val = false;

            if (iDevice != null)
            {
                string methodInfo = DeviceTools.GetMethodInfo(System.Reflection.MethodBase.GetCurrentMethod(), phase, workMode);

                val = iDevice.ExecuteOnDeviceEx(devName, methodInfo);
            }
            return val;
        }
    }
}
