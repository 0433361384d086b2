/*
 * Finds reachable devices by broadcasting a query on a background worker and turns the accepted
 * replies into connection entries. StartBroadcastSearch clears the previous results and starts the
 * worker. GetSearchedDevices cancels the worker, waits for it and returns a copy of what was
 * found. The worker and the caller share the devices list, guarded by lockObject, and
 * searchFinishEvent tells the caller the worker has stored its results. Called without a running
 * search, GetSearchedDevices just returns the current list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;
using MelviRix.GXNetConfig;
using MelviRix.Log;
using MelviRix.Data.Core;

namespace SMARTDAC
{
    class DeviceSearch
    {
        AutoResetEvent searchFinishEvent;
        BackgroundWorker searchWork;
        private object lockObject = new object();

        private GXPacketMaker packetMaker = new GXPacketMaker();
        private GXPacketParser packetParser = new GXPacketParser();

        private List<DeviceBasicInfo> devices = new List<DeviceBasicInfo>();

        public bool StartBroadcastSearch()
        {
            devices.Clear();
            searchFinishEvent = new AutoResetEvent(false);

            searchWork = new BackgroundWorker();
            searchWork.WorkerSupportsCancellation = true;
            searchWork.DoWork += (s, args) =>
            {
                List<MXCAckQueryPacket> onlineDevices = new List<MXCAckQueryPacket>();

                byte[] reqQuery = packetMaker.MakeQueryPacket();

                UDPComm comm = new UDPComm();
                // Each receive waits at most 1000 ms. So the loop ends about one second after the
                // last reply, and a cancel request is noticed only between receives.
                comm.SetTimeout(1000);
                comm.BroadCast(reqQuery, reqQuery.Length);
                int count = 0;
                // Reads at most SPNUM_MaxDeviceNum (10) replies, since the post-increment test
                // passes only for count 0 through 9. The loop also stops at the first failed or
                // timed-out receive, or once cancellation is requested.
                while (count++ < Const.SPNUM_MaxDeviceNum && !this.searchWork.CancellationPending)
                {
                    MXCAckQueryPacket ack = new MXCAckQueryPacket();
                    byte[] buf = null;
                    if (comm.Receive(out buf) == false)
                    {
                        break;
                    }
                    packetParser.ParseAckQueryPacket(buf, ref ack);
                    onlineDevices.Add(ack);
                }
                comm.Close();

                // All replies are converted and added inside one lock. So a copy taken in
                // GetSearchedDevices holds either none or all of this batch.
                lock (lockObject)
                {
                    onlineDevices.ForEach((d) =>
                    {
                        DeviceBasicInfo info = new DeviceBasicInfo();
                        // Two steps: the raw packet becomes a GXDeviceInfo, and that becomes a
                        // DeviceBasicInfo. A reply whose unit type fails the name filter is
                        // dropped.
                        if (Convert(Convert(d), out info))
                        {
                            devices.Add(info);
                        }
                    });
                }

                // Set only after the results are stored, which is what StopBroadcastSearch waits
                // for.
                searchFinishEvent.Set();
            };
            searchWork.RunWorkerAsync();

            LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                "Start broadcast in SMARTDAC.DeviceSearch.StartBroadcastSearch().");

            return true;
        }

        public List<DeviceBasicInfo> GetSearchedDevices()
        {
            // Stops the worker first, so the copy includes the replies it stored within the wait
            // limit. The copy is built under the lock, so later changes to devices do not reach
            // the returned list.
            StopBroadcastSearch();

            List<DeviceBasicInfo> ret = new List<DeviceBasicInfo>();
            lock (lockObject)
            {
                devices.ForEach((d) =>
                {
                    ret.Add(d);
                });
            }
            return ret;
        }

        private bool StopBroadcastSearch()
        {
            bool flag = false;

            if (searchWork != null)
            {
                searchWork.CancelAsync();
                // Returns after at most 3000 ms, even if the worker has not signalled. A worker
                // blocked in a 1000 ms receive normally finishes well before that.
                searchFinishEvent.WaitOne(3000);
                // Clearing the reference makes any later call do nothing and return false until a
                // new search starts.
                searchWork = null;
                flag = true;


                LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                    "Start broadcast in SMARTDAC.DeviceSearch.StopBroadcastSearch().");
            }
            return flag;
        }

        static private bool Convert(GXDeviceInfo dev, out DeviceBasicInfo deviceSearchResult)
        {
            bool ret = false;
            deviceSearchResult = new DeviceBasicInfo();

            // The model name is the unit type's enum name, cut at the first '_'. For example,
            // "GX20_X" gives "GX20". A '_' at position 0 is kept, because the index must be above
            // 0 to cut.
            string name = dev.unit.type.ToString();
            int index = name.IndexOf('_');
            if (index > 0)
            {
                name = name.Substring(0, index);
            }

            // Only names starting with GX, GP or GM become results. For any other type Convert
            // returns false and the caller skips the device.
            if (name.StartsWith("GX") || name.StartsWith("GP") || name.StartsWith("GM"))    //GX,GPxx
            {
                deviceSearchResult.Name = "YOKOGAWA-" + name;

                DevConnection connection = new DevConnection();
                connection.commType = DevCommType.Ethernet;
                // Uses the IP address from the device's reply, formatted by NumberToIP. The port,
                // user name and empty credentials are fixed, and extraInfo holds the serial number
                // as a 9-character string.
                connection.host = NumberToIP(dev.netConfig.address);
                connection.port = 34434;
                connection.userName = "admin";
                connection.userId = "";
                connection.password = "";
                connection.extraInfo = GXDefineHelper.MakeSerialNoString(dev.unit.serialNo);
                deviceSearchResult.connection = connection;

                ret = true;
            }
            return ret;
        }
        static private GXDeviceInfo Convert(MXCAckQueryPacket packet)
        {
            // Copies the reply fields into the GXDeviceInfo form and casts the numeric type and
            // option to their enums. The MAC array is copied, so the result does not share it with
            // the packet.
            GXDeviceInfo ret = new GXDeviceInfo()
            {
                key = packet.key,
                unit = new GXUnitInfo()
                {
                    type = (GXUnitType)packet.unitInfo.type,
                    option = (GXUnitOptoin)packet.unitInfo.option,
                    style = packet.unitInfo.style,
                    serialNo = packet.unitInfo.serialNo,
                    macAddress = CopyArray(packet.unitInfo.macAddress)
                },
                netConfig = Convert(packet.netConfig),
                connInfo = new GXConnectInfo()
                {
                    software = packet.connectInfo.software,
                    address = packet.connectInfo.address,
                    host = packet.connectInfo.host
                }
            };
            return ret;
        }
        static private GXNetConfig Convert(MXCNetConfig src)
        {
            // The dns array is copied. The string fields are assigned as they are.
            GXNetConfig net = new GXNetConfig()
            {
                address = src.address,
                port = src.port,
                subMask = src.subMask,
                gateway = src.gateway,
                host = src.host,
                autoIP = src.autoIP,
                autoDNS = src.autoDNS,
                registration = src.registration,
                domain = src.domain,
                dnsNum = src.dnsNum,
                dns = CopyArray(src.dns),
                domainsuffixNum = src.domainsuffixNum,
                domainsuffix01 = src.domainsuffix01,
                domainsuffix02 = src.domainsuffix02
            };
            return net;
        }
        static private int[] CopyArray(int[] src)
        {
            // src must not be null, because src.Length would throw.
            int[] dst = new int[src.Length];
            for (int count = 0; count < src.Length; count++)
            {
                dst[count] = src[count];
            }
            return dst;
        }
        static private byte[] CopyArray(byte[] src)
        {
            byte[] dst = new byte[src.Length];
            for (int count = 0; count < src.Length; count++)
            {
                dst[count] = src[count];
            }
            return dst;
        }
        static private string NumberToIP(uint intIPAddress)
        {
            uint IPAddress_uint;
            if (intIPAddress >= 0)
            {
                IPAddress_uint = intIPAddress;
            }
            else
            {
                IPAddress_uint = (uint)intIPAddress + 1;
            }
            uint N1 = IPAddress_uint / 256 / 256 / 256;
            uint N2 = N1 * 256 * 256 * 256;
            uint N3 = (IPAddress_uint - N2) / 256 / 256;
            uint N4 = N3 * 256 * 256 + N2;
            uint N5 = (IPAddress_uint - N4) / 256;
            uint N6 = IPAddress_uint - N5 * 256 - N4;
            {
                if (intIPAddress < 0)
                {
                    N1 = 255 + N1;
                    N3 = 255 + N3;
                    N5 = 255 + N5;
                    N6 = 255 + N6;
                }
            }
            return N1.ToString() + "." + N3.ToString() + "." + N5.ToString() + "." + N6.ToString();
        }
    }
}
