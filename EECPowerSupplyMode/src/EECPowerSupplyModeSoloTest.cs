/*
 * Runs the driver by hand against a power supply on a serial port. It configures the link,
 * connects, and reads the basic and channel info. Then, for 1000 rounds, it polls all channels,
 * prints them by tag name and writes a fixed sequence of mode and value changes. Calls follow the
 * order the driver needs: SetConfig and Connect before any read or write, and Disconnect at the
 * end.
 */
using System;
using MelviRix.Data.Core;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Driver;

namespace MelviRix.Driver
{
    static class EECPowerSupplyModeSoloTest
    {
        internal static void TestEECPowerSupplyMode()
        {
            CommParam prm = new CommParam();
            prm.CommType = CommType.RS232;
            prm.RS232.Port = "COM4";
            prm.RS232.BaudRate = 9600;
            prm.RS232.Parity = System.IO.Ports.Parity.None;
            prm.RS232.StopBits = System.IO.Ports.StopBits.One;
            prm.RS232.DataBits = 8;
            prm.ExtData = "";

            SyncSerial comm = new SyncSerial();
            comm.Setup(prm.RS232, 5000, prm);

            IDeviceComm driver = new EECPowerSupplyMode();
            // SetConfig only stores its arguments, so null channels are accepted here; the loop
            // paces itself with its own one-second sleep.
            driver.SetConfig(comm, prm, new TimeSpan(0, 0, 1), null);

            string[] driverTypes;
            ushort[] portNos;
            string configUrl;
            int driverId;
            driver.GetDriverInfo(out driverTypes, out portNos, out configUrl, out driverId);
            
            // The test ends without reading when the link cannot open or the identity reply does
            // not match.
            if (driver.Connect(comm, true))
            {
                string serialNo = "";
                TimeSpan sampleRate = new TimeSpan(0, 0, 1);
                bool fifoMode = false;
                bool timeCalib = false;
                bool isOK = driver.ReadBasicInfo(comm, out serialNo, out sampleRate, out fifoMode, out timeCalib);

                List<ChannelInfo> channelInfos = null;
                if (isOK)
                {
                    // The channel list turns each data key into a tag name below.
                    driver.ReadChannelInfo(comm, out channelInfos);
                }

                for (int i = 0; i < 1000; i++)
                {
                    DateTime time = DateTime.MinValue;
                    Dictionary<int, List<double>> dataDict = null;
                    bool configChanged = false;
                    bool sessionChanged = false;

                    if (driver.ReadData(comm, out time, out dataDict, out configChanged, out sessionChanged))
                    {
                        if (dataDict != null)
                        {
                            if (dataDict.Count > 0)
                            {
                                // DataNum comes from the first channel's list, which holds one
                                // reading per query, so a full read prints ChNum:4, DataNum:1.
                                Console.Write("Time:{0}, ChNum:{1}, DataNum:{2},", DateTime.Now, dataDict.Count, dataDict.FirstOrDefault().Value.Count);
                            }
                            else
                            {
                                Console.Write("Time:{0}, ChNum:{1}, DataNum:{2},", DateTime.Now, dataDict.Count, 0);
                            }

                            foreach (var chData in dataDict)
                            {
                                // Channels start at 1 and ReadChannelInfo lists them in order, so
                                // key 2 maps to channelInfos[1], "Power_FreqOrCurr". A NaN from a
                                // failed query matches neither limit and is printed as NaN.
                                if (chData.Value[0] == double.MaxValue)
                                {
                                    Console.Write("{0}:+OVER,", channelInfos[chData.Key - 1].tagNo);
                                }
                                else if (chData.Value[0] == double.MinValue)
                                {
                                    Console.Write("{0}:-OVER,", channelInfos[chData.Key - 1].tagNo);
                                }
                                else
                                {
                                    Console.Write("{0}:{1:F4},", channelInfos[chData.Key - 1].tagNo, chData.Value[0]);
                                }
                            }

                            Console.WriteLine("");
                            Console.WriteLine("");
                        }
                        
                    }

                    System.Threading.Thread.Sleep(1000);

                    var dataTestByInt = new Dictionary<int, double>();

                    // Each write gets its own single-key dictionary because WriteData acts on only
                    // one key per call. The sequence sets mode 0 so that 55 goes out as "FREQ 55",
                    // then sets mode 1 so that 2 goes out as "CURR 2".
                    dataTestByInt.Add(4, 0);
                    driver.WriteData(comm, dataTestByInt);
                    dataTestByInt.Clear();

                    dataTestByInt.Add(2, 55);
                    driver.WriteData(comm, dataTestByInt);
                    dataTestByInt.Clear();

                    dataTestByInt.Add(4, 1);
                    driver.WriteData(comm, dataTestByInt);
                    dataTestByInt.Clear();

                    dataTestByInt.Add(2, 2);
                    // The dictionary is not cleared after this write, but a new one is created at
                    // the start of the next round.
                    driver.WriteData(comm, dataTestByInt);


                }

                driver.Disconnect(comm);
            }
        }
    }
}
