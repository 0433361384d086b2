/*
 * Runs the power-supply driver end to end from a console. It builds Ethernet connection settings
 * and a socket, applies them to the driver, connects, reads basic and channel information, and
 * applies the configuration again with the interval and channels the device reported. It then
 * polls ReadData ten times, printing the channel count, the sample count and the first value of
 * each channel, with names looked up by key. SetConfig has to come before Connect, because Connect
 * branches on the configured comm type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using MelviRix.Data.Core;

namespace MelviRix.Driver
{
    internal static class Chroma62180HSoloTest
    {
        internal static void TestChroma62180H()
        {
            CommParam commParam = new CommParam();
            // CommTypeEthernetPromise sends Connect down the branch that opens the given IComm
            // directly and keeps it for later calls.
            commParam.CommType = CommType.CommTypeEthernetPromise;
            commParam.Ethernet.Host = "192.168.0.100";
            commParam.Ethernet.Port = 2101;
            commParam.ExtData = "GRAPHTEC-GL840,admin,,";

            IComm comm = new SyncSocket(commParam.Ethernet.Host, commParam.Ethernet.Port, 5000, commParam);

            List<ChannelInfo> channels = new List<ChannelInfo>();
            // This initial list only matters if ReadChannelInfo is skipped; once ReadChannelInfo
            // runs, its out parameter replaces the list.
            for (int i = 0; i < 20; i++)
            {
                ChannelInfo channel = new ChannelInfo { no = i + 1, min = 0, max = 100, decimalPoint = 3, unit = "℃" };
                channels.Add(channel);
            }

            IDeviceComm driver = new Chroma62180H_1800S();

            // The first SetConfig passes no channels; it only has to record commParam so that
            // Connect can choose the right link.
            driver.SetConfig(comm, commParam, new TimeSpan(0, 0, 1), null);
            bool isSuccess = driver.Connect(comm, true);

            if (isSuccess == false)
            {
                return;
            }

            string serialNo = "";
            TimeSpan interval = new TimeSpan(0, 0, 0, 0, 100);
            bool fifoMode = false;
            bool timeCalib = false;
            // ReadBasicInfo sends an identity query for serialNo and always sets interval to one
            // second, replacing the 100 ms starting value.
            isSuccess = driver.ReadBasicInfo(comm, out serialNo, out interval, out fifoMode, out timeCalib);
            if (isSuccess)
                isSuccess = driver.ReadChannelInfo(comm, out channels);

            if (isSuccess)
                isSuccess = driver.SetConfig(comm, commParam, interval, channels);

            for (int loopCount = 0; loopCount < 10; loopCount++)
            {
                DateTime datetime = DateTime.MinValue;
                Dictionary<int, List<double>> dict = null;
                bool configChanged = false;
                bool sessionChanged = false;

                Stopwatch sw = new Stopwatch();
                sw.Start();
                // The stopwatch spans one ReadData call, which runs the driver's whole chain of
                // queries; the console never prints the elapsed value.
                if (driver.ReadData(comm, out datetime, out dict, out configChanged, out sessionChanged))
                {
                    sw.Stop();
                    var elapsed = sw.ElapsedMilliseconds;
                    if (dict != null)
                    {
                        Console.Write("ChNum:{0}, DataNum:{1},", dict.Count, dict.FirstOrDefault().Value.Count);
                        foreach (var item in dict)
                        {
                            // Keys are ChannelTag ordinals, and ReadChannelInfo numbers its list
                            // from 0 in the same order, so item.Key indexes straight into
                            // channels.
                            Console.Write("{0}:{1},", channels[item.Key].tagComment, item.Value[0]);
                        }
                        Console.WriteLine("");
                    }
                }
                // The 80 ms pause sets the spacing between the ten polls.
                System.Threading.Thread.Sleep(80);
            }
            driver.Disconnect(comm);
        }
    }
}
