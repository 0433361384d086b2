/*
 * Declares the assembly-internal contract of a task: start, stop and running state, tag listing,
 * and data read through a provider or as raw bytes over a record range. It also covers alarm hold
 * and acknowledgement, devices reached by index, and writes by tag index. Commands reach a device
 * chosen by tag index or by name.
 */
using System.Collections.Generic;

using MelviRix.Data.Core;
using MelviRix.DriverEx;

namespace MelviRix.Data.Engine
{
    interface ITask
    {
        bool Start();
        void Stop();
        bool IsRunning();
        void Execute();
        bool GetTags(out List<TagInfo> tags);
        IDataProvider GetDataProvider();
        /// <summary>
        /// maxDataNum is -1 when left out, and the range comes back through the ref arguments.
        /// </summary>
        IDataProvider GetDataProvider(ref long startNo, ref long endNo, int maxDataNum = -1);
        void GetRawData(ref long startNo, ref long endNo, out byte[] dataBuf);
        void GetDataRange(out long startNo, out long endNo);
        bool GetAlarmHold();
        void AckAlarm();
        int GetDeviceNum();
        IDevice GetDevice(int index);
        bool UpdateData();
        bool WriteData(int tagIndex, double value);
        #region Device
        bool ExecuteOnDevice(int tagIndex, string command, out string recvMessage);
        bool ExecuteOnDevice(string devName, string command, out string recvMessage);
        #endregion

        #region MultiExecute
        bool ExecuteOnDeviceEx(int tagIndex, DevExecuteInfo command);
        bool ExecuteOnDeviceEx(string devName, DevExecuteInfo command);
        #endregion
        bool CheckDeviceFunctionType(string devName, string devFuncInterface);
        void GetFunctionTypeDevices(string devFuncInterface, out List<string> devNames);
    }
}
