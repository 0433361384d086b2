/*
 * Declares what the server can do with one open test: attach and detach sessions, change its
 * setting, run it (start, stop, cancel, reset, trigger), read its recorded data and marks, and
 * pass writes and commands to its devices. TestRegistry stores instances by test id and decides
 * removal through IsUnused alone, so that method decides how long a test stays open.
 */
using System;
using System.Collections.Generic;
using MelviRix.Data.Core;
using MelviRix.Message;
using MelviRix.Server.Base;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;

namespace MelviRix.Server.Test
{
    /// <summary>
    /// One open test as the service uses it: the public operations of DAQTestBase.
    /// </summary>
    public interface ITest
    {
        long ID { get; }
        string Name { get; }
        TestRunStatus Status { get; }
        string DataFolder { get; }
        string FileFullPath { get; }
        bool AlarmHold { get; }

        void Setup(DeviceSetting[] devices);
        ErrorCode Open(Session session, ConfigdataEntities context, long testID, out TestSetting testSetting);
        ErrorCode Close(Guid sessionID);
        ErrorCode UpdateSetting(Session session, ConfigdataEntities context, TestSetting ts);
        /// <summary>
        /// TestRegistry calls this while holding its lock, once per held test in RemoveUnused, and
        /// drops the test when it returns true; a true result while a session or run still needs
        /// the test would lose it from the registry.
        /// </summary>
        bool IsUnused();
        TestSetting GetTestSetting();

        ErrorCode Start(ConfigdataEntities context);
        ErrorCode Stop(ConfigdataEntities context, TestRunStatus status);
        ErrorCode Cancel(ConfigdataEntities context);
        ErrorCode Reset(ConfigdataEntities context, TestSetting ts);
        ErrorCode TriggerTest(ConfigdataEntities context, int triggerType, object param, out bool testChanged);
        ErrorCode CancelPartialTest(ConfigdataEntities context, TestSetting ts);
        void AckAlarm();

        List<DeviceCommStatus> GetDeviceStatus();
        void GetDataRange(out long startNo, out long endNo);
        /// <summary>
        /// startNo and endNo are passed by ref, so the call may change them; read them back after
        /// the call rather than assuming they still hold the requested values.
        /// </summary>
        void GetData(ref long startNo, ref long endNo, out IDataProvider data);
        void GetData(out IDataProvider data);
        /// <summary>
        /// predictDataId is passed by ref as well, so the call may change it along with the data
        /// range.
        /// </summary>
        void GetDataWithPredict(ref long startNo, ref long endNo, out IDataProvider data,
            ref long predictDataId, out Dictionary<int, List<double>> predictDatas);
        void GetRawData(ref long startNo, ref long endNo, out byte[] dataBuf);
        void GetRawDataWithPredict(ref long startNo, ref long endNo, out byte[] dataBuf,
            ref long predictDataId, out Dictionary<int, List<double>> predictDatas);
        ErrorCode ReadTestDataFileInfo(int intervalIndex, out List<TagInfo> tags, out long originNo,
            out DateTime originTime, out double interval, out int dataNum);
        ErrorCode ReadTestFileScanData(int intervalIndex, ref long startNo, ref long endNo, out byte[] dataBuf);

        void GetMarks(ref int startMarkNo, ref int endMarkNo, out List<DataMark> dataMarks);
        bool AppendMark(DataMark mark);
        void DeleteMarks(int monitorGroupNo, long groupMask, long startDataNo, long endDataNo);
        void UpdateDisplaySetting(byte[] setting);
        void GetDisplaySetting(out byte[] setting);

        /// <summary>
        /// Writes and device commands are addressed either by tag index or, in the overloads, by
        /// device name.
        /// </summary>
        ErrorCode WriteData(int tagIndex, double value);
        ErrorCode ExecuteOnDevice(int tagIndex, string command, out string recvMessage);
        ErrorCode ExecuteOnDevice(string devName, string command, out string recvMessage);
        ErrorCode ExecuteOnDeviceEx(int tagIndex, string commandJson, out string outParamJson);
        ErrorCode ExecuteOnDeviceEx(string devName, string commandJson, out string outParamJson);
        ErrorCode CheckDeviceFunctionType(string devName, string devFuncInterface, out bool isImplemented);
        ErrorCode GetFunctionTypeDevices(string devFuncInterface, out List<string> devNames);
    }
}
