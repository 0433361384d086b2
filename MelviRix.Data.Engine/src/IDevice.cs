/*
 * Declares what a device offers the engine: add and drop references, start and stop, report
 * interval, setting, address and link status, and read, write and run commands on its data.
 */
using System;
using System.Collections.Generic;

using MelviRix.Data.Core;
using MelviRix.Test.Base;

namespace MelviRix.Data.Engine
{
    public interface IDevice
    {
        int AddReference();
        int Dereference();
        bool Start();
        bool Stop();
        Int64 GetInterval();
        DeviceSetting GetSetting();
        string GetAddress();
        DeviceCommStatus GetCommStatus();
        #region DataManager
        void GetDataRange(out Int64 startNo, out Int64 endNo);
        IDataProvider GetData();
        /// <summary>
        /// The numbers are passed by ref, so an implementation can return a range different from
        /// the one requested.
        /// </summary>
        bool ReadData(ref Int64 startNo, ref Int64 endNo, out byte[] dataBuf);
        bool ReadData(ref DateTime startTime, out byte[] dataBuf);
        int WriteData(Dictionary<int, double> DataDict);
        bool ExecuteOnDevice(string command, out string recvMessage);
        bool ExecuteOnDeviceEx(DriverEx.DevExecuteInfo info);
        bool CheckDeviceFunctionType(string iDevice);
        #endregion
    }
}
