/*
 * Runs the EX1000A driver once against a fixed network host, in the order a caller is expected to
 * use. SetConfig with no channels switches Connect into capture mode, so Connect saves the
 * device's current recipe. After connecting, the test reads basic info and the channel list and
 * passes them back through SetConfig. It then makes 50 ReadData calls, printing channel count,
 * sample count, block time, PC time and their difference, plus the first value of each channel. It
 * finishes with Disconnect.
 */
using MelviRix.Data.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace MelviRix.Driver
{
    /// <summary>
    /// 测试程序，不需要提交
    /// </summary>
    static class EX1000ASoloTest
    {
        static internal void TestEX1000A()
        {
            CommParam comParam = new CommParam() { CommType = CommType.CommType_ethernet };
            comParam.Ethernet.Host = "192.168.168.80";
            comParam.Ethernet.Port = 80;

            IComm comm = new SyncSocket(comParam.Ethernet.Host, comParam.Ethernet.Port, 5000, comParam);
            IDeviceComm angu = new MelviRix.Driver.EX1000A();
            // The null channel list makes Connect read the device configuration and save it rather
            // than apply a saved file.
            angu.SetConfig(comm, comParam, new TimeSpan(0, 0, 1), null);

            string[] devTypes;
            ushort[] portNos;
            string configUrl;
            int id;
            angu.GetDriverInfo(out devTypes, out portNos, out configUrl, out id);

            bool succeed = angu.Connect(comm, false);

            if (succeed)
            {
                string serialNo = "";
                TimeSpan interval = new TimeSpan(0, 0, 30);
                bool fifoMode = false, timeCalib = false;

                succeed = angu.ReadBasicInfo(comm, out serialNo, out interval, out fifoMode, out timeCalib);
                List<ChannelInfo> channels = null;
                if (succeed)
                {
                    succeed = angu.ReadChannelInfo(comm, out channels);
                }

                if (succeed)
                {
                    // A non-empty list leaves the driver in capture mode, because SetConfig never
                    // clears that flag.
                    angu.SetConfig(comm, comParam, interval, channels);
                }


                // Each ReadData call blocks in the fetch for up to about one second of samples, so
                // the loop runs for roughly that long per pass.
                for (int back = 0; back < 50; back++)
                {
                    DateTime dataTime = DateTime.MinValue;
                    Dictionary<int, List<double>> datasDict = null;
                    Stopwatch stopWatch = new Stopwatch();

                    stopWatch.Start();
                    bool sessionChanged = false, configChanged = false;
                    if (angu.ReadData(comm, out dataTime, out datasDict, out configChanged, out sessionChanged))
                    {
                        if (datasDict != null)
                        {
                            var dataTimeNow = DateTime.Now;
                            // TimeDiff is negative when the block timestamp is older than the PC
                            // clock; the sample count shown is taken from the first channel.
                            Console.Write("ChNum:{0}, DataNum{1}, DataTime:{2:H:mm:ss.fff}, PCTime:{3:H:mm:ss.fff}, TimeDiff:{4} ms\t" ,
                                datasDict.Count, datasDict.FirstOrDefault().Value.Count, dataTime, dataTimeNow, (dataTime - dataTimeNow).TotalMilliseconds);
                            foreach (var item in datasDict)
                            {
                                Console.Write("CH{0}:{1:F03},", item.Key, item.Value[0]);
                            }

                            Console.WriteLine("");
                        }
                    }
                    else
                    {
                        // The printed time is the block timestamp when a block was rejected for a
                        // time jump, and DateTime.MinValue when nothing was fetched.
                        Console.WriteLine("ReadData error at {0:H:mm:ss.fff}", dataTime);
                    }

                    stopWatch.Stop();
                    int num = 0;
                    // On a failed read the dictionary is null, so zero is printed as the sample
                    // count.
                    if (datasDict != null)
                    {
                        if (datasDict.FirstOrDefault().Value != null)
                        {
                            num = datasDict.FirstOrDefault().Value.Count;
                        }
                    }

                    Console.WriteLine("read data num:{0}, cost time:{1}ms", num, stopWatch.ElapsedMilliseconds);
                }

                angu.Disconnect(comm);
            }
        }
    }
}
