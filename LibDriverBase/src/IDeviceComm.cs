/*
 * Declares the calls a device driver answers: connecting, reporting its types and ports,
 * configuring channels and interval, reading instrument and channel information, reading and
 * writing data, handling a configuration recipe, passing raw commands, and searching for devices.
 * Each call that reaches the instrument receives the IComm link as an argument, so the caller
 * supplies the link on every such call.
 */
using System;
using System.Collections.Generic;

using MelviRix.Data.Core;

namespace MelviRix.Driver
{
    /// <summary>
    /// A device driver as the DAQ engine drives it through DeviceBase. DriverHelper finds the
    /// implementations in Drivers\*.dll by this interface's short name.
    /// </summary>
    public interface IDeviceComm
    {
        bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null);
        bool Disconnect(IComm comm);

        bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id);

        bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels);
        void CheckChannelConfig(List<ChannelInfo> offlineChannels, List<bool> channelValids);

        bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib);
        bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels);
        void UpdateChannelInfo(List<ChannelInfo> channels);

        bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged);
        int WriteData(IComm comm, Dictionary<int, double> dataDict);

        bool IsConfigRecipeEnabled();
        bool ReadConfigRecipe(IComm comm, out byte[] recipe);
        bool SetConfigRecipe(IComm comm, byte[] recipe);

        bool ExecuteOnDevice(IComm comm, string command, out string recvMessage);

        bool CanSearchDevice();
        bool SearchDevices();
        List<DeviceBasicInfo> GetSearchedDevices();
    }
}
