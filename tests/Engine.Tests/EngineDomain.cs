using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

using MelviRix.Data.Core;
using MelviRix.Data.Engine;
using MelviRix.DriverEx;
using MelviRix.Test.Base;

// Test domains are made one at a time: Mono does not create AppDomains side by side reliably.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Engine.Tests
{
    /// <summary>
    /// Runs a DataEngine as the server does: in its own AppDomain whose entry assembly is this
    /// exe, so DriverHelper.LoadDrivers reads the Drivers/ folder beside it. The engine's state
    /// (drivers, BaseTime, task limit, device types) is static, so every test gets a fresh domain.
    /// </summary>
    public class EngineDomain : MarshalByRefObject, IDisposable
    {
        public static void Main()
        {
        }

        private AppDomain domain;
        private EngineDomain remote;

        public static EngineDomain Start()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            var domain = AppDomain.CreateDomain("server", null, new AppDomainSetup { ApplicationBase = bin });
            domain.ExecuteAssembly(Path.Combine(bin, "Engine.Tests.exe"));
            var server = new EngineDomain();
            server.domain = domain;
            server.remote = (EngineDomain)domain.CreateInstanceAndUnwrap(typeof(EngineDomain).Assembly.FullName, typeof(EngineDomain).FullName);
            return server;
        }

        public EngineDomain Remote => remote;

        public void Dispose()
        {
            remote.Shutdown();
            AppDomain.Unload(domain);
        }

        // ---- run inside the server domain ----

        private DataEngine engine;
        private Dictionary<long, DeviceSetting> devices = new Dictionary<long, DeviceSetting>();
        private ScanThread schedule;

        /// <summary>
        /// new DataEngine and Setup, then the device types of the loaded drivers are registered,
        /// as the server does with GetSupportedModbusDeviceList. Returns those device types.
        /// </summary>
        public string[] Setup(string endUserName, byte[] productInfo)
        {
            engine = new DataEngine();
            engine.Setup(endUserName, productInfo);

            ModbusDeviceInfo[] infos;
            int num = 0;
            engine.GetSupportedModbusDeviceList(out infos, ref num);
            DeviceHelper.Setup(infos.ToList());
            return infos.Select(i => i.description.devName).ToArray();
        }

        /// <summary>
        /// A device setting for a simulator on 127.0.0.1, its channels read from the device
        /// (RegisteGA10Device) and numbered as the database would, then mounted. Returns the
        /// channel tags, or null when registering or mounting fails.
        /// </summary>
        public string[] MountDevice(long id, string deviceType)
        {
            var setting = new DeviceSetting()
            {
                ID = id,
                Name = deviceType + "#" + id,
                DeviceType = ((int)DeviceHelper.DeviceType.CustomDev).ToString(),
                Address = DeviceHelper.MakeCustomAddress("Ethernet", "127.0.0.1", 0, deviceType),
                Channels = new ObservableCollection<DeviceChannelSetting>(),
            };

            DeviceSetting registed;
            if (!engine.RegisteGA10Device(setting, out registed))
            {
                return null;
            }
            for (int i = 0; i < registed.Channels.Count; i++)
            {
                registed.Channels[i].ID = id * 1000 + i;
                registed.Channels[i].DevID = id;
            }
            devices[id] = registed;

            return engine.MountDevice(registed) ? registed.Channels.Select(c => c.Channel.tagNo).ToArray() : null;
        }

        /// <summary>
        /// Sets alarm slot `slot` of the device channel, as the channel settings of the database do.
        /// </summary>
        public void SetAlarm(long devId, int chIndex, int slot, AlarmType type, double limit)
        {
            devices[devId].Channels[chIndex].Channel.alarmTypes[slot] = (short)type;
            devices[devId].Channels[chIndex].Channel.alarmValues[slot] = limit;
        }

        public bool UnmountDevice(long id)
        {
            return engine.UnmountDevice(devices[id]);
        }

        /// <summary>
        /// A test of one group holding every channel of the devices, in device order.
        /// </summary>
        public long CreateTask(long id, double interval, long[] deviceIds)
        {
            var test = new TestSetting() { ID = id, Interval = interval };
            var group = new TestGroupSetting() { ID = id, TestID = id, Name = "G1" };
            foreach (long devId in deviceIds)
            {
                foreach (var ch in devices[devId].Channels)
                {
                    group.Channels.Add(new TestChannelSetting() { Name = ch.Channel.tagNo, DevID = devId, DevChID = ch.ID, Channel = ch });
                }
            }
            test.Groups.Add(group);

            return engine.CreateTask(TaskType.DAQTask, test, deviceIds.Select(d => devices[d]).ToArray());
        }

        /// <summary>
        /// Starts the task and executes it every 100 ms on a scan thread, as DAQTestBase does.
        /// </summary>
        public bool Start(long id)
        {
            bool ret = engine.Start(id);
            schedule = new ScanThread() { Interval = new TimeSpan(0, 0, 0, 0, 100) };
            schedule.OnScan = (time, skip) => engine.Execute(id);
            schedule.Start();
            return ret;
        }

        public void StopSchedule()
        {
            schedule?.Stop(true);
        }

        /// <summary>
        /// Ends every thread the engine runs, so the domain can be unloaded.
        /// </summary>
        public void Shutdown()
        {
            StopSchedule();
            foreach (var setting in devices.Values)
            {
                while (engine.UnmountDevice(setting))
                {
                }
            }
            engine?.Finalizer();
        }

        public bool Stop(long id)
        {
            StopSchedule();
            engine.Stop(id);
            return engine.IsRunning(id);
        }

        public void DeleteTask(long id)
        {
            engine.DeleteTask(id);
        }

        /// <summary>
        /// The tags of the task's provider and each tag's values from its oldest to its newest
        /// scan; null while the task has no provider.
        /// </summary>
        public Tuple<string[], double[][]> GetData(long id)
        {
            IDataProvider provider = engine.GetDataProvider(id);
            if (provider == null)
            {
                return null;
            }
            long startNo, endNo;
            provider.GetDataRange(out startNo, out endNo);
            var values = new double[provider.TagNum][];
            for (int ch = 0; ch < provider.TagNum; ch++)
            {
                values[ch] = new double[Math.Max(0, endNo - startNo + 1)];
                for (long no = startNo; no <= endNo && no >= 0; no++)
                {
                    ushort status;
                    provider.GetData(ch, no, out values[ch][no - startNo], out status);
                }
            }
            return Tuple.Create(provider.Tags.Select(t => t.tagNo).ToArray(), values);
        }

        /// <summary>
        /// The status of the tag's newest scan in the task's provider; -1 while it has none.
        /// </summary>
        public int GetStatus(long id, int tagIndex)
        {
            IDataProvider provider = engine.GetDataProvider(id);
            long startNo = -1, endNo = -1;
            provider?.GetDataRange(out startNo, out endNo);
            if (endNo < 0)
            {
                return -1;
            }
            double value;
            ushort status;
            provider.GetData(tagIndex, endNo, out value, out status);
            return status;
        }

        public bool WriteData(long id, int tagIndex, double value)
        {
            return engine.WriteData(id, tagIndex, value);
        }

        /// <summary>
        /// Calls a driver method by name through the task, as the test layer does.
        /// </summary>
        public bool ExecuteOnDeviceEx(long id, long deviceId, string method, object[] args, string[] paramNames)
        {
            var info = new DevExecuteInfo();
            info.Method = new Method() { Name = method, ReturnType = "Boolean", Parameters = args.Select(a => new Paramter()).ToList() };
            info.Args = args.ToList();
            info.ParamNames = paramNames.ToList();
            return engine.ExecuteOnDeviceEx(id, devices[deviceId].Name, info);
        }
    }
}
