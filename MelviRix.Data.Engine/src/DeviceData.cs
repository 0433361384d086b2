using System;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;

namespace MelviRix.Data.Engine
{
    /// <summary>
    /// A task's copy of one device's data. Each OnExecute pulls the scans the device has stored
    /// since the last call into the task's provider for that device.
    /// </summary>
    public class DeviceData : IExecutable
    {
        // ==================== Fields ====================
        private IDevice device;
        private IDataProvider provider;

        // ==================== Constructor & Destructor ====================
        /// <summary>
        /// provider must have the device's channels, so its scans are the size of the device's.
        /// It may be empty; the first data then set its origin, time and interval.
        /// </summary>
        public DeviceData(IDevice device, IDataProvider provider)
        {
            this.device = device;
            this.provider = provider;
        }

        // ==================== Public Method ====================
        public void OnExecute(long count)
        {
            long startNo, endNo;
            device.GetDataRange(out startNo, out endNo);
            if (startNo < 0 || endNo < 0)
            {
                // the device has no data yet
                return;
            }

            if (!DataProviderHelper.IsDataProviderReady(provider))
            {
                // The first data: the device's newest block, whose origin, time and interval
                // the empty provider takes over.
                IDataProvider data = device.GetData();
                if (data != null && data.DataNum > 0)
                {
                    provider.AppendData(data);
                }
            }
            else if (provider.NextNo <= endNo)
            {
                // Only the scans after the last one copied. When the device no longer holds
                // them, it answers from its oldest scan and the gap is filled as lack data.
                long fromNo = provider.NextNo;
                long toNo = endNo;
                byte[] dataBuf;
                device.ReadData(ref fromNo, ref toNo, out dataBuf);
                if (dataBuf != null && dataBuf.Length > 0)
                {
                    provider.AppendData(fromNo, dataBuf);
                }
            }
        }

        /// <summary>
        /// True once the provider holds data of the device.
        /// </summary>
        public bool IsDeviceDataReady()
        {
            return DataProviderHelper.IsDataProviderReady(provider) && provider.DataNum > 0;
        }

        public IDataProvider GetDataProvider()
        {
            return provider;
        }
    }
}
