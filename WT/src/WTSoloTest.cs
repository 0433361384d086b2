/*
 * Console harness that drives the WT driver over GPIB. It sets up a synchronous comm link and
 * configures the driver once without channels. After connecting it reads basic info and the
 * channel list, then configures the driver again with those channels. It then runs 1000 read
 * cycles, printing the values and writing a command code after each read, and disconnects at the
 * end.
 */
using MelviRix.Data.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MelviRix.Driver
{
    static class WTSoloTest
    {
        internal static void TestWT()
        {
            CommParam param = new CommParam();
            param.CommType = CommType.NI_GPIB;            
            param.Gpib.Address = 1;
            param.ExtData = "YOKOGAWA-WT310,6";
            param.TMTrimTailSize = 1;
            SyncTMComm comm = new SyncTMComm();
            comm.Setup(param, 5 * 1000);
            IDeviceComm m_driver = new WT();
            // This first configuration passes null channels; the real channel list is applied at
            // the second SetConfig once ReadChannelInfo succeeds.
            m_driver.SetConfig(comm, param, new TimeSpan(0, 0, 1), null);
            string[] names;
            ushort[] versions;
            string extInfo;
            int chNum;
            m_driver.GetDriverInfo(out names, out versions, out extInfo, out chNum);
            if(m_driver.Connect(comm, true,null))
            {
                string extData="";
                TimeSpan period = new TimeSpan(0, 0, 1);
                bool minmaxmean_avail = false;
                bool peak_avail=false;
                // ReadBasicInfo overwrites period, and that value paces the read loop below.
                bool result=m_driver.ReadBasicInfo(comm, out extData, out period,out minmaxmean_avail, out peak_avail);
                //Get channel information
                List<ChannelInfo> channelInfo=null;
                if(result)
                {
                    result=m_driver.ReadChannelInfo(comm, out channelInfo);                       
                }
                if(result)
                {
                    m_driver.SetConfig(comm, param, new TimeSpan(0,0,1), channelInfo);
                }
                Dictionary<int, double> writedata=null;
                // The channel tagged "Send_Command" is the write target; without one, the loop
                // only reads.
                ChannelInfo setCommand=channelInfo.Where(c=>c.tagNo=="Send_Command").FirstOrDefault();
                if(setCommand!=null)
                {
                    writedata = new Dictionary<int,double>();
                    writedata.Add(setCommand.no, 0);
                }
                for (int i = 0; i < 1000; i++)
                {
                    DateTime readtime = DateTime.MinValue;
                    Dictionary<int, List<double>> m_cacheData=null;
                    bool isUnstable = false;
                    bool isOverload = false;
                    if (m_driver.ReadData(comm, out readtime, out m_cacheData, out isUnstable, out isOverload) && m_cacheData != null)
                    {
                        if (m_cacheData.Count > 0)
                            Console.Write("Time:{0}, ChNum:{1}, DataNum:{2},", DateTime.Now, m_cacheData.Count,m_cacheData.FirstOrDefault().Value.Count);
                        else
                            Console.Write("Time:{0}, ChNum:{1}, DataNum:{2},", DateTime.Now, m_cacheData.Count, 0);
                        foreach (var kvpair in m_cacheData)
                        {
                            // Double.MaxValue and Double.MinValue mark positive and negative
                            // over-range and are printed as +OVER and -OVER. Only the first value
                            // of each channel is shown. Key k is printed with channelInfo[k - 1],
                            // so keys are taken as 1-based positions in the channel list.
                            if (kvpair.Value[0] == Double.MaxValue)
                                Console.Write("{0}:+OVER,",channelInfo[kvpair.Key-1].tagNo);
                            else if (kvpair.Value[0] == Double.MinValue)
                                Console.Write("{0}:-OVER,",channelInfo[kvpair.Key-1].tagNo);
                            else
                                Console.Write("{0}:{1:F4},", channelInfo[kvpair.Key-1].tagNo, kvpair.Value[0]);
                        }
                        Console.WriteLine("");
                        Console.WriteLine("");
                    }
                    // Sleeps 500 ms less than the reported period, and not at all when the
                    // period is 500 ms or shorter.
                    Thread.Sleep(Math.Max(0, (int)period.TotalMilliseconds-500));
                    if (setCommand != null)
                    {
                        // 9000 is the same number as WTCmdResults.INTEG_RESet, so every cycle
                        // writes that code to the command channel.
                        writedata[setCommand.no] = 9000;
                        if (writedata[setCommand.no] > 0)
                        {
                            m_driver.WriteData(comm, writedata);
                        }
                    }
                } 
                // Disconnect runs only on the path where Connect succeeded, after all 1000 cycles.
                m_driver.Disconnect(comm);
            }
        }
    }

}
