/*
 * Runs the ARx driver end to end against a load on the network. It configures a socket link,
 * connects, and reads basic and channel info. It then sets each load mode with a setpoint, starts
 * the load and polls ReadData in a long loop before disconnecting. The channel list from
 * ReadChannelInfo is used to print each reading by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using MelviRix.Driver;
using MelviRix.Log;
using MelviRix.Data.Core;

namespace MagnaPowerLoad
{
   static class MagnaPowerLoadSoloTest
   {
      static internal void TestArx()
      {
         var commParam = new CommParam();
         commParam.CommType = CommType.Ethernet;
         commParam.Ethernet.Host = "192.168.0.211";
         commParam.Ethernet.Port = 50505;
         commParam.ExtData = "Arx";

         IComm comm = new SyncSocket(commParam.Ethernet.Host, commParam.Ethernet.Port, 5000, commParam);
         IDeviceComm driver = new ARx();
         // The first SetConfig gets an empty channel list; after ReadChannelInfo it is called
         // again with the real channels and the interval from ReadBasicInfo.
         driver.SetConfig(comm, commParam, new TimeSpan(0, 0, 1), new List<ChannelInfo>());
         driver.GetDriverInfo(out var devTypes, out var portNos, out var configUrl, out var id);

         if (driver.Connect(comm, true, null))
         {
            string serialNo = "";
            TimeSpan unused;
            bool fifoMode = false;
            bool timeCalib = false;
            List<ChannelInfo> channels = new List<ChannelInfo>();
            if (driver.ReadBasicInfo(comm, out serialNo, out unused, out fifoMode, out timeCalib))
            {
               driver.ReadChannelInfo(comm, out channels);
               driver.SetConfig(comm, commParam, unused, channels);

            }

            // The dictionary is cleared before each write because WriteData handles only one key
            // per call. Each pair sets a mode by LoadModes index and then its setpoint: index 2
            // (power) at 220, 3 (resistance) at 1, 1 (current) at 200 and 0 (voltage) at 0.2. Key
            // 7 with 1 then starts the load.
            var dataDict = new Dictionary<int, double>();
            dataDict.Clear();
            dataDict.Add(5, 2);
            driver.WriteData(comm, dataDict);
            dataDict.Clear();
            dataDict.Add(6, 220);
            driver.WriteData(comm, dataDict);
            dataDict.Clear();
            dataDict.Add(5, 3);
            driver.WriteData(comm, dataDict);
            dataDict.Clear();
            dataDict.Add(6, 1);
            driver.WriteData(comm, dataDict);
            dataDict.Clear();
            dataDict.Add(5, 1);
            driver.WriteData(comm, dataDict);
            dataDict.Clear();
            dataDict.Add(6, 200);
            driver.WriteData(comm, dataDict);
            dataDict.Clear();
            dataDict.Add(5, 0);
            driver.WriteData(comm, dataDict);
            dataDict.Clear();
            dataDict.Add(6, 0.2);
            driver.WriteData(comm, dataDict);
            dataDict.Clear();
            dataDict.Add(7, 1);
            driver.WriteData(comm, dataDict);

            for (int j = 0; j < 1000000; j++)
            {
               DateTime time = DateTime.MinValue;
               Dictionary<int, List<double>> dataDict2 = null;
               Stopwatch sw = new Stopwatch();
               sw.Start();
               var configChanged = false;
               var sessionChanged = false;
               if (driver.ReadData(comm, out time, out dataDict2, out configChanged, out sessionChanged))
               {
                  if (dataDict2 != null)
                  {
                     foreach (var item in dataDict2)
                     {
                        // ReadData keys start at 1, so key k is printed with the name of
                        // channels[k - 1].
                        Console.WriteLine("{0}:{1}", channels[item.Key - 1].tagComment, item.Value[0]);
                     }
                  }
               }
               sw.Stop();
               int count = (dataDict2 == null) ? 0 : dataDict2.FirstOrDefault().Value.Count;
               // Adds 100 ms between polls, on top of the time the queries in ReadData take.
               Thread.Sleep(100);
            }

            driver.Disconnect(comm);
         }
      }
   }
}
