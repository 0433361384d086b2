/*
 * Runs the PQ3100 driver by hand from a console over an Ethernet socket. It connects, reads the
 * basic and channel info, then polls ReadData up to 9999 times with a short pause between polls.
 * Each successful poll prints the first value of every channel, and each failed poll disconnects,
 * waits and reconnects before the loop goes on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using MelviRix;
using MelviRix.Data.Core;

namespace MelviRix.Driver
{
    internal static class PQ3100SoloTest
    {
        static internal void TestPQ3100()
        {
            CommParam param = new CommParam();
            param.CommType = CommType.Ethernet;
            param.Ethernet.Host = "192.168.168.31";
            param.Ethernet.Port = 3100;
            param.ExtData = ",,,";

            IComm comm = new SyncSocket(param.Ethernet.Host, param.Ethernet.Port, 5000, param);
            List<ChannelInfo> channels = new List<ChannelInfo>();

            IDeviceComm dev = new PQ3100();
            dev.SetConfig(comm, param, new TimeSpan(0, 0, 0, 1), null);
            string[] devTypes;
            ushort[] protNos;
            string url;
            int id;
            dev.GetDriverInfo(out devTypes, out protNos, out url, out id);

            // Nothing below runs unless the first connect succeeds.
            if (dev.Connect(comm, false))
            {
                string serialNo;
                TimeSpan interval = new TimeSpan(0, 0, 1);
                bool fifo = false;
                bool calib = false;

                // Channel info is read only after the basic info succeeds, which also leaves
                // device headers off for the polls that follow.
                if (dev.ReadBasicInfo(comm, out serialNo, out interval, out fifo, out calib))
                {
                    dev.ReadChannelInfo(comm, out channels);
                }

                // The loop starts at 1 and stops below 10000, so it polls 9999 times.
                for (int i = 1; i < 10000; i++)
                {
                    DateTime time = DateTime.MinValue;
                    Dictionary<int, List<double>> dic = null;

                    Stopwatch sw = new Stopwatch();
                    sw.Start();
                    bool configChanged = false;
                    bool sessionChanged = false;
                    if (dev.ReadData(comm, out time, out dic, out configChanged, out sessionChanged))
                    {
                        if (dic != null)
                        {
                            // FirstOrDefault on an empty dictionary gives a default pair whose
                            // Value is null, so the dictionary count is checked first.
                            if (dic.Count > 0 && dic.FirstOrDefault().Value.Count > 0)
                            {
                                Console.WriteLine("---------------------------Start ChNum:{0}, DataNum:{1}---------------------", dic.Count, dic.FirstOrDefault().Value.Count);
                                foreach (var pair in dic)
                                {
                                    Console.Write("CH{0}:{1:F02},", pair.Key, pair.Value[0]);
                                }
                                Console.WriteLine("");
                                Console.WriteLine("---------------------------End---------------------");
                            }
                        }
                    }
                    else
                    {
                        // ReadData leaves time at DateTime.MinValue, so this line shows that value
                        // rather than the moment of failure.
                        Console.WriteLine("ReadData error at {0:H:mm:ss.fff}", time);
                        // The recovery closes the link, waits ten seconds and reconnects with the
                        // reconnect flag set. The connect result is not checked, so the loop
                        // simply tries again on the next poll.
                        dev.Disconnect(comm);
                        Thread.Sleep(10000);
                        dev.Connect(comm, true);
                    }

                    sw.Stop();
                    // Pauses 100 ms between polls, on top of the time each exchange takes.
                    Thread.Sleep(100);
                }

                dev.Disconnect(comm);
            }
        }
    }
}
