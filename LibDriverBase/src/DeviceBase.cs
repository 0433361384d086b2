/*
 * Drives one device through a driver object. Setup builds the IComm link from CommParam and stores
 * the IDeviceComm driver, and later calls forward to that driver with the same link. Until Setup
 * has run, the null checks make most calls return false, zero or empty outputs. ExecuteOnDeviceEx
 * and CheckDeviceFunctionType reach driver members by reflection. That lets callers use methods
 * and interfaces that IDeviceComm does not declare.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Reflection;

using MelviRix.Log;
using MelviRix.Data.Core;
using MelviRix.DriverEx;


namespace MelviRix.Driver
{
    public class DeviceBase
    {
        public DeviceBase()
        {

        }

        /// <summary>
        /// 初始化设备
        /// </summary>
        /// <param name="param">通讯参数</param>
        /// <param name="driverName">驱动名称</param>
        /// <param name="channels">通道信息</param>
        /// <returns></returns>
        public virtual bool Setup(CommParam param, string driverName, List<ChannelInfo> channels)
        {
            bool ret = false;
            // The name must be a key registered by DriverHelper.LoadDrivers, which is the driver's
            // class name. An unknown name or a failed construction returns false and changes no
            // state.
            IDeviceComm device = DriverHelper.CreateDeviceComm(driverName);
            if (device != null)
            {
                ret = Setup(param, device, channels);
            }
            return ret;
        }
        public virtual bool Setup(CommParam param, IDeviceComm deviceComm, List<ChannelInfo> channels)
        {
            // comm is null when CommType is None, and the driver still receives that null.
            comm = MakeComm(param);
            device = deviceComm;
            // The driver always gets a fixed one-second interval here, along with the parameters
            // and channels.
            device.SetConfig(comm, param, new TimeSpan(0, 0, 1), channels);
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("DeviceBase Setup, connection string:{0}.", param.MakeConnectionString()));
            return true;
        }

        /// <summary>
        /// 连接设备
        /// </summary>
        /// <param name="reconnect">是否重新连接</param>
        /// <param name="config">配方数据</param>
        /// <returns>是否连接成功</returns>
        public virtual bool Connect(bool reconnect, byte[] config)
        {
            bool ret = false;
            if (device != null)
            {
                ret = device.Connect(comm, reconnect, config);
            }
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Connect to device, result:{0}", ret));
            return ret;
        }

        /// <summary>
        /// 断开设备
        /// </summary>
        /// <returns>是否断开成功</returns>
        public virtual bool Disconnect()
        {
            bool ret = false;
            if (device != null)
            {
                ret = device.Disconnect(comm);
            }
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Disconnect to device");
            return ret;
        }


        /// <summary>
        /// 检查配置的有效性
        /// </summary>
        /// <param name="offlineChannels">离线通道信息</param>
        /// <param name="channelValids">有效性检查结果</param>
        public virtual void CheckChannelConfig(List<ChannelInfo> offlineChannels, List<bool> channelValids)
        {
            if (device != null)
            {
                device.CheckChannelConfig(offlineChannels, channelValids);
            }
        }

        /// <summary>
        /// 读取设备基本信息
        /// </summary>
        /// <returns>是否读取成功</returns>
        public virtual bool ReadBasicInfo(out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            bool ret = false;
            if (device != null)
            {
                ret = device.ReadBasicInfo(comm, out serialNo, out interval, out fifoMode, out timeCalib);
            }
            else
            {
                // With no driver, the outputs get an empty serial number, a one-second interval
                // and both flags false.
                serialNo = "";
                interval = new TimeSpan(0, 0, 1);
                fifoMode = false;
                timeCalib = false;
            }
            return ret;
        }

        /// <summary>
        /// 读取设备通道信息
        /// </summary>
        /// <param name="channels">通道信息</param>
        /// <returns>是否读取成功</returns>
        public virtual bool ReadChannelInfo(out List<ChannelInfo> channels)
        {
            bool ret = false;
            if (device != null)
            {
                ret = device.ReadChannelInfo(comm, out channels);
            }
            else
            {
                channels = new List<ChannelInfo>();
            }
            return ret;
        }

        /// <summary>
        /// 更新通道信息，当设备驱动返回的通道信息和用户设定的通道信息不一致时，以用户设定的通道信息为准。
        /// </summary>
        /// <param name="channels">通道信息</param>
        public virtual void UpdateChannelInfo(List<ChannelInfo> channels)
        {
            if (device != null)
            {
                device.UpdateChannelInfo(channels);
            }
        }

        /// <summary>
        /// 读取测量数据
        /// </summary>
        /// <param name="dataTime">数据时间</param>
        /// <param name="dataDict">数据内容</param>
        /// <param name="configChanged">设备配置是否已更改</param>
        /// <returns>是否读取成功</returns>
        public virtual bool ReadData(out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            bool ret = false;
            if (device != null)
            {
                ret = device.ReadData(comm, out dataTime, out dataDict, out configChanged, out sessionChanged);
            }
            else
            {
                configChanged = false;
                sessionChanged = false;
                // DateTime.MinValue is what callers see when no driver has been set up.
                dataTime = DateTime.MinValue;
                dataDict = new Dictionary<int, List<double>>();
            }
            return ret;
        }

        /// <summary>
        /// 写数据
        /// </summary>
        /// <param name="dataDict">通道，数据</param>
        /// <returns>写成功的数目</returns>
        public virtual int WriteData(Dictionary<int, double> dataDict)
        {
            int ret = 0;
            if (device != null)
            {
                // Driver exceptions are logged, and the call then reports 0 values written.
                try
                {
                    ret = device.WriteData(comm, dataDict);
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed in DeviceBase.WriteData(). Ex:{0}", ex.Message));
                }
            }
            return ret;
        }

        /// <summary>
        /// the device has configure recipe or not
        /// </summary>
        /// <returns>true or false</returns>
        public virtual bool IsConfigRecipeEnabled()
        {
            bool ret = false;
            if (device != null)
            {
                ret = device.IsConfigRecipeEnabled();
            }
            return ret;
        }

        /// <summary>
        /// read the config recipe of device
        /// </summary>
        /// <param name="recipe">config recipe binary data </param>
        /// <returns>recipe is success or not</returns>
        public virtual bool ReadConfigRecipe(out byte[] recipe)
        {
            bool ret = false;
            recipe = null;
            if (device != null)
            {
                ret = device.ReadConfigRecipe(comm, out recipe);
            }
            return ret;
        }

        /// <summary>
        /// write config recipe from device
        /// </summary>
        /// <param name="recipe">recipe to write </param>
        /// <returns>write sucess or not </returns>
        public virtual bool SetConfigRecipe(byte[] recipe)
        {
            bool ret = false;
            if (device != null)
            {
                ret = device.SetConfigRecipe(comm, recipe);
            }
            return ret;
        }

        public bool ExecuteOnDevice(string command, out string recvMessage)
        {
            bool ret = false;
            if (device != null)
            {
                ret = device.ExecuteOnDevice(comm, command, out recvMessage);
            }
            else
            {
                recvMessage = "";
            }
            return ret;
        }

        public bool ExecuteOnDeviceEx(DevExecuteInfo info)
        {
            // Unlike most calls here, this one does not check device for null, so Setup must have
            // run first.
            Type t = device.GetType();

            // Candidates are the public methods with the requested name. The first whose return
            // type short name (e.g. "Boolean" for bool) and parameter count match is used.
            // Parameter types are not compared, so overloads with equal counts resolve to
            // whichever GetMethods lists first.
            var ms = t.GetMethods().Where(m => m.Name == info.Method.Name).ToList();
            var paraTypes = info.Method.Parameters;
            bool ret = false;
         
            MethodInfo method = null;
            foreach (var m in ms)
            { 
                var ps = m.GetParameters();
                if (m.ReturnType.Name.ToString() == info.Method.ReturnType && ps.Length == paraTypes.Count)
                {
                    method = m;
                    break;
                }
            }
            if (method == null)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("ExecuteOnDeviceEx failed, can't find the specify method, method name: {0}.", info.Method.Name));
                return false;
            }

            // An argument whose string form is NaN, PositiveInfinity, NegativeInfinity, or the
            // text of Double.MinValue or Double.MaxValue is replaced by that double. Such values
            // can therefore arrive as text. Null arguments stay null.
            object[] args = info.Args.ToArray();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i]?.ToString() == "NaN")
                {
                    args[i] = Double.NaN;
                }
                else if (args[i]?.ToString() == Double.MinValue.ToString())
                {
                    args[i] = Double.MinValue;
                }
                else if (args[i]?.ToString() == Double.MaxValue.ToString())
                {
                    args[i] = Double.MaxValue;
                }
                else if (args[i]?.ToString() == "NegativeInfinity")
                {
                    args[i] = Double.NegativeInfinity;
                }
                else if (args[i]?.ToString() == "PositiveInfinity")
                {
                    args[i] = Double.PositiveInfinity;
                }
            }
            if (method != null)
            {
                try
                {
                    // Invoke writes out and ref results back into the args array, which is why out
                    // values are read from args afterwards. The result is cast to bool. A method
                    // returning anything else throws, the catch logs it, and the call returns
                    // false.
                    ret = (bool)method.Invoke(device, args);
                    var outP = method.GetParameters().Where(pi => pi.IsOut);
                    info.OutArgs = new Dictionary<string, object>();
                    foreach (var p in outP)
                    {
                        // Out values are keyed by info.ParamNames at the parameter's position, so
                        // that list must line up with the method's parameters.
                        info.OutArgs[info.ParamNames[p.Position]] = args[p.Position];
                    }
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Method execute failed, device type: {0}, method name: {1}.", t, info.Method.Name));
                    LogWriter.Instance.WriteToLog(ex);
                }
            }
 
            return ret;
        }

        public bool CheckDeviceFunctionType(string iDevice)
        {
            // Matches an interface by its simple Type.Name, e.g. "IDeviceComm", without the
            // namespace. device must already be set.
            var devs = device.GetType().GetInterfaces();
            if (devs.Any(t =>
                 t.Name.Split('.').Last() == iDevice))
            {
                return true;

            }
            return false;
        }

        // ====================================================================
        // Internal Selections
        private static IComm MakeComm(CommParam param)
        {
            // RS232 and its aliases get SyncSerial, and SOCKET and its aliases get SyncSocket.
            // TM_CTL_GPIB and TM_CTL_ETHER get SyncTMCommProxy. Every other value except None gets
            // SyncTMComm, including USB, UDP and MQTT. None returns null.
            IComm comm = null;
            if (param.CommType == CommType.RS232)
            {
                SyncSerial comm2 = new SyncSerial();
                comm2.Setup(param.RS232, param.Timeout, param);
                comm = comm2;
            }
            else if (param.CommType == CommType.SOCKET)
            {
                comm = new SyncSocket(param.Ethernet.Host, param.Ethernet.Port, param.Timeout, param);
            }
            else if (param.CommType == CommType.TM_CTL_GPIB || param.CommType == CommType.TM_CTL_ETHER)
            {
                SyncTMCommProxy comm2 = new SyncTMCommProxy();
                comm2.Setup(param, param.Timeout);
                comm = comm2;
            }
            else if (param.CommType != CommType.None)
            {
                SyncTMComm comm2 = new SyncTMComm();
                comm2.Setup(param, param.Timeout);
                comm = comm2;
            }
            return comm;
        }

        // ====================================================================
        // Member fields
        protected IComm comm;
        /// <summary>
        /// Setup assigns comm and device together. DeviceBase calls no method on comm itself; it
        /// only passes comm to the driver.
        /// </summary>
        protected IDeviceComm device; 
    }
}
