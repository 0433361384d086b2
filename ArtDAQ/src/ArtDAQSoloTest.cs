/*
 * Runs a standalone console check of a device driver over a synchronous Ethernet socket. It
 * configures the driver object, reads its driver info, connects, and reads basic and channel info.
 * It then polls data repeatedly, printing the first sample of each channel, and drops and rebuilds
 * the link whenever a read fails. The calls follow the order SetConfig, GetDriverInfo, Connect,
 * the reads, then Disconnect, all sharing the same socket and parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ArtDAQ
{
    static class ArtDAQSoloTest
    {
        internal static void TestArtDAQ()
        {
            var commParam = new MelviRix.Driver.CommParam();
            commParam.CommType = MelviRix.Driver.CommType.SynchronousEthernet;
            commParam.Ethernet.Host = "192.168.168.26";
            commParam.Ethernet.Port = 23;
            commParam.GeneralUsb.Param = "Dev1";


            // Host and port come from commParam, and the same socket object is passed to every
            // device call below.
            MelviRix.Driver.IComm comm = new MelviRix.Driver.SyncSocket(commParam.Ethernet.Host, commParam.Ethernet.Port,5000,commParam);
            List<MelviRix.Data.Core.ChannelInfo> chInfos = new List<MelviRix.Data.Core.ChannelInfo>();
            MelviRix.Driver.IDeviceComm deviceComm = new USB313A();
            deviceComm.SetConfig(comm, commParam, TimeSpan.FromSeconds(1), null);

            string[] names;
            ushort[] factoryNums;
            string developer;
            int revision;

            deviceComm.GetDriverInfo(out names, out factoryNums, out developer, out revision);

            if (deviceComm.Connect(comm, false, null))
            {
                string model = "";
                TimeSpan period = TimeSpan.FromSeconds(1);
                bool isRun = false;
                bool isDiffrentialMode = false;
                // Channel info is read only when basic info succeeds; otherwise chInfos stays the
                // empty list created above.
                if (deviceComm.ReadBasicInfo(comm, out model, out period, out isRun, out isDiffrentialMode))
                {
                    deviceComm.ReadChannelInfo(comm, out chInfos);
                }

                // The count starts at 1, so the loop makes 9999 passes, each followed by a 100 ms
                // pause.
                for (int i = 1; i < 10000; i++)
                {
                    DateTime time = DateTime.MinValue;
                    Dictionary<int, List<double>> data = null;
                    System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
                    sw.Start();

                    bool isNewData;
                    bool isSkip;
                    if (deviceComm.ReadData(comm, out time, out data, out isNewData, out isSkip))
                    {
                        if (data != null)
                        {
                            // Only the first channel's sample count decides whether anything is
                            // printed, and the header shows the channel count next to that count.
                            if (data.FirstOrDefault().Value.Count > 0)
                            {
                                Console.WriteLine("---------------------------Start ChNum:{0}, DataNum:{1}---------------------", data.Count, data.FirstOrDefault().Value.Count);
                                foreach (var x in data)
                                {
                                    // Only the first sample of each channel is printed, with two
                                    // decimals, all on one line.
                                    Console.Write("CH{0}:{1:F02},", x.Key, x.Value[0]);
                                }
                                Console.WriteLine("");
                                Console.WriteLine("---------------------------End---------------------");

                            }
                        }
                    }
                    else
                    {
                        // After a failed read the link is closed, left idle ten seconds, then
                        // reopened with true as the second argument; the loop goes on to its next
                        // pass either way.
                        Console.WriteLine("ReadData error at {0:H:mm:ss.fff}", time);
                        deviceComm.Disconnect(comm);
                        Thread.Sleep(10000);
                        deviceComm.Connect(comm, true, null);
                    }
                    sw.Stop();
                    Thread.Sleep(100);
                }
                // This runs after the loop ends, and only when the first Connect succeeded.
                deviceComm.Disconnect(comm);
            }
        }
    }
}
