/*
 * Turns one channel definition from a device-definition file into the ChannelInfo the driver
 * reports, and maps the short alarm codes of that definition onto AlarmType values through a fixed
 * lookup table. ConvertDefineChannelToChannelInfo fills the channel number, range, decimal point,
 * tag and unit, clears four alarm slots and then fills them from the definition's default alarms,
 * calling ConvertAlarmType for each code. ModbusSoloTest holds console harnesses that drive an
 * IDeviceComm driver end to end: configure, read driver info, connect, read basic and channel
 * info, reconfigure with the channel list, poll data in a loop and disconnect. The parallel
 * harness runs two such sessions at once on the same serial port name with different device
 * parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MelviRix.Data.Core;
using MelviRix.Log;

namespace MelviRix.Driver
{
    //-----------------------------------------------------------------------------
    //	描　　述   : convert modbus setting
    //-----------------------------------------------------------------------------
    public class ModbusSettingConvertor
    {
        // alarm type for MRZ
        const string EALMSTR_None           = "OFF";
        const string EALMSTR_High           = "H";
        const string EALMSTR_Low            = "L";
        const string EALMSTR_DifferenceHigh = "dH";
        const string EALMSTR_DifferenceLow  = "dL";
        const string EALMSTR_RateHigh       = "RH";
        const string EALMSTR_RateLow        = "RL";
        const string EALMSTR_DelayHigh      = "tH";
        const string EALMSTR_DelayLow       = "tL";
        const string EALMSTR_PvHigh         = "PVH";
        const string EALMSTR_PvLow          = "PVL";
        const string EALMSTR_DevHigh        = "DVH";
        const string EALMSTR_DevLow         = "DVL";
        const string EALMSTR_DevHighLow     = "DVO";
        const string EALMSTR_DevWithin      = "DVI";
        const string EALMSTR_SpHigh         = "SPH";
        const string EALMSTR_SpLow          = "SPL";
        const string EALMSTR_OutHigh        = "OTH";
        const string EALMSTR_OutLow         = "OTL";
        const string EALMSTR_Etc            = "ETC";

        /// <summary>
        /// Pairs one alarm code with its AlarmType, so the table below is a flat array of
        /// code-to-type entries.
        /// </summary>
        struct AlarmTypePair
        {
            public string alarmTypeStr;
            public AlarmType alarmType;
            public AlarmTypePair(string alarmTypeStr, AlarmType alarmType)
            {
                this.alarmTypeStr = alarmTypeStr;
                this.alarmType = alarmType;
            }
        }

        /// <summary>
        /// ConvertAlarmType scans this table in this order, and each code appears once, so the
        /// first match is the only match. Codes are compared case-sensitively, so "dH" maps to
        /// DifferenceHigh while "DH" matches nothing.
        /// </summary>
        static AlarmTypePair[] alarmTypeTable =
        {
            new AlarmTypePair(EALMSTR_None          , AlarmType.None),
            new AlarmTypePair(EALMSTR_High          , AlarmType.High),
            new AlarmTypePair(EALMSTR_Low           , AlarmType.Low),
            new AlarmTypePair(EALMSTR_DifferenceHigh, AlarmType.DifferenceHigh),
            new AlarmTypePair(EALMSTR_DifferenceLow , AlarmType.DifferenceLow),
            new AlarmTypePair(EALMSTR_RateHigh      , AlarmType.RateHigh),
            new AlarmTypePair(EALMSTR_RateLow       , AlarmType.RateLow),
            new AlarmTypePair(EALMSTR_DelayHigh     , AlarmType.DelayHigh),
            new AlarmTypePair(EALMSTR_DelayLow      , AlarmType.DelayLow),
            new AlarmTypePair(EALMSTR_PvHigh        , AlarmType.PvHigh),
            new AlarmTypePair(EALMSTR_PvLow         , AlarmType.PvLow),
            new AlarmTypePair(EALMSTR_DevHigh       , AlarmType.DevHigh),
            new AlarmTypePair(EALMSTR_DevLow        , AlarmType.DevLow),
            new AlarmTypePair(EALMSTR_DevHighLow    , AlarmType.DevHighLow),
            new AlarmTypePair(EALMSTR_DevWithin     , AlarmType.DevWithin),
            new AlarmTypePair(EALMSTR_SpHigh        , AlarmType.SpHigh),
            new AlarmTypePair(EALMSTR_SpLow         , AlarmType.SpLow),
            new AlarmTypePair(EALMSTR_OutHigh       , AlarmType.OutHigh),
            new AlarmTypePair(EALMSTR_OutLow        , AlarmType.OutLow),
            new AlarmTypePair(EALMSTR_Etc           , AlarmType.Etc)
        };

        // define channel to channel info convertor
        public static void ConvertDefineChannelToChannelInfo(int chIndex, MelviRix.Modbus.SMRChannel ch, ref ChannelInfo channelInfo)
        {
            // Channel numbers are one-based while chIndex is zero-based, so index 0 becomes
            // channel 1. The test harnesses rely on this when they look up chInfoList[key - 1] for
            // a data key.
            channelInfo.no = chIndex + 1;

            // The defined min and max seed all three range pairs (current, original and range), so
            // they start identical; for example, min 0 and max 100 give 0..100 in each pair.
            channelInfo.min = ch.min;
            channelInfo.max = ch.max;
            channelInfo.origMin = ch.min;
            channelInfo.origMax = ch.max;
            channelInfo.rangeMin = ch.min;
            channelInfo.rangeMax = ch.max;
            channelInfo.decimalPoint = ch.deciPos;      // set define value first
            // The channel name serves as both tag number and tag comment.
            channelInfo.tagNo = ch.name;
            channelInfo.tagComment = ch.name;
            channelInfo.type = (int)ChannelType.Analog;     // default value
            channelInfo.unit = ch.unit;

            // All four alarm slots are reset first, so a channel with fewer than four defined
            // alarms, or none, reports None with value 0 in the rest instead of whatever the
            // caller's ChannelInfo held. The alarmTypes and alarmValues arrays must already exist
            // with at least four elements.
            for (int i = 0; i < 4; i++)
            {
                channelInfo.alarmTypes[i] = (short)AlarmType.None;
                channelInfo.alarmValues[i] = 0;
            }

            // alarmNum alone is not trusted: a null alarms array skips copying, and the loop below
            // stops at the smallest of alarmNum, the array length and four.
            if (ch.alarmNum > 0 && ch.alarms != null)
            {
                // channelInfo.alarmTypes and alarmValues have four slots, so only the first four
                // defined alarms are copied.
                for (int i = 0; i < ch.alarmNum && i < ch.alarms.Length && i < 4; ++i)
                {
                    // An empty defaultType leaves that slot at None/0. Example: alarms {"H", 80}
                    // and {"", 0} with alarmNum 2 give slot 0 High with 80, and slots 1 to 3 None
                    // with 0.
                    if (ch.alarms[i].defaultType.Length > 0)
                    {
                        // An unrecognised code such as "XYZ" yields AlarmType.None, yet the
                        // default set value on the next line is still copied into the slot.
                        channelInfo.alarmTypes[i] = (short)ConvertAlarmType(ch.alarms[i].defaultType);
                        channelInfo.alarmValues[i] = ch.alarms[i].defaultSetValue;
                    }
                }
            }
        }

        // convert alarm type
        public static AlarmType ConvertAlarmType(string alarmTypeStr)
        {
            // The result starts at None, so an unknown or null code falls through the scan and
            // returns None rather than failing; "OFF" also maps to None explicitly.
            AlarmType retAlarmType = AlarmType.None;

            // This is a linear scan over the twenty-entry table with exact string equality, and it
            // stops at the first match.
            foreach (AlarmTypePair pair in alarmTypeTable)
            {
                if (alarmTypeStr == pair.alarmTypeStr)
                {
                    retAlarmType = pair.alarmType;
                    break;
                }
            }

            return retAlarmType;
        }
    }

    //-----------------------------------------------------------------------------
    //	概　　述 : test modbus proxy in solo mode
    //-----------------------------------------------------------------------------
    internal static class ModbusSoloTest
    {
        // solo mode
        internal static void TestModbusProxy()
        {
            // set up test env.
            CommParam commParam = new CommParam();
            // The harness connects over Modbus TCP to port 502 on the local host. ExtData is
            // handed to the driver as a comma-separated string that this code does not interpret.
            commParam.CommType = CommType.MODBUS_TCP;
            commParam.Ethernet.Host = "localhost";
            commParam.Ethernet.Port = 502;
            commParam.ExtData = "GridDev,1,1000,5000";

            IComm comm = new SyncSocket(commParam.Ethernet.Host, commParam.Ethernet.Port, 5000, commParam);
            // MODBUSProxy is the driver exercised here; the calling sequence below is the same one
            // TestModbus uses with the MODBUS driver.
            IDeviceComm driver = new MODBUSProxy();

            // call driver    
            driver.SetConfig(comm, commParam, new TimeSpan(0, 0, 1), null);
            string[] deviceModel;       // Model Name of Supporting Device
            UInt16[] downloadSupport;   // Flag for Download Support
            string strVersion;          // Version of this Driver
            int accuracy;               // Data Accuracy of Recorder
            driver.GetDriverInfo(out deviceModel, out downloadSupport, out strVersion, out accuracy);

            // connect and setup device
            bool ret = driver.Connect(comm, true, null);
            // Nothing else runs when Connect fails, so no Disconnect is issued in that case.
            if (!ret) return;

            string stationName = "";
            TimeSpan recordingInterval = new TimeSpan(0, 0, 1);
            bool prevEndStatus = false;
            bool userSetupStart = false;
            // ReadBasicInfo overwrites recordingInterval, and the value it returns later sets the
            // pause between polls.
            ret = driver.ReadBasicInfo(comm, out stationName, out recordingInterval, out prevEndStatus, out userSetupStart);

            List<ChannelInfo> chInfoList = null;
            if (ret)
            {
                // Channel info is read only after basic info succeeds; the ret chain makes each
                // step depend on the one before.
                ret = driver.ReadChannelInfo(comm, out chInfoList);
            }

            if (ret)
            {
                // This is the second SetConfig call, now with the channel list; the first call
                // before connecting passed null channels.
                driver.SetConfig(comm, commParam, new TimeSpan(0, 0, 1), chInfoList);
            }

            // read data
            for (int i = 0; i < 10; ++i)
            {
                System.DateTime timeStamp = DateTime.MinValue;
                Dictionary<int, List<double>> data = null;
                bool bMemoryFull = false;
                bool bMemoryNear = false;

                // ReadData returns data keyed by channel number, and each key holds a list of
                // values.
                bool retData = driver.ReadData(comm, out timeStamp, out data, out bMemoryFull, out bMemoryNear);

                if (retData && data != null && data.Count > 0)
                {
                    // DataNum is the value count of the first channel in the dictionary.
                    Console.Write("Time:{0}, ChNum:{1}, DataNum{2},", DateTime.Now, data.Count, data.FirstOrDefault().Value.Count);
                    foreach (var chData in data)
                    {
                        // Keys are one-based channel numbers, hence Key - 1 to index chInfoList;
                        // only the first value of each channel is printed.
                        Console.Write("{0}:{1},", chInfoList[chData.Key - 1].tagNo, chData.Value[0]);       // only print first one
                    }

                    Console.WriteLine();
                    Console.WriteLine();
                }

                // The pause is half a second less than the recording interval; for example, a 1 s
                // interval gives a 500 ms sleep.
                System.Threading.Thread.Sleep((int)recordingInterval.TotalMilliseconds - 500);
            }

            // disconnect
            driver.Disconnect(comm);
        }

        // solo mode
        internal static void TestModbus()
        {
            // set up test env.
            CommParam commParam = new CommParam();
            commParam.CommType = CommType.MODBUS_TCP;
            // The sequence is the same as in TestModbusProxy, but it uses the MODBUS driver
            // against a fixed network address and runs 1000 polls instead of 10.
            commParam.Ethernet.Host = "192.168.168.100";
            commParam.Ethernet.Port = 502;
            commParam.ExtData = "UP35A,1,1000,5000";

            IComm comm = new SyncSocket(commParam.Ethernet.Host, commParam.Ethernet.Port, 5000, commParam);
            IDeviceComm driver = new MODBUS();

            // call driver    
            driver.SetConfig(comm, commParam, new TimeSpan(0, 0, 1), null);
            string[] deviceModel;       // Model Name of Supporting Device
            UInt16[] downloadSupport;   // Flag for Download Support
            string strVersion;          // Version of this Driver
            int accuracy;               // Data Accuracy of Recorder
            driver.GetDriverInfo(out deviceModel, out downloadSupport, out strVersion, out accuracy);

            // connect and setup device
            bool ret = driver.Connect(comm, true, null);
            if (!ret) return;

            string stationName = "";
            TimeSpan recordingInterval = new TimeSpan(0, 0, 1);
            bool prevEndStatus = false;
            bool userSetupStart = false;
            ret = driver.ReadBasicInfo(comm, out stationName, out recordingInterval, out prevEndStatus, out userSetupStart);

            List<ChannelInfo> chInfoList = null;
            if (ret)
            {
                ret = driver.ReadChannelInfo(comm, out chInfoList);
            }

            if (ret)
            {
                driver.SetConfig(comm, commParam, new TimeSpan(0, 0, 1), chInfoList);
            }

            // read data
            for (int i = 0; i < 1000; ++i)
            {
                System.DateTime timeStamp = DateTime.MinValue;
                Dictionary<int, List<double>> data = null;
                bool bMemoryFull = false;
                bool bMemoryNear = false;

                bool retData = driver.ReadData(comm, out timeStamp, out data, out bMemoryFull, out bMemoryNear);

                if (retData && data != null && data.Count > 0)
                {
                    Console.Write("Time:{0}, ChNum:{1}, DataNum{2},", DateTime.Now, data.Count, data.FirstOrDefault().Value.Count);
                    foreach (var chData in data)
                    {
                        Console.Write("{0}:{1},", chInfoList[chData.Key - 1].tagNo, chData.Value[0]);       // only print first one
                    }

                    Console.WriteLine();
                    Console.WriteLine();
                }

                // At a 1 s interval, the 1000 polls spend about 500 s in these sleeps alone.
                System.Threading.Thread.Sleep((int)recordingInterval.TotalMilliseconds - 500);
            }

            // disconnect
            driver.Disconnect(comm);
        }
        /// <summary>
        /// Starts one task per ExtData string. Each task builds its own serial channel on COM3 with
        /// identical line settings (19200 baud, even parity, 8 data bits, one stop bit) and runs
        /// the full session, so the two sessions differ only in ExtData.
        /// </summary>
        internal static void TestModbusParallelSerial()
        {
            List<string> extParams = new List<string>();
            extParams.Add("UP55A,1,1000,5000");
            extParams.Add("UT55A,2,1000,5000");
            List<System.Threading.Tasks.Task> taskList = new List<System.Threading.Tasks.Task>();
            foreach (var extParam in extParams)
            {
                // In C# 5 and later the foreach variable is a fresh variable on each iteration, so
                // each lambda captures its own extParam.
                System.Threading.Tasks.Task task = System.Threading.Tasks.Task.Factory.StartNew(() => {
                    // set up test env.
                    CommParam commParam = new CommParam();
                    commParam.CommType = CommType.MODBUS_RTU;
                    commParam.RS232.Port = "COM3";
                    commParam.RS232.BaudRate = 19200;
                    commParam.RS232.Parity = System.IO.Ports.Parity.Even;
                    commParam.RS232.StopBits = System.IO.Ports.StopBits.One;
                    commParam.RS232.DataBits = 8;
                    commParam.ExtData = extParam;
                    commParam.TMTrimTailSize = 1;

                    SyncSerial comm = new SyncSerial();
                    comm.Setup(commParam.RS232, 5000, commParam);
                    IDeviceComm driver = new MODBUS();

                    // call driver    
                    driver.SetConfig(comm, commParam, new TimeSpan(0, 0, 1), null);
                    string[] deviceModel;       // Model Name of Supporting Device
                    UInt16[] downloadSupport;   // Flag for Download Support
                    string strVersion;          // Version of this Driver
                    int accuracy;               // Data Accuracy of Recorder
                    driver.GetDriverInfo(out deviceModel, out downloadSupport, out strVersion, out accuracy);

                    // connect and setup device
                    bool ret = driver.Connect(comm, true, null);
                    // A failed Connect ends only this task; the other task keeps running.
                    if (!ret) return;

                    string stationName = "";
                    TimeSpan recordingInterval = new TimeSpan(0, 0, 1);
                    bool prevEndStatus = false;
                    bool userSetupStart = false;
                    ret = driver.ReadBasicInfo(comm, out stationName, out recordingInterval, out prevEndStatus, out userSetupStart);

                    List<ChannelInfo> chInfoList = null;
                    if (ret)
                    {
                        ret = driver.ReadChannelInfo(comm, out chInfoList);
                    }

                    if (ret)
                    {
                        driver.SetConfig(comm, commParam, new TimeSpan(0, 0, 1), chInfoList);
                    }

                    // read data
                    for (int i = 0; i < 10; ++i)
                    {
                        System.DateTime timeStamp = DateTime.MinValue;
                        Dictionary<int, List<double>> data = null;
                        bool bMemoryFull = false;
                        bool bMemoryNear = false;

                        bool retData = driver.ReadData(comm, out timeStamp, out data, out bMemoryFull, out bMemoryNear);

                        if (retData && data != null && data.Count > 0)
                        {
                            // The ExtData string is printed as the device id, which identifies
                            // which task produced each interleaved line.
                            Console.Write("Dev id: {3}, Time:{0}, ChNum:{1}, DataNum{2},", DateTime.Now, data.Count, data.FirstOrDefault().Value.Count, extParam);
                            foreach (var chData in data)
                            {
                                Console.Write("{0}:{1},", chInfoList[chData.Key - 1].tagNo, chData.Value[0]);       // only print first one
                            }

                            Console.WriteLine();
                            Console.WriteLine();
                        }

                        System.Threading.Thread.Sleep((int)recordingInterval.TotalMilliseconds - 500);
                    }

                    // disconnect
                    driver.Disconnect(comm);
                });

                taskList.Add(task);
            }

            // This blocks until both tasks finish; an exception inside a task surfaces here
            // wrapped in an AggregateException.
            System.Threading.Tasks.Task.WaitAll(taskList.ToArray());
        }
    }
}
