/*
 * Runs the driver end to end from a console. It configures the driver, connects, reads the basic
 * and channel info, and re-applies the config with the channel list. It then polls ReadData 10000
 * times, printing each channel's value, and disconnects at the end. ReadData's numbered values are
 * labelled from the ReadChannelInfo list, so the two must keep the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Driver;
using MelviRix.Data.Core;

namespace MelviRix.Driver
{
    /// <summary>
    /// MQTT测试类
    /// </summary>
    static class MQTTGatewaySoloTest
    {
        internal static void TestMQTTGateway()
        {
            CommParam param = new CommParam();
            param.CommType = CommType.ctMqtt;
            param.Ethernet.Host = "203.0.113.10";
            param.Ethernet.Port = 1883;
            // Splits into four fields, which meets Connect's requirement of more than two. D030
            // selects MQTTGateway-D030.csv if that file exists, and the empty third field keeps
            // Connect's default topic prefix.
            param.ExtData = "MQTTGateway,D030,,";

            // comm stays null because none of the driver methods shown here read it.
            IComm comm = null;
            IDeviceComm device = new MQTTGateway();
            // The first SetConfig only supplies connection parameters, since no channel list
            // exists yet.
            device.SetConfig(comm, param, new TimeSpan(0, 0, 10), null);
            string[] devTypes;
            ushort[] portNos;
            string configUrl;
            int id;
            device.GetDriverInfo(out devTypes, out portNos, out configUrl, out id);

            bool rc = device.Connect(comm, true);
            if (rc)
            {
                string serialNo = "";
                TimeSpan interval = new TimeSpan(0, 0, 30);
                bool fifo = false;
                bool timeCalib = false;
                // ReadBasicInfo overwrites interval with the driver's 10 seconds, and that value
                // then paces the polling loop through Sleep.
                rc = device.ReadBasicInfo(comm, out serialNo, out interval, out fifo, out timeCalib);
                List<ChannelInfo> ch = null;
                if (rc)
                {
                    rc = device.ReadChannelInfo(comm, out ch);
                }
                if (rc)
                {
                    device.SetConfig(comm, param, interval, ch);
                }
                for (int i = 0; i < 10000; i++)
                {
                    DateTime dataTime = DateTime.MinValue;
                    Dictionary<int, List<double>> dataDict = null;
                    bool configChanged = false, sessionChanged = false;
                    if (device.ReadData(comm, out dataTime, out dataDict, out configChanged, out sessionChanged))
                    {
                        if (dataDict != null)
                        {
                            Console.Write("Time:{0}, ChNum:{1}, DataNum:{2},", DateTime.Now, dataDict.Count, dataDict.FirstOrDefault().Value.Count);
                            foreach (var item in dataDict)
                            {
                                // Channel numbers start at 1, so Key - 1 indexes the list returned
                                // by ReadChannelInfo.
                                int no = item.Key - 1;
                                // MaxValue and MinValue print as over-range markers, and NaN
                                // values are left off the line entirely.
                                if (item.Value[0] == double.MaxValue)
                                {
                                    Console.Write("{0}:+OVER,", ch[no].tagNo);
                                }
                                else if (item.Value[0] == double.MinValue)
                                {
                                    Console.Write("{0}:-OVER,", ch[no].tagNo);
                                }
                                else if (!double.IsNaN(item.Value[0]))
                                {
                                    // The format string comes from the channel's decimalPoint, so
                                    // data channels print as F3 and the fixed channels as F0.
                                    string dp = $"F{ch[item.Key - 1].decimalPoint}";
                                    Console.Write("{0}:{1},", ch[no].tagNo, item.Value[0].ToString(dp));
                                }
                            }
                            Console.WriteLine("");
                            Console.WriteLine("");
                        }
                    }
                    else
                    {
                        Console.WriteLine("Failed to ReadData in TestMQTTGateway!");
                    }
                    System.Threading.Thread.Sleep((int)interval.TotalMilliseconds);
                }

                device.Disconnect(comm);
            }
        }
    }
}
