/*
 * Console harness that runs the driver through the same call order a host would use: configure,
 * connect, read basic and channel info, reconfigure with the returned channels, then poll ReadData
 * every 2 seconds for 10000 rounds before disconnecting. Each round prints every channel that has
 * a value, using the channel list to find its name and number of decimals.
 */
using MelviRix.Data.Core;
using MelviRix.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MelviRix.Driver
{
    /// <summary>
    /// MQTTMvn类的带测试方法
    /// </summary>
    internal static class MQTTMvnTest
    {
        /// <summary>
        /// 测试MQTTMvn.cs
        /// </summary>
        internal static void TestMQTTMvn()
        {
            CommParam c = new CommParam { CommType = CommType.MQTTMvn };
            c.Ethernet.Host = @"203.0.113.10";
            c.Ethernet.Port = 1883;
            //参数说明：Type,User,Topic,Password
            c.ExtData = "MQTTMvn,,02:20:24:10:07:07,";
            IComm comm = null;

            IDeviceComm dc = new MQTTMvn();
            dc.SetConfig(comm, c, new TimeSpan(0, 0, 10), null);

            string[] devTypes;
            ushort[] portNos;
            string configUrl;
            int id;
            dc.GetDriverInfo(out devTypes, out portNos, out configUrl, out id);

            bool connected = dc.Connect(comm, true);
            if (connected)
            {
                string serialNo = "";
                TimeSpan interval = new TimeSpan(0, 0, 30);
                bool fifoMode = false;
                bool timeCalib = false;
                connected = dc.ReadBasicInfo(comm, out serialNo, out interval, out fifoMode, out timeCalib);
                List<ChannelInfo> channels = null;
                if (connected)
                {
                    // This call also seeds the driver's value keys, so without it no received
                    // value would ever be stored.
                    connected = dc.ReadChannelInfo(comm, out channels);
                }

                if (connected)
                {
                    // Passes the channel list back in; the driver's SetConfig does not store the
                    // interval.
                    dc.SetConfig(comm, c, interval, channels);
                }

                for (int i = 0; i < 10000; i++)
                {
                    DateTime dataTime;
                    Dictionary<int, List<double>> dataDict;
                    bool configChanged;
                    bool sessionChanged;
                    if (dc.ReadData(comm, out dataTime, out dataDict, out configChanged, out sessionChanged))
                    {
                        if (dataDict != null)
                        {
                            // Each value list holds one entry, so DataNum prints 1; a successful
                            // read always contains channel 1, so FirstOrDefault is never empty
                            // here.
                            Console.Write("Time:{0}, ChNum:{1}, DataNum:{2},", DateTime.Now, dataDict.Count, dataDict.FirstOrDefault().Value.Count);
                            foreach (KeyValuePair<int, List<double>> kv in dataDict)
                            {
                                // Channel numbers start at 1 and ReadChannelInfo lists them in
                                // order, so channel n is at index n - 1.
                                int no = kv.Key - 1;
                                // MaxValue and MinValue are checked as over-range markers; NaN,
                                // meaning nothing received yet for that channel, is not printed.
                                if (kv.Value[0] == double.MaxValue)
                                {
                                    Console.Write("{0}:+OVER,", channels[no].tagNo);
                                }
                                else if (kv.Value[0] == double.MinValue)
                                {
                                    Console.Write("{0}:-OVER,", channels[no].tagNo);
                                }
                                else if (!double.IsNaN(kv.Value[0]))
                                {
                                    string format = string.Format("F{0}", channels[kv.Key - 1].decimalPoint);
                                    Console.Write("{0}:{1},", channels[no].tagNo, kv.Value[0].ToString(format));
                                }
                            }
                            Console.WriteLine(@"");
                            Console.WriteLine(@"");
                        }
                    }
                    else
                    {
                        Console.WriteLine(@"Failed to ReadData in TestMQTTMvn!");
                    }

                    // Every 2 seconds for 10000 rounds, about 5.5 hours in total before
                    // Disconnect.
                    Thread.Sleep(2000);
                }
                dc.Disconnect(comm);
            }
        }
    }
}
