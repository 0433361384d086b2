/*
 * Declares the WCF operations a client calls on the driver proxy. None is marked one-way, so each
 * call, ShutdownProxy included, waits for the service's reply.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;

using MelviRix.Data.Core;

namespace MelviRix.Driver.LibDriverProxyContract
{
    /// <summary>
    /// The contract DriverProxy.exe serves on its named pipe: one driver instance, created by
    /// CreateInstance, behind the IDeviceComm calls. The comm travels as a FakeComm.
    /// </summary>
    [ServiceContract]
    public interface IDriverProxyService
    {
        [OperationContract]
        void CreateInstance(FakeComm comm);

        [OperationContract]
        int GetProxyPid();

        [OperationContract]
        void ShutdownProxy();

        [OperationContract]
        void CheckChannelConfig(List<ChannelInfo> offlineChannels, List<bool> channelValids);

        /// <summary>
        /// WCF deserializes parameters, so the service works on its own FakeComm copy on each call.
        /// </summary>
        [OperationContract]
        bool Connect(FakeComm comm, bool reconnect);

        [OperationContract]
        bool Disconnect(FakeComm comm);

        /// <summary>
        /// WCF returns out parameters in the reply message, so their values reach the caller only
        /// when the operation completes.
        /// </summary>
        [OperationContract]
        bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id);

        /// <summary>
        /// Ref parameters are sent with the request and replaced by the service's values in the
        /// reply.
        /// </summary>
        [OperationContract]
        bool ReadBasicInfo(FakeComm comm, ref string serialNo, ref TimeSpan interval, ref bool fifoMode, ref bool timeCalib);

        [OperationContract]
        bool ReadChannelInfo(FakeComm comm, out List<ChannelInfo> channels);

        [OperationContract]
        bool ReadData(FakeComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged);

        [OperationContract]
        bool SetConfig(FakeComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels);

        [OperationContract]
        void UpdateChannelInfo(List<ChannelInfo> channels);

        [OperationContract]
        int WriteData(FakeComm comm, Dictionary<int, double> dataDict);
    }
}
