/*
 * Runs the driver by hand through EX1401Proxy. It builds Ethernet comm parameters and a socket,
 * connects, reads basic and channel info, then does ten timed reads and prints the results before
 * disconnecting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Data.Core;

namespace MelviRix.Driver
{
    static class EX1401SoloTest
    {
        /// <summary>
        /// for test purpose only
        /// </summary>
        internal static void TestEX1401()
        {
            CommParam commParam = new CommParam();
            commParam.CommType = CommType.Ethernet;
            commParam.Ethernet.Host = "192.168.168.80";
            commParam.Ethernet.Port = 34434;
            commParam.ExtData = "admin,,";

            IComm comm = new SyncSocket(commParam.Ethernet.Host, commParam.Ethernet.Port, 5000, commParam);
            List<ChannelInfo> mExChannels = new List<ChannelInfo>();

            IDeviceComm device = new EX1401Proxy();
            // SetConfig is called first with no channel list. It is called again with the channels
            // that ReadChannelInfo returns, before any ReadData.
            device.SetConfig(comm, commParam, new TimeSpan(0, 0, 0, 0, 1), null);
            bool isSuc = device.Connect(comm, true);//第一次connect时configRecipe为null
            
            if(isSuc)
            {
                string serialNo = "";
                TimeSpan interval = new TimeSpan(0, 0, 1);
                bool fifoMode = false;
                bool timeCalib = false;
                
                // The initial values of the out arguments are replaced by the call.
                isSuc = device.ReadBasicInfo(comm, out serialNo, out interval, out fifoMode, out timeCalib);
            
                if (isSuc)
                {
                    isSuc =  device.ReadChannelInfo(comm, out mExChannels);
                }
            
                if (isSuc)
                {
                    device.SetConfig(comm, commParam, new TimeSpan(0, 0, 0, 0, 1), mExChannels);
                }

                // Each of the ten reads prints the channel count, the point count of the first
                // channel, the device-derived time, the PC time and their difference in ms, then
                // the first value of every channel.
                for (int i = 0; i < 10; i++)
                {
                    DateTime dataTime = DateTime.MinValue;
                    Dictionary<int,List<double>> dataDict = null;

                    System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch(); 
                    sw.Start(); 

                    bool configChanged = false;
                    bool sessionChanged = false;
                    // On failure the printed time is the PC clock, which ReadData returns in that
                    // case.
                    if (!device.ReadData(comm, out dataTime, out dataDict, out configChanged, out sessionChanged))
                    {
                        Console.WriteLine("ReadData error at {0:H:mm:ss.fff}", dataTime);
                    }
                    else
                    {
                        if(dataDict != null)
                        {
                            DateTime now = DateTime.Now;
                            Console.Write("ChNum:{0}, DataNum{1}, DataTime:{2:H:mm:ss.fff}, PCTime:{3:H:mm:ss.fff}, TimeDiff:{4} ms\t",
                                dataDict.Count, dataDict.FirstOrDefault().Value.Count, dataTime, now, (dataTime - now).TotalMilliseconds);
                        
                            foreach (var kv in dataDict)
                            {
                                Console.Write("CH{0}:{1:F03},", kv.Key, kv.Value[0]);
                            }
                            Console.WriteLine("");
                        }
                    }

                    sw.Stop(); 

                    // The read count is the size of the first channel's list, or 0 when there is
                    // no dictionary or no first entry. The stopwatch time covers both the read and
                    // the printing.
                    int readDataNum = 0;
                    if (dataDict != null)
                    {
                        if (dataDict.FirstOrDefault().Value != null)
                        {
                            readDataNum = dataDict.FirstOrDefault().Value.Count;
                        }
                    }
                    Console.WriteLine("read data num:{0}, cost time:{1}ms", readDataNum, sw.ElapsedMilliseconds);
                    
                }

                // Disconnect is called only when the connect succeeded.
                device.Disconnect(comm);
            }
        }
    }
}
