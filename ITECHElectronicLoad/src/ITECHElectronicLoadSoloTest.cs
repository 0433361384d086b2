using System;
using System.Collections.Generic;
using System.Linq;

using System.IO.Ports;

using System.Threading;

using MelviRix.Driver;

using MelviRix.Data.Core;
using MelviRix.Communication;

using MISAVIA.Communication.Serial;
using MISAVIA.Communication.Ethernet;
using MelviRix.Log;


namespace MelviRix.Driver
{
    /// <summary>
    /// Each of the three test methods drives one driver class through the same fixed call order:
    /// fill a CommParam, build the transport, SetConfig, GetDriverInfo, Connect, ReadBasicInfo,
    /// ReadChannelInfo, a polling loop of ReadData, and Disconnect.
    /// </summary>
    internal static class ITECHElectronicLoadSoloTest
    {
        #region IT8616
        internal static void TestIT8616()
        {
            CommParam param = new CommParam();

            param.CommType = CommType.ETHW;

            param.Ethernet.Host = "192.168.0.211";
            param.Ethernet.Port = 30000;

            param.ExtData = "IT8616"; //complex device 에서 모델명 구분.

            // The same CommParam object goes to both the socket and the driver's SetConfig, so the
            // host and port set above must be filled in before this line.
            IComm comm = new SyncSocket(param.Ethernet.Host, param.Ethernet.Port, 5000, param);

            IDeviceComm mode = new ITECHElectronicLoadMode();
            // SetConfig is called before Connect, so the driver holds the transport and parameters
            // when the connection is opened.
            mode.SetConfig(comm, param, new TimeSpan(0, 0, 1), null);

            String[] supportedVersion;
            UInt16[] supportedComm;
            string modelName;
            int maxChannel;

            // The driver info is fetched but none of the four out values is used later in this
            // method.
            mode.GetDriverInfo(out supportedVersion, out supportedComm, out modelName, out maxChannel);


            List<ChannelInfo> chDatas = new List<ChannelInfo>();

            // Disconnect lies inside this branch, so it runs only when Connect returned true.
            if (mode.Connect(comm, true, null))
            {
                string versionInfo = "";
                TimeSpan revTime = new TimeSpan(0, 0, 1);
                bool isSigChEnable = false;
                bool timerEnable = false;
                // ReadChannelInfo runs only if ReadBasicInfo returns true; otherwise chDatas stays
                // the empty list created above.
                if (mode.ReadBasicInfo(comm, ref versionInfo, ref revTime, ref isSigChEnable, ref timerEnable))
                {
                    mode.ReadChannelInfo(comm, ref chDatas);
                }

                {
                    // With a 100 ms sleep per pass, one million passes take at least 100,000
                    // seconds (about 27.8 hours) plus read and write time, and Disconnect waits
                    // until the loop ends.
                    for (int i = 0; i < 1000000; i++)
                    {

                        {
                            // These locals are recreated on every pass, so a failed ReadData
                            // cannot leave the previous pass's packet in view.
                            DateTime packetTime = DateTime.MinValue;
                            Dictionary<int, List<double>> datas = null;

                            bool fastRead = false;
                            bool isChkValid = false;
                            if (mode.ReadData(comm, ref packetTime, ref datas, ref fastRead, ref isChkValid))
                            {
                                if (datas != null)
                                {
                                    // The Count check keeps FirstOrDefault from returning a
                                    // default pair with a null Value; for example, two channels
                                    // holding three samples each print "ChNum:2, DataNum3,".
                                    Console.Write("ChNum:{0}, DataNum{1},",
                                        datas.Count,
                                        datas.Count > 0 ? datas.FirstOrDefault().Value.Count : 0
                                        );
                                }
                            }

                            // A new dictionary is built each pass, keyed by channel number and
                            // holding the value to send.
                            Dictionary<int, double> writeChDatas = new Dictionary<int, double>();
                            writeChDatas.Add(7, 5); //set value

                            // WriteData runs on every pass whether or not ReadData succeeded, and
                            // its result is not checked.
                            mode.WriteData(comm, writeChDatas);

                        }
                        System.Threading.Thread.Sleep(100);

                    }
                }

                mode.Disconnect(comm);
            }
        }        
        #endregion
        #region IT8513C
        internal static void TestIT8513C()
        {
            CommParam param = new CommParam();

            //serial
            param.CommType = CommType.RS232W;

            param.RS232.Port = "COM4";
            param.RS232.BaudRate = 9600;
            param.RS232.Parity = System.IO.Ports.Parity.None;
            param.RS232.StopBits = System.IO.Ports.StopBits.One;
            param.RS232.DataBits = 8;

            param.ExtData = ""; //complex device 에서 모델명 구분.

            
            
            // The serial transport needs Setup with the RS232 settings before it is handed to the
            // driver, unlike the socket, which takes its settings in the constructor.
            MISAVIA.Communication.Serial.SyncSerial comm = new MISAVIA.Communication.Serial.SyncSerial();

            comm.Setup(param.RS232, 5000, param);

            IDeviceComm mode = new ITECHElectronicLoadDC();
            mode.SetConfig(comm, param, new TimeSpan(0, 0, 1), null);

            String[] supportedVersion;
            UInt16[] supportedComm;
            string modelName;
            int maxChannel;

            mode.GetDriverInfo(out supportedVersion, out supportedComm, out modelName, out maxChannel);


            List<ChannelInfo> chDatas = new List<ChannelInfo>();

            // Disconnect lies inside this branch, so a failed Connect skips the loop and the
            // disconnect.
            if (mode.Connect(comm, true, null))
            {
                string versionInfo = "";
                TimeSpan revTime = new TimeSpan(0, 0, 1);
                bool isSigChEnable = false;
                bool timerEnable = false;
                // chDatas is filled only when ReadBasicInfo succeeds, and it is not used in this
                // method's loop.
                if (mode.ReadBasicInfo(comm, ref versionInfo, ref revTime, ref isSigChEnable, ref timerEnable))
                {
                    mode.ReadChannelInfo(comm, ref chDatas);
                }

                {
                    // The loop reads without writing; with the 100 ms sleep it takes at least
                    // about 27.8 hours before Disconnect runs.
                    for (int i = 0; i < 1000000; i++)
                    {
                        
                        {
                            DateTime packetTime = DateTime.MinValue;
                            Dictionary<int, List<double>> datas = null;

                            bool fastRead = false;
                            bool isChkValid = false;
                            if (mode.ReadData(comm, ref packetTime, ref datas, ref fastRead, ref isChkValid))
                            {
                                if (datas != null)
                                {
                                    Console.Write("ChNum:{0}, DataNum{1},",
                                        datas.Count,
                                        datas.Count > 0 ? datas.FirstOrDefault().Value.Count : 0
                                        );

                                    // Only the first sample of each channel is printed, so each
                                    // channel's list must hold at least one value or Value[0]
                                    // throws.
                                    foreach (KeyValuePair<Int32, List<Double>> tagData in datas)
                                    {
                                        Console.Write(
                                                "CH{0}:{1},", tagData.Key, tagData.Value[0]);
                                    }
                                    // This ends the console line after each poll's channel values.
                                    Console.WriteLine("");
                                       
                                }
                            }

                        }
                        System.Threading.Thread.Sleep(100);

                    }
                }

                mode.Disconnect(comm);
            }
        }

        #endregion
        #region IT8732
        internal static void TestIT8732()
        {
            CommParam param = new CommParam();

            //Ethernet
            param.CommType = CommType.ETHW;
            param.Ethernet.Host = "192.168.0.212";
            param.Ethernet.Port = 60000;

            param.ExtData = "IT8732"; //complex device 에서 모델명 구분.



            // This is the same socket setup as the IT8616 test, but with its own host, port and
            // model tag in ExtData.
            IComm comm = new SyncSocket(param.Ethernet.Host, param.Ethernet.Port, 5000, param);

            IDeviceComm mode = new ITECHElectronicLoadCH();
            mode.SetConfig(comm, param, new TimeSpan(0, 0, 1), null);

            String[] supportedVersion;
            UInt16[] supportedComm;
            string modelName;
            int maxChannel;

            mode.GetDriverInfo(out supportedVersion, out supportedComm, out modelName, out maxChannel);


            List<ChannelInfo> chDatas = new List<ChannelInfo>();

            // Disconnect lies inside this branch, so it runs only after a successful Connect.
            if (mode.Connect(comm, true, null))
            {
                string versionInfo = "";
                TimeSpan revTime = new TimeSpan(0, 0, 1);
                bool isSigChEnable = false;
                bool timerEnable = false;
                // The loop below indexes chDatas, so it depends on ReadChannelInfo having filled
                // the list here.
                if (mode.ReadBasicInfo(comm, ref versionInfo, ref revTime, ref isSigChEnable, ref timerEnable))
                {
                    mode.ReadChannelInfo(comm, ref chDatas);
                }

                {
                    for (int i = 0; i < 1000000; i++)
                    {

                        {
                            DateTime packetTime = DateTime.MinValue;
                            Dictionary<int, List<double>> datas = null;

                            bool fastRead = false;
                            bool isChkValid = false;
                            // The poll prints a timestamp, the channel count and the sample count,
                            // then one tagged value per channel.
                            if (mode.ReadData(comm, ref packetTime, ref datas, ref fastRead, ref isChkValid))
                            {
                                if (datas != null)
                                {
                                    // Both branches print the same format; the else branch puts 0
                                    // in place of the sample count, because an empty dictionary
                                    // has no first entry to read.
                                    if (datas.Count > 0)
                                    {
                                        Console.Write("Time:{0}, ChNum:{1}, DataNum:{2},",
                                            DateTime.Now,
                                            datas.Count,
                                            datas.FirstOrDefault().Value.Count
                                            );
                                    }
                                    else
                                    {
                                        Console.Write("Time:{0}, ChNum:{1}, DataNum:{2},",
                                            DateTime.Now,
                                            datas.Count,
                                            0
                                            );
                                    }

                                   

                                    // Channel keys are 1-based and chDatas is 0-based, so key 1
                                    // reads chDatas[0].tagNo; chDatas must hold at least Key
                                    // entries or the index throws.
                                    foreach (KeyValuePair<Int32, List<Double>> tagData in datas)
                                    {
                                        // Double.MaxValue and Double.MinValue returned as a sample
                                        // are printed as +OVER and -OVER instead of a number.
                                        if (tagData.Value[0] == Double.MaxValue)
                                        {
                                            Console.Write(
                                                    "{0}:+OVER,", chDatas[tagData.Key - 1].tagNo);
                                        }
                                        else if (tagData.Value[0] == Double.MinValue)
                                        {
                                            Console.Write(
                                                    "{0}:-OVER,", chDatas[tagData.Key - 1].tagNo);
                                        }
                                        else
                                        {
                                            // Ordinary readings print with four decimals, so 12.3
                                            // appears as "12.3000".
                                            Console.Write(
                                                    "{0}:{1:F4},", chDatas[tagData.Key - 1].tagNo, tagData.Value[0]);
                                        }
                                        
                                    }
                                    // Two line breaks end each poll's output and leave a blank
                                    // line between polls.
                                    Console.WriteLine("");
                                    Console.WriteLine("");
                                }
                            }

                        }
                        System.Threading.Thread.Sleep(100);

                    }
                }

                // The connection is closed only after all loop passes finish; an exception inside
                // the loop skips this call.
                mode.Disconnect(comm);
            }
        }

        #endregion
    }
}
