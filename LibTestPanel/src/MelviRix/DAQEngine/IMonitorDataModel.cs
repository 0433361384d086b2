/*
 * Defines the contract for a model that monitors and records data from an oscilloscope device,
 * plus its run states and an event delegate. Setup supplies the host, device type, work folder and
 * rates, and the start, stop and record calls follow it. Queries report the device, the
 * communication status, the run state and record progress.
 */
using System;

using MelviRix.Osci;
using MelviRix.Data.Core;

namespace MelviRix.DAQEngine
{
    public enum RunStatus
    {
        Stopped = 0x00,
        Monitoring = 0x01,
        Recording = 0x02,
    }

    /// <summary>
    /// Reports success through its return value and the time the job finished through the out
    /// parameter.
    /// </summary>
    public delegate bool EventJobHandler(object sender, out DateTime jobDoneTime);

    public interface IMonitorDataModel
    {
        EventJobHandler OnDataProviderReadyEvent { get; set; }
        EventJobHandler OnDataUpdatedEvent { get; set; }
        EventHandler OnDataSplitEvent { get; set; }
        EventHandler OnDeviceStatusChangedEvent { get; set; }

        /// <summary>
        /// The defaults are a file sample rate of 100 and a split of 1800 seconds, which is 30
        /// minutes.
        /// </summary>
        void Setup(string hostName, OsciDeviceType deviceType,
                   string workFolder, int updateRate, int fileSampleRate = 100,
                   int splitDataSeconds = 1800, bool usePCTime = false);

        bool RecvDeviceSetting(out OsciDevice dev);
        void UpdateDevice(OsciDevice dev);

        string GetOsciHost();
        string GetWorkFolder();
        OsciDevice GetDevice();
        OsciDeviceType GetDeviceType();
        int GetSplitDataNum();

        bool StartMonitor();  
        void StopMonitor();

        bool StartRecord(string fullFilePath, long startDataNo, int splitDataSeconds);

        bool StopRecordAsync(Action postAction);

        IDataProvider GetDataProvider();

        DisplaySetting GetDisplaySetting();

        void SetDisplaySetting(DisplaySetting setting);

        CommStatus GetCommStatus();

        bool IsMonitoring();
        bool IsRecording();
        bool IsStopped();
        double GetRecordTime();
        long GetRecordDataNum();
        bool SetRange(System.Collections.Generic.List<OsciChannel> newRanges);

        void SetFileSampleRate(int fileSampleRate);

        bool TurnDevLcdOn(OsciDeviceType devType, string host);
        bool TurnDevLcdOff(OsciDeviceType devType, string host);
    }
}
