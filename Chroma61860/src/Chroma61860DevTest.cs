/*
 * Tests the driver by connecting a device driver to a socket and polling its data, and provides
 * helpers for a power device. The test configures an Ethernet connection and runs the driver
 * through configure, connect, read info, read channels, reconfigure, 50 data polls and disconnect,
 * printing each successful sample. CommWrapper sends CRLF-terminated commands and reads
 * newline-terminated replies through whichever one of two transports it was built with.
 * PowerDeviceData holds per-phase readings and setpoints, and ChannelTag lists the same 29 names
 * in the same order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using MelviRix.Data.Core;
using MelviRix.Driver;
using MelviRix.TMCTL;

namespace MelviRix.Driver
{
    internal static class Chroma61860SoloTest
    {
        /// <summary>
        /// Every later step runs only if Connect succeeded, and Disconnect is called only in that
        /// case. A failure in ReadBasicInfo or ReadChannelInfo skips the steps after it, but the
        /// 50-poll loop still runs.
        /// </summary>
        internal static void TestChroma61860()
        {
            CommParam commParam = new CommParam();
            commParam.CommType = CommType.CT_ETHERNET;

            commParam.Ethernet.Host = "192.168.0.77";
            commParam.Ethernet.Port = 2101;
            commParam.ExtData = "GRAPHTEC-GL840,admin,,";

            IComm comm = new SyncSocket(commParam.Ethernet.Host, commParam.Ethernet.Port, 5000, commParam);

            List<ChannelInfo> channelInfoList = new List<ChannelInfo>();
            // Builds 20 placeholder channels numbered 0 to 19, each ranging 0 to 100 with 3
            // decimals. ReadChannelInfo replaces the whole list through its out argument, so the
            // placeholders remain only if that call is never reached.
            for (int i = 0; i < 20; i++)
            {
                ChannelInfo info = new ChannelInfo
                {
                    no = i,
                    min = 0,
                    max = 100,
                    decimalPoint = 3,
                    unit = "℃"
                };
                channelInfoList.Add(info);
            }

            IDeviceComm device = new Chroma61860();
            // The first SetConfig, before Connect, uses a 1-second interval and no channel list.
            device.SetConfig(comm, commParam, new TimeSpan(0, 0, 1), null);
            bool success = device.Connect(comm, true, null);
            if (success)
            {
                string version = "";
                // 100 ms at first; ReadBasicInfo sets it through the out argument.
                TimeSpan sampleInterval = new TimeSpan(0, 0, 0, 0, 100);
                bool supportFinitePreciseLog = false;
                bool supportContinuousPreciseLog = false;

                success = device.ReadBasicInfo(comm, out version, out sampleInterval, out supportFinitePreciseLog, out supportContinuousPreciseLog);
                if (success)
                {
                    success = device.ReadChannelInfo(comm, out channelInfoList);
                }

                if (success)
                {
                    // Reconfigures with the interval and channels read back from the device
                    // instead of the placeholders.
                    success = device.SetConfig(comm, commParam, sampleInterval, channelInfoList);
                }

                // Polls 50 times with an 80 ms pause after each poll, whether or not the read
                // succeeded. The elapsed time is measured only for successful reads.
                for (int i = 0; i < 50; i++)
                {
                    DateTime preciseTimestamp = DateTime.MinValue;
                    Dictionary<int, List<double>> valueCols = null;
                    bool isNew = false;
                    bool isValid = false;

                    Stopwatch sw = new Stopwatch();
                    sw.Start();
                    if (device.ReadData(comm, out preciseTimestamp, out valueCols, out isNew, out isValid))
                    {

                        sw.Stop();
                        long costTime = sw.ElapsedMilliseconds;
                        if (valueCols != null)
                        {
                            // Prints the column count and the sample count of the first column.
                            Console.Write("ChNum:{0}, DataNum:{1},", valueCols.Count, valueCols.FirstOrDefault().Value.Count);
                            foreach (var item in valueCols)
                            {
                                // item.Key is used as an index into channelInfoList, and only the
                                // first sample of each column is printed.
                                Console.Write("{0}:{1},", channelInfoList[item.Key].tagComment, item.Value[0]);
                            }
                            Console.WriteLine("");
                        }
                    }
                    Thread.Sleep(80);
                }

                device.Disconnect(comm);
            }
        }




    }

    /// <summary>
    /// Wraps exactly one transport, because each constructor sets one field and nulls the other.
    /// </summary>
    internal class CommWrapper
    {
        private readonly IComm _comm = null;
        private readonly TMCTLComm _tmctlComm = null;

        public CommWrapper(IComm comm)
        {
            this._comm = comm;
            this._tmctlComm = null;
        }

        public CommWrapper(TMCTLComm tmctlComm)
        {
            this._comm = null;
            this._tmctlComm = tmctlComm;
        }

        /// <summary>
        /// Sends the command, reads one reply, drops a single trailing '\n' and parses the rest;
        /// for example, a reply of "1.5\n" is parsed as "1.5". value is overwritten only when
        /// parsing succeeds, otherwise the caller's value is kept. The return value reflects only
        /// whether the send and receive succeeded, not the parse.
        /// </summary>
        public bool QueryValue<DataType>(string command, TMCTLComm.ParseFun<DataType> parseFunc, ref DataType value)
        {
            bool success = this.Send(command);
            string recvMsg = "";
            if (success)
            {
                success = this.Receive(out recvMsg);
            }
            if (success)
            {
                if (recvMsg.Length > 0 && recvMsg[recvMsg.Length - 1] == '\n')
                {
                    recvMsg = recvMsg.Substring(0, recvMsg.Length - 1);
                }
                DataType out_value;
                if (parseFunc(recvMsg, out out_value))
                {
                    value = out_value;
                }
            }
            return success;
        }


        /// <summary>
        /// Works the same way without parsing, and sets value to "" when the send or receive fails.
        /// </summary>
        public bool QueryValue(string command, out string value)
        {
            bool success = this.Send(command);
            string recvMsg = "";
            if (success)
            {
                success = this.Receive(out recvMsg);
            }
            if (success)
            {
                if (recvMsg.Length > 0 && recvMsg[recvMsg.Length - 1] == '\n')
                {
                    recvMsg = recvMsg.Substring(0, recvMsg.Length - 1);
                }
                value = recvMsg;
            }
            else
            {
                value = "";
            }
            return success;
        }

        /// <summary>
        /// Uses the IComm transport when one is present and falls back to TMCTLComm; with neither,
        /// it returns false.
        /// </summary>
        public bool Send(string cmd)
        {
            bool success = false;
            // CRLF is appended here, so callers pass bare commands.
            cmd += "\r\n";
            if (this._comm != null)
            {
                success = this._comm.SendString(cmd);
            }
            else if (this._tmctlComm != null)
            {
                success = this._tmctlComm.Send(cmd);
            }
            return success;
        }

        public bool Receive(out string msg)
        {
            bool success = false;
            msg = null;
            if (this._comm != null)
            {
                // Reads up to the '\n' delimiter, then TrimEnd removes every trailing NUL and
                // newline character. Because of this, the single-'\n' strip in QueryValue only has
                // an effect on the TMCTLComm path.
                success = this._comm.RecvString(out msg, new byte[] { (byte)'\n' }, null);
                if (success && msg != null)
                {
                    msg = msg.TrimEnd(new char[] { '\0', '\n' });
                }
            }
            else if (this._tmctlComm != null)
            {
                // The TMCTLComm reply is returned untrimmed.
                success = this._tmctlComm.Receive(out msg);
            }

            return success;
        }
    }

    /// <summary>
    /// Holds mode and status codes as shorts, and per-phase A/B/C measurements and setpoints as
    /// doubles.
    /// </summary>
    struct PowerDeviceData
    {
        public short ACDCMode { get; set; }
        public short OutputMode { get; set; }
        public short Status { get; set; }
        public double Current_A { get; set; }
        public double Current_B { get; set; }
        public double Current_C { get; set; }
        public double Voltage_A { get; set; }
        public double Voltage_B { get; set; }
        public double Voltage_C { get; set; }
        public double Power_A { get; set; }
        public double Power_B { get; set; }
        public double Power_C { get; set; }
        public double Frequency_A { get; set; }
        public double Frequency_B { get; set; }
        public double Frequency_C { get; set; }
        public double CurrentLimit_Set_A { get; set; }
        public double CurrentLimit_Set_B { get; set; }
        public double CurrentLimit_Set_C { get; set; }
        public double Voltage_Set_A { get; set; }
        public double Voltage_Set_B { get; set; }
        public double Voltage_Set_C { get; set; }
        public double PowerLimit_Set_A { get; set; }
        public double PowerLimit_Set_B { get; set; }
        public double PowerLimit_Set_C { get; set; }
        public double Frequency_Set_A { get; set; }
        public double Frequency_Set_B { get; set; }
        public double Frequency_Set_C { get; set; }

        public double PhaseDegree12 { get; set; }
        public double PhaseDegree13 { get; set; }

    }

    /// <summary>
    /// The names follow the order of the PowerDeviceData properties. ChannelCount is the last
    /// member, so its value, 29, equals the number of tags before it.
    /// </summary>
    enum ChannelTag
    {
        ACDCMode,
        OutputMode,
        Status,
        Current_A,
        Current_B,
        Current_C,
        Voltage_A,
        Voltage_B,
        Voltage_C,
        Power_A,
        Power_B,
        Power_C,
        Frequency_A,
        Frequency_B,
        Frequency_C,
        CurrentLimit_Set_A,
        CurrentLimit_Set_B,
        CurrentLimit_Set_C,
        Voltage_Set_A,
        Voltage_Set_B,
        Voltage_Set_C,
        PowerLimit_Set_A,
        PowerLimit_Set_B,
        PowerLimit_Set_C,
        Frequency_Set_A,
        Frequency_Set_B,
        Frequency_Set_C,
        PhaseDegree12,
        PhaseDegree13,
        ChannelCount
    }

}
