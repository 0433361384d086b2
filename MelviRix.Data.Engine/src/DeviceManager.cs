using System;
using System.Collections.Generic;
using System.Threading;
using MelviRix.Log;
using MelviRix.Test.Base;

namespace MelviRix.Data.Engine
{
    /// <summary>
    /// Keeps one running DeviceRunner per device ID. A device mounted twice shares its runner and
    /// counts one more reference; the runner stops when its last reference is freed.
    /// </summary>
    public class DeviceManager
    {
        // ==================== Fields ====================
        private Dictionary<long, IDevice> devices = new Dictionary<long, IDevice>();

        private ReaderWriterLock rwLock = new ReaderWriterLock();
        private readonly int lockTimeout = 10000;

        /// <summary>
        /// Wait between two connect attempts of a device that does not answer.
        /// </summary>
        private static readonly TimeSpan retryInterval = new TimeSpan(0, 0, 5);

        // ==================== Public Method ====================
        /// <summary>
        /// Returns the device's runner, started, or null when no runner can be made for the
        /// setting (for example a device type that is not a number).
        /// </summary>
        public IDevice AllocDevice(DeviceSetting setting)
        {
            IDevice dev = null;
            bool created = false;
            try
            {
                using (new WriterLockWrapper(rwLock, lockTimeout))
                {
                    if (!devices.TryGetValue(setting.ID, out dev))
                    {
                        dev = new DeviceRunner(setting, retryInterval);
                        devices.Add(setting.ID, dev);
                        created = true;
                    }
                    dev.AddReference();
                }

                // Only a new runner is started; a shared one is already scanning.
                if (created)
                {
                    dev.Start();
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to alloc device[Name:{0}, ID:{1}] in DeviceManager.AllocDevice().", setting.Name, setting.ID));
                LogWriter.Instance.WriteToLog(ex);
                dev = null;
            }
            return dev;
        }

        /// <summary>
        /// Drops one reference. The last one stops the runner (its scan thread disconnects the
        /// device) and forgets it. False when no device has this ID.
        /// </summary>
        public bool FreeDevice(long id)
        {
            IDevice dev = null;
            using (new WriterLockWrapper(rwLock, lockTimeout))
            {
                if (devices.TryGetValue(id, out dev))
                {
                    if (dev.Dereference() <= 0)
                    {
                        devices.Remove(id);
                    }
                    else
                    {
                        dev = null;
                    }
                }
                else
                {
                    return false;
                }
            }

            // Stopped outside the lock, because Stop waits for the scan thread to end.
            if (dev != null)
            {
                dev.Stop();
            }
            return true;
        }

        /// <summary>
        /// The mounted device with this ID, or null.
        /// </summary>
        public IDevice GetDevice(long id)
        {
            IDevice dev = null;
            using (new ReaderLockWrapper(rwLock, lockTimeout))
            {
                devices.TryGetValue(id, out dev);
            }
            return dev;
        }

        /// <summary>
        /// Connects once to the device of the setting and reads its information. An empty channel
        /// list is filled with the device's channels. The device is disconnected again; nothing is
        /// mounted.
        /// </summary>
        public static bool RegisteDevice(DeviceSetting setting, out DeviceSetting registedDevice)
        {
            bool ret = false;
            registedDevice = null;
            try
            {
                DeviceRunner runner = new DeviceRunner(setting, retryInterval);
                ret = runner.TryConnectDevice(out registedDevice);
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to registe device[Name:{0}] in DeviceManager.RegisteDevice().", setting.Name));
                LogWriter.Instance.WriteToLog(ex);
            }
            return ret;
        }
    }
}
