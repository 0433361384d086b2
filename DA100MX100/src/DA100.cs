/*
 * Drives a data-acquisition device through a separate proxy process. Connect starts the proxy,
 * opens a net.tcp channel to it on localhost, and opens the device at the first comma-separated
 * field of the display address. Every later device call is wrapped in a lambda passed to the
 * shared executor: Execute's bool says whether the call got through, and the device's own result
 * is captured into a local. ReadBasicInfo and ReadChannelInfo describe the device, ReadData
 * samples each channel in the inherited _channels list, and Disconnect closes the device, then the
 * executor, then the proxy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using MelviRix.Data.Core;
using MelviRix.Log;
using MelviRix.Proxy;
using EventLogEntryType = MelviRix.Log.EventLogEntryType;

namespace MelviRix.Driver
{
    public class DA100 : DeviceCommBase
    {
        /// <summary>
        /// Together with portNo, identifies the proxy started by the last Connect; both stay at
        /// their defaults until StartProxy first fills them.
        /// </summary>
        private Process proxy;
        private UInt16 portNo;
        private string _address = "";

        /// <summary>
        /// One executor serves every call in this instance, so Connect must open it before any Read
        /// method can get a result through it.
        /// </summary>
        ProxyExecutor executor = new ProxyExecutor();

        public DA100()
            : base()
        {

        }

        public override bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null)
        {
            // Only the first field is used; an address "a,b,c" yields "a".
            string[] result = comm.GetDisplayAddress().Split(new char[] { ',' });

            if (result.Length > 0)
                _address = result[0];

            // A proxy left over from an earlier Connect is killed first, so a reconnect does not
            // leave two proxies running; portNo > 0 shows that StartProxy has run before.
            if (portNo > 0 && proxy != null && ProxyHelper.IsProxyRunning(proxy))
            {
                ProxyHelper.KillProxy(portNo, proxy);
            }

            // Both out parameters overwrite the fields, so later calls to StopProxy and KillProxy
            // target this new proxy.
            bool ret = ProxyHelper.StartProxy(out this.portNo, out this.proxy);

            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("StartProxy portNo:{0}, process not null: {1}, result: {2}.", portNo, (proxy != null), ret));

            if (ret)
            {
                ret = executor.Open(String.Format("net.tcp://localhost:{0}", portNo));

                if (ret)
                {
                    int error = 0;
                    // Success needs both parts: Execute must return true, and openDA100 must set
                    // ret to true inside the lambda.
                    if (executor.Execute((p) =>
                        {
                            ret = p.openDA100(_address, out error);
                        }) && ret)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Succeed to connect device in DA100.Connect(). Address:{0}", _address));
                    }
                    else
                    {
                        ret = false;
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to open device in DA100.Connect(). Address:{0}", _address));
                    }

                    // On a failed open, the executor is closed here and the proxy is stopped
                    // below, so a failed Connect leaves nothing running.
                    if (!ret)
                    {
                        executor.Close();
                    }
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to connect proxy in DA100.Connect(). Address:{0}", _address));
                }

                // Also reached when executor.Open failed; in that case Close was never called, but
                // the proxy is still stopped.
                if (!ret)
                {
                    ProxyHelper.StopProxy(this.portNo, this.proxy);
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to start proxy in DA100.Connect(). Address:{0}", _address));
            }

            return ret;
        }

        public override bool Disconnect(
            IComm comm)
        {
            // The Execute result is ignored, so Disconnect continues even if the device close does
            // not get through; it is sent before executor.Close because it travels over that
            // channel.
            executor.Execute((p) =>
            {
                p.closeDA100();
            });

            executor.Close();

            ProxyHelper.StopProxy(this.portNo, this.proxy);

            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Succeed to disconnect device in DA100.Disconnect(). Address:{0}", _address));

            // Always true, whatever the calls above returned.
            return true;
        }

        public override bool GetDriverInfo(out string[] devTypes, out UInt16[] portNos, out String configUrl, out int id)
        {
            // The two arrays are parallel: portNos[k] belongs to devTypes[k], and all five entries
            // share one port.
            devTypes = new string[5];
            portNos = new UInt16[5];

            devTypes[0] = "YOKOGAWA-DA100";
            portNos[0] = 34150;

            devTypes[1] = "YOKOGAWA-DC100";
            portNos[1] = 34150;

            devTypes[2] = "YOKOGAWA-DR130";
            portNos[2] = 34150;

            devTypes[3] = "YOKOGAWA-DR230";
            portNos[3] = 34150;

            devTypes[4] = "YOKOGAWA-DR240";
            portNos[4] = 34150;

            // Format pattern whose {0} is filled in by the caller.
            configUrl = "http://{0}";
            id = 40041;
            return true;
        }

        public override bool ReadBasicInfo(IComm comm, out String serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            serialNo = "";
            // Defaults returned with a false result: interval 1 s, empty serial, both flags false.
            interval = new TimeSpan(0, 0, 1);
            fifoMode = false;
            timeCalib = false;

            double sec = 1;
            bool succeeded = executor.Execute((p) =>
            {
                sec = p.unitIntervalDA100();
            });

            if (succeeded && sec > 0)
            {
                // Seconds are converted to whole milliseconds; 0.5 gives 500 ms, and 0.0004
                // truncates to 0 ms.
                interval = new TimeSpan(0, 0, 0, 0, (int)(sec * 1000));
            }
            else
            {
                succeeded = false;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to read interval in DA100.ReadBasicInfo()."));
            }

            return succeeded;
        }

        public override bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            int ret = 0;
            List<ChannelInfo> chans = new List<ChannelInfo>();
            // Scans 6 units × 6 modules × 10 channels, up to 360 channel queries. Every Execute
            // result is ignored; a failed call leaves its captured value at 0, which skips that
            // unit, module or channel.
            for (int unitNo = 0; unitNo < 6; unitNo++)
            {
                int unitType = 0;
                executor.Execute((p) =>
                {
                    unitType = p.unitValidDA100(unitNo);
                });

                // Only a unit type of exactly 1 is scanned further.
                if (unitType == 1)
                {
                    for (int moduleNo = 0; moduleNo < 6; moduleNo++)
                    {
                        int moduleType = 0;
                        executor.Execute((p) =>
                        {
                            moduleType = p.moduleCodeDA100(unitNo, moduleNo);
                        });

                        if (moduleType != 0)
                        {
                            for (int i = 1; i <= 10; i++)
                            {
                                int chStatus = 0;
                                // Unit 2, module 3, channel 7 gives 237.
                                var uniqueChNo = MakeUniqueChNo(unitNo, moduleNo, i);

                                executor.Execute((p) =>
                                {
                                    // A status above 0 marks a channel that is listed; 0 or below
                                    // drops it.
                                    chStatus = p.channelStatusDA100(0, uniqueChNo);
                                });

                                if (chStatus > 0)
                                {
                                    var ch = new ChannelInfo();
                                    ch.type = 260;
                                    ch.no = uniqueChNo;

                                    // read unit and set to ChannelInfo's unit (e.g. "V")
                                    string unit = "";
                                    // The unit is set only when the call gets through and returns
                                    // above 0; otherwise ch.unit keeps whatever ChannelInfo starts
                                    // with.
                                    if (executor.Execute((p) =>
                                    {
                                        ret = p.toChannelUnitDA100(0, uniqueChNo, out unit);
                                    }) && ret > 0)
                                    {
                                        ch.unit = unit;
                                    }

                                    // Three-digit padding: channel 12 becomes "012" and 237 stays
                                    // "237".
                                    ch.tagNo = uniqueChNo.ToString("D3");
                                    ch.tagComment = uniqueChNo.ToString("D3");

                                    // The range is fixed at 0..100 for every channel, and the
                                    // current and original min and max all copy it.
                                    ch.rangeMin = 0;
                                    ch.rangeMax = 100;
                                    ch.min = ch.rangeMin;
                                    ch.max = ch.rangeMax;
                                    ch.origMin = ch.min;
                                    ch.origMax = ch.max;

                                    executor.Execute((p) =>
                                    {
                                        ch.decimalPoint = p.channelPointDA100(0, uniqueChNo);
                                    });

                                    chans.Add(ch);
                                }
                            }
                        }
                    }
                }
            }

            channels = chans;
            // Always true; an empty list is a valid result when nothing is found.
            return true;
        }

        public override bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            int ret = 0;
            // Time is taken when the call starts, before the measurement request.
            dataTime = DateTime.Now;
            dataDict = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;

            bool succeeded = executor.Execute((p) =>
            {
                ret = p.measInstChDA100(0);
            });

            // The measurement must return 0 before any channel is read.
            if (succeeded && ret == 0)
            {
                for (int i = 0; i < _channels.Count; i++)
                {
                    var channel = _channels[i];
                    double data = 0;
                    int status = 1;
                    succeeded = executor.Execute((p) =>
                    {
                        p.measGetDataDA100(0, channel.no, out data, out status);
                    });

                    if (!succeeded)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to read channel {0} in DA100.ReadData().", channel.no));
                        // The out dataDict still holds the channels added before the failing one.
                        return false;
                    }

                    // 32767 means over-range and 32769 means under-range. Any status other than 1 becomes NaN.
                    if (status == 32767)
                        data = Double.MaxValue;
                    else if (status == 32769)
                        data = Double.MinValue;
                    else if (status != 1)
                        data = Double.NaN;

                    // Each channel gets a one-element list; a repeated channel.no in _channels
                    // would make Add throw.
                    dataDict.Add(channel.no, new List<double> { data });
                }

                succeeded = true;
            }
            else
            {
                succeeded = false;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to read data in DA100.ReadData(). ret:{0}", ret));
            }

            return succeeded;
        }

        /// <summary>
        /// Unique across units because chNo is 1..10 and moduleNo is 0..5; unit 1, module 0,
        /// channel 1 gives 101.
        /// </summary>
        static int MakeUniqueChNo(int unitNo, int moduleNo, int chNo)
        {
            return unitNo * 100 + moduleNo * 10 + chNo;
        }
    }
}
