/*
 * Two console routines run the same device session through IDeviceComm: configure, connect, read
 * basic info and the channel list, reconfigure with what the device reported, poll data 1000 times
 * while printing each channel's first value, then disconnect. The same comm object and CommParam
 * are passed to every call, and Disconnect is reached only when Connect succeeded. The first
 * routine drives a Keysight driver over a SyncTMComm and can also write to a command channel. The
 * second drives an E5080B driver with a null comm.
 */
using MelviRix.Data.Core;
using MelviRix.Driver;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelviRix.Driver
{
    static class KeysightSoloTest
    {
        internal static void TestKeysight()
        {
            CommParam param = new CommParam();
            param.CommType = CommType.Ethernet;
            param.Ethernet.Host = "192.168.168.120";
            param.Ethernet.Port = 5025;
            param.ExtData = "KEYSIGHT-DAQ973A";

            SyncTMComm comm = new SyncTMComm();
            comm.Setup(param, 5000);

            IDeviceComm device = new Keysight();
            // Before connecting, the driver gets a one-second interval and a null channel list. It
            // is configured again once the real values have been read.
            device.SetConfig(comm, param, new TimeSpan(0, 0, 1), null);


            String[] driverNames; UInt16[] versions; String productName; int deviceType;
            device.GetDriverInfo(out driverNames, out versions, out productName, out deviceType);

            bool result;
            // Everything after this runs only when Connect returns true.
            result = device.Connect(comm, true);

            if (result)
            {

                String deviceName = "";
                TimeSpan readInterval = new TimeSpan(0, 0, 1);
                bool isSaveCSV = false, isViewChart = false;
                // The interval reported here replaces the one-second default. It is used both for
                // the second SetConfig and for the sleep in the polling loop.
                result = device.ReadBasicInfo(comm, out deviceName, out readInterval, out isSaveCSV, out isViewChart);

                List<ChannelInfo> chInfoList = null;
                if (result)
                {
                    result = device.ReadChannelInfo(comm, out chInfoList);
                }

                if (result)
                {
                    // Reconfiguration happens only when both reads succeeded. Otherwise the driver
                    // keeps the one-second, no-channel setup.
                    device.SetConfig(comm, param, readInterval, chInfoList);
                }



                /////////////////////////////
                /// 추가 데이타
                var sendCmdCh = chInfoList.Where(c => c.tagNo == "Send_Command").FirstOrDefault();
                Dictionary<int, double> sendCmd = null;
                // The command dictionary exists only when some channel is tagged "Send_Command".
                // It is keyed by that channel's number and starts at 0.
                if (sendCmdCh != null)
                {
                    sendCmd = new Dictionary<int, double>();
                    sendCmd.Add(sendCmdCh.no, 0);
                }
                

                // A failed read, or null datas, prints nothing for that pass, but the loop still
                // sleeps and carries on.
                for (int i = 0; i < 1000; i++)
                {
                    DateTime readDateTime = DateTime.MinValue;
                    Dictionary<int, List<double>> datas = null;
                    bool isChangedPeriod = false, isChagnedCount = false;
                    if (device.ReadData(comm, out readDateTime, out datas, out isChangedPeriod, out isChagnedCount))
                    {
                        if (datas != null)
                        {
                            if (datas.Count > 0)
                            {
                                // DataNum is the sample count of the first channel. The empty case
                                // prints 0 because FirstOrDefault on an empty dictionary gives a
                                // pair whose Value is null.
                                Console.Write("Time:{0}, ChNum:{1}, DataNum:{2},", DateTime.Now, datas.Count, datas.FirstOrDefault().Value.Count);
                            }
                            else
                            {
                                Console.Write("Time:{0}, ChNum:{1}, DataNum:{2},", DateTime.Now, datas.Count, 0);
                            }

                            foreach (var data in datas)
                            {
                                // Subtracting 101 turns the channel key into a chInfoList
                                // position, e.g. key 101 gives index 0 and key 103 gives index 2.
                                int idx = data.Key - 101;
                                // Only the first sample per channel is shown. double.MaxValue and
                                // double.MinValue are treated as over-range markers and printed as
                                // +OVER and -OVER instead of a number.
                                if (data.Value[0] == double.MaxValue)
                                {
                                    Console.Write("{0}:+OVER,", chInfoList[idx].tagNo);
                                }
                                else if (data.Value[0] == double.MinValue)
                                {
                                    Console.Write("{0}:-OVER,", chInfoList[idx].tagNo);
                                }
                                else
                                {

                                    // Values are printed with four decimal places, e.g. 1.5
                                    // becomes 1.5000.
                                    Console.Write("{0}:{1:F4},", chInfoList[idx].tagNo, data.Value[0]);
                                }
                            }
                            // The first WriteLine ends the record line and the second leaves a
                            // blank line between passes.
                            Console.WriteLine("");
                            Console.WriteLine("");
                        }
                    }


                    // The sleep is the interval minus 500 ms, e.g. a 1 s interval gives a 500 ms
                    // pause before the command write.
                    System.Threading.Thread.Sleep((int)readInterval.TotalMilliseconds - 500);


                    if (sendCmdCh!=null)
                    {
                        // The command value is set to 9000 on every pass, so the greater-than-zero
                        // check passes and WriteData sends the dictionary.
                        sendCmd[sendCmdCh.no] = 9000;
                        if (sendCmd[sendCmdCh.no] > 0)
                        {
                            device.WriteData(comm, sendCmd);
                        }
                    }
                }

               


                device.Disconnect(comm);
                
            }
        }


        /// <summary>
        /// Same session as TestKeysight, but with the E5080B driver and no command channel. comm
        /// stays null, so every driver call receives a null IComm.
        /// </summary>
        internal static void TestE5080B()
        {
            CommParam param = new CommParam();
            param.CommType = CommType.EthernetClient;
            param.Ethernet.Host = "192.168.168.122";
            param.Ethernet.Port = 5000;
            param.ExtData = "KEYSIGHT-E5080B";
            
            IComm comm = null;

            IDeviceComm device = new E5080B();
            device.SetConfig(comm, param, new TimeSpan(0, 0, 1), null);


            String[] driverNames; UInt16[] versions; String productName; int deviceType;
            device.GetDriverInfo(out driverNames, out versions, out productName, out deviceType);

            bool result;
            result = device.Connect(comm, true);

            if (result)
            {

                String deviceName = "";
                TimeSpan readInterval = new TimeSpan(0, 0, 1);
                bool isSaveCSV = false, isViewChart = false;
                result = device.ReadBasicInfo(comm, out deviceName, out readInterval, out isSaveCSV, out isViewChart);

                List<ChannelInfo> chInfoList = null;
                if (result)
                {
                    result = device.ReadChannelInfo(comm, out chInfoList);
                }

                if (result)
                {
                    device.SetConfig(comm, param, readInterval, chInfoList);
                }


                for (int i = 0; i < 1000; i++)
                {
                    DateTime readDateTime = DateTime.MinValue;
                    Dictionary<int, List<double>> datas = null;
                    bool isChangedPeriod = false, isChagnedCount = false;
                    if (device.ReadData(comm, out readDateTime, out datas, out isChangedPeriod, out isChagnedCount))
                    {
                        if (datas != null)
                        {
                            // DataNum falls back to 0 for an empty dictionary, as in the
                            // two-branch version above.
                            Console.Write("Time:{0}, ChNum:{1}, DataNum:{2},", DateTime.Now, datas.Count, datas.Count > 0 ? datas.FirstOrDefault().Value.Count : 0);

                            foreach (var data in datas)
                            {
                                // Here channel keys are offset by 1, e.g. key 1 maps to
                                // chInfoList[0].
                                int idx = data.Key - 1;
                                if (data.Value[0] == double.MaxValue)
                                {
                                    Console.Write("{0}:+OVER,", chInfoList[idx].tagNo);
                                }
                                else if (data.Value[0] == double.MinValue)
                                {
                                    Console.Write("{0}:-OVER,", chInfoList[idx].tagNo);
                                }
                                else
                                {

                                    Console.Write("{0}:{1:F4},", chInfoList[idx].tagNo, data.Value[0]);
                                }
                            }
                            Console.WriteLine("");
                            Console.WriteLine("");
                        }
                    }

                    // This loop sleeps the full reported interval with no deduction.
                    System.Threading.Thread.Sleep((int)readInterval.TotalMilliseconds);
                }




                device.Disconnect(comm);

            }
        }
    }
}
