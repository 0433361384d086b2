// Stands in for the iPQAnalyzer DAQ contract (MelviRix.LibPQServiceContract, not in the tree): the three
// operations PQClient calls on net.pipe://localhost/MelviRix/iPQAnalyzer/daq.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using MelviRix.Data.Core;

namespace MelviRix.LibPQServiceContract
{
    [ServiceContract]
    public interface IPQService
    {
        [OperationContract]
        bool ReadBasicInfo(out string serialNo, out TimeSpan interval, out bool fifoMode);

        [OperationContract]
        bool ReadChannelInfo(out List<ChannelInfo> channels, out int configNo, out int sessionNo);

        /// <summary>
        /// Scans startNo..endNo of the given config and session, packed; returns the numbers it had.
        /// </summary>
        [OperationContract]
        bool ReadData(int configNo, int sessionNo, long startNo, long endNo, out long actualStartNo, out long actualEndNo,
            out DateTime firstDataTime, out byte[] dataScans, out bool configChanged, out bool sessionChanged);
    }
}
