/*
 * Drives a multi-module device through a local proxy process, in the same way as the DA100 driver,
 * and adds a small console harness. Connect starts the proxy, opens the executor to it, opens the
 * device, and starts measurement. Disconnect stops measurement, closes the device, closes the
 * executor and stops the proxy. The Read methods send each device call as a lambda through the
 * shared executor and capture its results into locals. The harness connects, reads basic and
 * channel info, passes the found channels back through SetConfig, then calls ReadData once a
 * second before disconnecting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using MelviRix.Data.Core;
using MelviRix.Log;
using MelviRix.Proxy;
using EventLogEntryType = MelviRix.Log.EventLogEntryType;

namespace MelviRix.Driver
{
    public class MX100 : DeviceCommBase
    {
        /// <summary>
        /// Filled by StartProxy in Connect and used to kill or stop that proxy later; portNo stays
        /// 0 until the first start.
        /// </summary>
        private Process proxy;
        private UInt16 portNo;
        private string _address = "";

        /// <summary>
        /// Shared by every call in this instance; Connect must open it before the other methods can
        /// reach the device.
        /// </summary>
        ProxyExecutor executor = new ProxyExecutor();

        public MX100()
            : base()
        {
        }

        public override bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null)
        {
            // Only the part before the first comma is used as the device address.
            string[] result = comm.GetDisplayAddress().Split(new char[] {','});

            if (result.Length > 0)
                _address = result[0];

            // Kills a still-running proxy from an earlier Connect before a new one is started.
            if (this.portNo > 0 && this.proxy != null && ProxyHelper.IsProxyRunning(this.proxy))
            {
                ProxyHelper.KillProxy(this.portNo, this.proxy);
            }

            bool ret = ProxyHelper.StartProxy(out this.portNo, out this.proxy);

            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("StartProxy portNo:{0}, process not null: {1}, result: {2}.", this.portNo, (this.proxy != null), ret));

            if (ret)
            {
                // The executor talks to the proxy over net.tcp on localhost at the port StartProxy
                // chose.
                ret = executor.Open(string.Format("net.tcp://localhost:{0}", this.portNo));

                if (ret)
                {
                    int error = 0;
                    // The open counts as successful only when Execute gets through and openMX100
                    // sets ret to true.
                    if (executor.Execute((p) =>
                    {
                        ret = p.openMX100(this._address, out error);
                    }) && ret)
                    {
                        int outRet = 0;

                        // From here on, ret holds only whether Execute got through;
                        // measStartMX100's own result lands in outRet.
                        ret = executor.Execute((p) =>
                        {
                            outRet = p.measStartMX100();
                        });

                        // Zero from measStartMX100 is logged as success; any other value is logged
                        // with its code.
                        if (outRet == 0)
                        {
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Succeed to connect device in MX100.Connect(). Address:{0}", _address));
                        }
                        else
                        {
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to start measurement in MX100.Connect(). Address:{0}, ret:{1}", _address, outRet));
                        }
                    }
                    else
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to open device in MX100.Connect(). Address:{0}", _address));
                        ret = false;
                    }

                    // Any failure after Open closes the executor, and the proxy stop below runs
                    // for every failure path, including a failed Open.
                    if (!ret)
                    {
                        executor.Close();
                    }
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to connect proxy in MX100.Connect(). Address:{0}", _address));
                }

                if (!ret)
                {
                    ProxyHelper.StopProxy(this.portNo, this.proxy);
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to start proxy in MX100.Connect(). Address:{0}", _address));
            }

            return ret;
        }

        public override bool Disconnect(IComm comm)
        {
            // Measurement is stopped before the device is closed, and both calls go through the
            // executor before it is closed; their results are ignored.
            executor.Execute((p) =>
            {
                p.measStopMX100();
            });

            executor.Execute((p) =>
            {
                p.closeMX100();
            });

            executor.Close();

            ProxyHelper.StopProxy(this.portNo, this.proxy);

            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Succeed to disconnect device in MX100.Disconnect(). Address:{0}", _address));

            // Returns true regardless of how the calls above went.
            return true;
        }

        public override bool GetDriverInfo(out string[] devTypes, out UInt16[] portNos, out String configUrl, out int id)
        {
            // Only one device type is reported, with its port at the same index in portNos.
            devTypes = new string[1];
            portNos = new UInt16[1];

            devTypes[0] = "YOKOGAWA-MX100";
            portNos[0] = 34316;
            configUrl = "http://{0}";
            id = 40040;
            return true;
        }

        public override bool ReadBasicInfo(IComm comm, out String serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            // Shared by both device calls below; the second call overwrites the first call's
            // value.
            int ret = 0;
            string s = "";
            serialNo = "";
            // Values handed back when a read fails: empty serial, 1 s interval, both flags false.
            interval = new TimeSpan(0, 0, 1);
            fifoMode = false;
            timeCalib = false;
            bool succeeded = executor.Execute((p) =>
            {
                ret = p.toUnitSerialMX100(out s);
            });

            // A return above 0 is success, and only then is the serial copied out.
            if (succeeded && ret > 0)
            {
                serialNo = s;
                succeeded = true;
            }
            else
            {
                succeeded = false;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to read serialNo in MX100.ReadBasicInfo()."));
            }

            // The interval is read only after the serial succeeded, so a serial failure skips this
            // call.
            if (succeeded)
            {
                succeeded = executor.Execute((p) =>
                {
                    ret = p.statusFIFOIntervalMX100(0);
                });

                if (succeeded && ret > 0)
                {
                    // The returned value is taken as milliseconds: 250 gives a 250 ms interval.
                    interval = new TimeSpan(0, 0, 0, 0, ret);
                }
                else
                {
                    succeeded = false;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to read interval in MX100.ReadBasicInfo()."));
                }
            }

            return succeeded;
        }

        public override bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            int ret = 0;
            List<ChannelInfo> chans = new List<ChannelInfo>();
            // Probes module slots 0 to 5. A failed Execute leaves moduleType or chNum at 0, so
            // that module is skipped.
            for (int moduleNo = 0; moduleNo < 6; moduleNo++)
            {
                int moduleType = 0;

                executor.Execute((p) =>
                {
                    moduleType = p.moduleTypeMX100(moduleNo);
                });

                if (moduleType != 0)
                {
                    int chNum = 0;
                    // The module reports its own channel count, so the inner loop covers channels
                    // 1..chNum.
                    executor.Execute((p) =>
                    {
                        chNum = p.moduleChNumMX100(moduleNo);
                    });

                    if (chNum > 0)
                    {
                        for (int i = 1; i <= chNum; i++)
                        {
                            var ch = new ChannelInfo();
                            ch.type = 260;
                            // Module 2, channel 7 gives 27.
                            ch.no = MakeUniqueChNo(moduleNo, i);
                            int deciPos = 0;
                            // Defaults passed into the out slots; they are copied into ch only on
                            // success.
                            double rangeMin = 0, rangeMax = 100, min = 0, max = 100;
                            string tagno = "", tagcomment = "", unit = "";

                            executor.Execute((p) =>
                            {
                                ret = p.GetChannelInfo(ch.no, out deciPos, out rangeMin, out rangeMax, out min, out max, out tagno, out tagcomment, out unit);
                            });

                            // On a zero or negative return, none of the fields are copied; ch
                            // keeps only type and no, but is still added.
                            if (ret > 0)
                            {
                                ch.decimalPoint = deciPos;
                                ch.rangeMin = rangeMin;
                                ch.rangeMax = rangeMax;
                                ch.min = min;
                                ch.max = max;
                                ch.tagNo = tagno;
                                ch.tagComment = tagcomment;
                                ch.unit = unit;
                                ch.origMin = ch.min;
                                ch.origMax = ch.max;
                            }

                            chans.Add(ch);
                        }
                    }
                }
            }

            channels = chans;
            // Always true, even with no modules found and an empty list.
            return true;
        }

        public override bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            int ret = 0;
            // The timestamp is taken when the call starts and applies to every channel in
            // dataDict.
            dataTime = DateTime.Now;
            dataDict = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;

            bool succeeded = executor.Execute((p) =>
            {
                // Requests a fresh measurement; only a 0 return goes on to read channels.
                ret = p.measInstChMX100();
            });

            if (succeeded && ret == 0)
            {
                for (int i = 0; i < this._channels.Count; i++)
                {
                    var channel = _channels[i];
                    double data = 0;
                    int valid = 0;
                    int status = 1;
                    succeeded = executor.Execute((p) =>
                    {
                        // Each channel reports a value plus two flags, valid and status, used
                        // below.
                        p.measGetDataMX100(channel.no, out data, out valid, out status);
                    });

                    if (succeeded)
                    {
                        if (valid != 1) // Use NaN for invalid
                            data = double.NaN;

                        // Status is checked after valid, so status can replace a NaN from an
                        // invalid flag. For example, valid 0 with status 32767 ends as
                        // Double.MaxValue, and valid 0 with status 1 stays NaN.
                        if (status == 32767)
                            data = Double.MaxValue;
                        else if (status == 32769)
                            data = Double.MinValue;
                        else if (status != 1)
                            data = Double.NaN;
                    }
                    else
                    {
                        // A failed Execute call ends the read as a failure.
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to read channel {0} in MX100.ReadData().", channel.no));
                        return false;
                    }

                    // Every configured channel gets exactly one entry. A duplicate channel.no in
                    // _channels would throw here.
                    dataDict.Add(channel.no, new List<double> { data });
                }

                // Reached only after every channel in _channels was read without an Execute
                // failure.
                succeeded = true;
            }
            else if (succeeded && ret == 9) // Data does not exist in the specified range
            {
                // A return of 9 is logged but still returns true, with an empty dataDict.
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Data does not exist in the specified range in MX100.ReadData(). ret:{0}", ret));
                succeeded = true;
            }
            else
            {
                succeeded = false;
                // Any other return, or a failed Execute, ends with false and an empty dataDict.
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to read data in MX100.ReadData(). ret:{0}", ret));
            }

            return succeeded;
        }

        /// <summary>
        /// Module number times ten plus channel number; module 0, channel 5 gives 5.
        /// </summary>
        static int MakeUniqueChNo(int moduleNo, int chNo)
        {
            return moduleNo * 10 + chNo;
        }
    }

    /// <summary>
    /// Console harness that drives one device through the full IDeviceComm lifecycle.
    /// </summary>
    internal static class MX100SoloTest
    {
        /// <summary>
        /// Loops up to 1,000,000 times with a 1 s sleep, so it runs until stopped; Disconnect is
        /// reached only after the loop ends.
        /// </summary>
        internal static void TestMX100(string ip, UInt16 portNo)
        {
            var dataParam = new CommParam();
            dataParam.CommType = CommType.Ethernet;
            dataParam.Ethernet.Host = ip;
            dataParam.Ethernet.Port = portNo;
            dataParam.ExtData = "admin,,";
            // The comm object is created with the same parameter object and passed to every driver
            // call.
            IComm comm = new SyncSocket(dataParam.Ethernet.Host, dataParam.Ethernet.Port, 5000, dataParam);
            var channels = new List<ChannelInfo>();

            IDeviceComm devCommTarget = new MX100();
            // SetConfig is called first with null channels, then again below with the channels
            // read from the device.
            devCommTarget.SetConfig(comm, dataParam, new TimeSpan(0, 0, 0, 1, 0), null);

            // Connect is called with reconnect set to true; if it fails, nothing else runs.
            bool succeeded = devCommTarget.Connect(comm, true);

            if (succeeded)
            {
                String serialNo = "";
                TimeSpan interval = new TimeSpan(0, 0, 1);
                bool fifoMode = false, timeCalib = false;
                // If this fails, ReadChannelInfo is skipped and channels stays empty, but the read
                // loop still runs.
                succeeded = devCommTarget.ReadBasicInfo(comm, out serialNo, out interval, out fifoMode, out timeCalib);
                if (succeeded)
                {
                    succeeded = devCommTarget.ReadChannelInfo(comm, out channels);
                }
                if (succeeded)
                {
                    // The device's channel list is passed back through SetConfig before any
                    // ReadData call.
                    devCommTarget.SetConfig(comm, dataParam, new TimeSpan(0, 0, 0, 1, 0), channels);
                }

                for (int i = 0; i < 1000000; i++)
                {
                    DateTime dataTime = DateTime.MinValue;
                    Dictionary<int, List<double>> dataDict = null;
                    Stopwatch sw = new Stopwatch();
                    sw.Start();

                    bool configChanged = false, sessionChanged = false;

                    // On success, prints the channel count, the length of the first entry's list
                    // and each channel's single value.
                    if (devCommTarget.ReadData(comm, out dataTime, out dataDict, out configChanged, out sessionChanged))
                    {
                        if (dataDict != null && dataDict.Count > 0)
                        {
                            Console.Write("ReadData, IP:{0}, ChNum:{1}, DataNum{2},", ip, dataDict.Count, dataDict.FirstOrDefault().Value.Count);
                            foreach (var pair in dataDict)
                            {
                                Console.Write("CH{0}:{1},", pair.Key, pair.Value[0]);
                            }
                            Console.WriteLine("");
                        }
                    }

                    sw.Stop();
                    if (dataDict != null && dataDict.Count > 0)
                    {
                        var len = dataDict.FirstOrDefault().Value.Count;
                    }

                    // Fixed one-second pause between reads, independent of the configured
                    // interval.
                    Thread.Sleep(1000);
                }

                // Stops measurement and the proxy once the loop completes.
                devCommTarget.Disconnect(comm);
            }
        }
        /// <summary>
        /// Same lifecycle as TestMX100, with the host and port fixed in the code rather than passed
        /// in.
        /// </summary>
        internal static void TestDA100(  )
        {
            var dataParam = new CommParam();
            dataParam.CommType = CommType.Ethernet;
            dataParam.Ethernet.Host = "192.168.168.152";
            dataParam.Ethernet.Port = 34434;
            dataParam.ExtData = "admin,,";
            IComm comm = new SyncSocket(dataParam.Ethernet.Host, dataParam.Ethernet.Port, 5000, dataParam);
            var channels = new List<ChannelInfo>();

            IDeviceComm devCommTarget = new MX100();
            devCommTarget.SetConfig(comm, dataParam, new TimeSpan(0, 0, 0, 1, 0), null);

            bool succeeded = devCommTarget.Connect(comm, true);

            if (succeeded)
            {
                String serialNo = "";
                TimeSpan interval = new TimeSpan(0, 0, 1);
                bool fifoMode = false, timeCalib = false;
                succeeded = devCommTarget.ReadBasicInfo(comm, out serialNo, out interval, out fifoMode, out timeCalib);
                if (succeeded)
                {
                    succeeded = devCommTarget.ReadChannelInfo(comm, out channels);
                }
                if (succeeded)
                {
                    devCommTarget.SetConfig(comm, dataParam, new TimeSpan(0, 0, 0, 1, 0), channels);
                }

                // Same endless one-second read loop as TestMX100, printing only the channel count,
                // list length and values.
                for (int i = 0; i < 1000000; i++)
                {
                    DateTime dataTime = DateTime.MinValue;
                    Dictionary<int, List<double>> dataDict = null;
                    Stopwatch sw = new Stopwatch();
                    sw.Start();

                    bool configChanged = false, sessionChanged = false;

                    if (devCommTarget.ReadData(comm, out dataTime, out dataDict, out configChanged, out sessionChanged))
                    {
                        if (dataDict != null && dataDict.Count > 0)
                        {
                            Console.Write("ChNum:{0}, DataNum{1},", dataDict.Count, dataDict.FirstOrDefault().Value.Count);
                            foreach (var pair in dataDict)
                            {
                                Console.Write("CH{0}:{1},", pair.Key, pair.Value[0]);
                            }
                            Console.WriteLine("");
                        }
                    }

                    sw.Stop();
                    if (dataDict != null && dataDict.Count > 0)
                    {
                        var len = dataDict.FirstOrDefault().Value.Count;
                    }

                    Thread.Sleep(1000);
                }

                // Reached only after the loop finishes.
                devCommTarget.Disconnect(comm);
            }
        }
    }
}
