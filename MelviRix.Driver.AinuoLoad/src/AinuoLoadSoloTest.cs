/*
 * Console routines that exercise load drivers against a live device over Ethernet. Each routine
 * builds comm parameters, creates a socket comm, configures and connects the driver, reads basic
 * and channel info, sends setup commands, then polls ReadData about once a second and prints every
 * channel. After a failed poll it disconnects, waits ten seconds and reconnects before the next
 * pass, and at the end it disconnects. The first routine drives the DC load interface and the
 * second drives the three-phase AC load interface.
 */
using MelviRix.Driver.AinuoLoad;
using MelviRix.Data.Core;
using MelviRix.DriverEx;

using System;
using System.Collections.Generic;
using System.Linq;

namespace MelviRix.Driver.AinuoLoad
{
    static class AinuoLoadSoloTest
    {
        /// <summary>
        /// Puts the DC load in constant voltage at 108 V with a 10 A current limit, switches it on,
        /// prints 29 samples, then switches it off.
        /// </summary>
        internal static void TestAinuoAN23600E()
        {
            CommParam commParam = new CommParam();
            commParam.CommType = CommType.Ethernet;
            commParam.Ethernet.Host = "192.168.1.201";
            commParam.Ethernet.Port = 2101;
            commParam.ExtData = ",,,";

            List<ChannelInfo> channels = new List<ChannelInfo>();

            IDeviceComm testDev = new AN23600E();
            IComm comm = new SyncSocket(commParam.Ethernet.Host, commParam.Ethernet.Port, 3000, commParam);
            // SetConfig is called on the driver before Connect, with the same comm and a
            // one-second period.
            testDev.SetConfig(comm, commParam, new TimeSpan(0, 0, 0, 1, 0), null);

            string[] devTypes;
            ushort[] portNos;
            string configUrl;
            int id;
            // The result and the output values are not used.
            testDev.GetDriverInfo(out devTypes, out portNos, out configUrl, out id);
            if (testDev.Connect(comm, false))
            {
                //读基本信息
                string serialNo = "";
                TimeSpan interval = new TimeSpan(0, 0, 1);
                bool fifoMode = false;
                bool timeCalib = false;
                // channels stays empty unless basic info succeeds; the print loop below looks up
                // channels by key, so it depends on this list having been filled.
                if (testDev.ReadBasicInfo(comm, out serialNo, out interval, out fifoMode,
                    out timeCalib))
                {
                    //读通道信息
                    testDev.ReadChannelInfo(comm, out channels);
                }

                // The same object is cast to its DC load interface for the typed setters, whose
                // return values are not checked.
                IDevDCLoad testLoad = testDev as IDevDCLoad;
                // The mode is set first, then the CV setpoint and current limit, and only then is
                // the load switched on; with AN23600E the limit call sends only the 10 A maximum.
                testLoad.SetLoadWorkMode(LoadWorkMode.ConstantVoltage);
                testLoad.SetLoadVoltage(108);
                testLoad.SetLoadCurrentLimit(0, 10);

                testLoad.SetLoadStatus(StatusMode.Start);

                // i runs from 1 to 29, so there are 29 polls, each followed by a one-second sleep.
                for (int i = 1; i < 30; i++)
                {
                    DateTime dataTime = DateTime.MinValue;
                    Dictionary<int, List<double>> dimData = null;
                    bool dataConfigChanged = false;
                    bool dataSessionChanged = false;
                    if (testDev.ReadData(comm, out dataTime, out dimData, out dataConfigChanged, out dataSessionChanged))
                    {
                        if (dimData != null)
                        {
                            // The first entry supplies the per-channel sample count for the
                            // header; with AN23600E each list holds one value.
                            if (dimData.FirstOrDefault().Value.Count > 0)
                            {
                                Console.WriteLine("---------------------------Start ChNum:{0}, DataNum:{1}---------------------",
                                    dimData.Count, dimData.FirstOrDefault().Value.Count);
                                foreach (var item in dimData)
                                {
                                    // The key is the channel number, which is also the ChannelInfo
                                    // index, so this prints lines such as
                                    // "CH_MeasVoltage:108.00,".
                                    Console.Write("CH_{0}:{1:F02},", channels[item.Key].tagNo, item.Value[0]);
                                }
                                Console.WriteLine("");
                                Console.WriteLine("---------------------------End---------------------");
                            }
                        }
                    }
                    else
                    {
                        // dataTime still holds the time ReadData set at the start of the failed
                        // sweep.
                        Console.WriteLine("ReadData error at {0:H:mm:ss.fff}", dataTime);
                        testDev.Disconnect(comm);
                        System.Threading.Thread.Sleep(10000);
                        // reconnect is passed as true; AN23600E.Connect does not read it.
                        testDev.Connect(comm, true);
                    }

                    System.Threading.Thread.Sleep(1000);
                }

                // The load is switched off before the connection is closed.
                testLoad.SetLoadStatus(StatusMode.Stop);

                testDev.Disconnect(comm);
            }
        }

        /// <summary>
        /// Same flow for the other driver through its three-phase AC load interface, with only two
        /// polls.
        /// </summary>
        internal static void TestAinuoAN2920X()
        {
            CommParam commParam = new CommParam();
            commParam.CommType = CommType.Ethernet;
            commParam.Ethernet.Host = "192.168.0.204";
            commParam.Ethernet.Port = 20108;
            commParam.ExtData = ",,,";

            List<ChannelInfo> channels = new List<ChannelInfo>();

            IDeviceComm testDev = new AN2920X();
            IComm comm = new SyncSocket(commParam.Ethernet.Host, commParam.Ethernet.Port, 3000, commParam);
            testDev.SetConfig(comm, commParam, new TimeSpan(0, 0, 0, 1, 0), null);

            string[] devTypes;
            ushort[] portNos;
            string configUrl;
            int id;
            testDev.GetDriverInfo(out devTypes, out portNos, out configUrl, out id);
            if (testDev.Connect(comm, false))
            {
                //读基本信息
                string serialNo = "";
                TimeSpan interval = new TimeSpan(0, 0, 1);
                bool fifoMode = false;
                bool timeCalib = false;
                if (testDev.ReadBasicInfo(comm, out serialNo, out interval, out fifoMode,
                    out timeCalib))
                {
                    //读通道信息
                    testDev.ReadChannelInfo(comm, out channels);
                }

                IDevTACLoad testLoad = testDev as IDevTACLoad;
                // The AC load is stopped before its mode, power factor mode, power factor and
                // current are set, all on the three-phase selection.
                testLoad.SetACLoadStatus(StatusMode.Stop);
                testLoad.SetACLoadWorkMode(PhaseSelection.ThreePhase, ACLoadWorkMode.ConstantCurrent);
                testLoad.SetACLoadPFMode(PhaseSelection.ThreePhase, PFMode.Positive);
                testLoad.SetACLoadPowerFactor(PhaseSelection.ThreePhase, 1.0);
                testLoad.SetACLoadCurrent(PhaseSelection.ThreePhase, 2.4);

                // i takes only the values 1 and 2, so there are two polls.
                for (int i = 1; i < 3; i++)
                {
                    DateTime dataTime = DateTime.MinValue;
                    Dictionary<int, List<double>> dimData = null;
                    bool dataConfigChanged = false;
                    bool dataSessionChanged = false;
                    if (testDev.ReadData(comm, out dataTime, out dimData, out dataConfigChanged, out dataSessionChanged))
                    {
                        if (dimData != null)
                        {
                            if (dimData.FirstOrDefault().Value.Count > 0)
                            {
                                Console.WriteLine("---------------------------Start ChNum:{0}, DataNum:{1}---------------------",
                                    dimData.Count, dimData.FirstOrDefault().Value.Count);
                                foreach (var item in dimData)
                                {
                                    Console.Write("CH_{0}:{1:F02},", channels[item.Key].tagNo, item.Value[0]);
                                }
                                Console.WriteLine("");
                                Console.WriteLine("---------------------------End---------------------");
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine("ReadData error at {0:H:mm:ss.fff}", dataTime);
                        testDev.Disconnect(comm);
                        System.Threading.Thread.Sleep(10000);
                        testDev.Connect(comm, true);
                    }

                    System.Threading.Thread.Sleep(1000);
                }

                testDev.Disconnect(comm);
            }
        }

    }
}
