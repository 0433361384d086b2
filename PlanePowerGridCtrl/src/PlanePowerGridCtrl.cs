/*
 * Talks to a controller over an IComm link using a line-based text protocol, and presents it as a
 * one-channel device whose value reports whether the controller answers "RT?" with an online
 * reply. Connect opens the link and requires the watchdog command to be echoed with " DONE". Only
 * then is the link kept in _comm, which the free-form ExecuteOnDevice and ExecuteAndRecv commands
 * need. Every exchange appends a newline, sends ASCII bytes, reads one reply ended by byte 10 into
 * the shared receive buffer, and strips that terminator. A console routine walks the expected call
 * order: configure, connect, read basic and channel info, reconfigure, send commands, poll data
 * until Q is pressed, then reset and disconnect.
 */
using MelviRix.Data.Core;
using MelviRix.DriverEx;
using MelviRix.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace MelviRix.Driver
{
    /// <summary>
    /// Runs the driver against a live socket from the console and prints every exchange and reading
    /// to standard output.
    /// </summary>
    internal static class PlanePowerGridCtrlSoloTest
    {
        internal static void TestPlanePowerGridCtrl()
        {
            CommParam comParam = new CommParam();
            comParam.CommType = CommType.ETHERNET;
            comParam.Ethernet.Host = "192.168.0.100";
            comParam.Ethernet.Port = 8234;
            comParam.ExtData = "";

            SyncSocket comm = new SyncSocket(comParam.Ethernet.Host, comParam.Ethernet.Port, 3, comParam);
            IDeviceComm idc = new PlanePowerGridCtrl();

            // The first SetConfig has no channel list and a one-second interval; it is repeated
            // below once ReadBasicInfo and ReadChannelInfo have supplied the device's interval and
            // channels.
            idc.SetConfig(comm, comParam, TimeSpan.FromSeconds(1), null);



            string[] devTypes;
            ushort[] portNos;
            string configUrl;
            int id;
            // The returned values are not used further; the call only exercises the method.
            idc.GetDriverInfo(out devTypes, out portNos, out configUrl, out id);

            bool rlt = idc.Connect(comm, true);
            if (rlt)
            {
                string serialNo = "";
                TimeSpan interval = TimeSpan.FromSeconds(1);
                bool fifoMode = false;
                bool timeCalib = false;
                rlt = idc.ReadBasicInfo(comm, out serialNo, out interval, out fifoMode, out timeCalib);

                List<ChannelInfo> chInfoList = null;
                if (rlt)
                {
                    rlt = idc.ReadChannelInfo(comm, out chInfoList);
                }
                if (rlt)
                {
                    idc.SetConfig(comm, comParam, interval, chInfoList);
                }


                // ExecuteAndRecv is reachable only through this cast, and it works only because
                // Connect stored the link after a successful watchdog reply.
                IDevCommon idcMisc = idc as IDevCommon;

                int val = 10;
                    // The value is formatted as two digits, so 10 gives "DC 10" and 5 would give
                    // "DC 05".
                    string cmd = "DC " + val.ToString("D2");
                    string recvMessage;
                    idcMisc.ExecuteAndRecv(cmd, out recvMessage);
                    Console.Write($"Send: {cmd}, Resp: {recvMessage}\n");
                    cmd = "SENSE H";
                    idcMisc.ExecuteAndRecv(cmd, out recvMessage);
                    Console.Write($"Send: {cmd}, Resp: {recvMessage}\n");




                System.Threading.Thread.Sleep(100);


                var cts = new System.Threading.CancellationTokenSource();
                var token = cts.Token;
                // The background task reads keys until an uppercase Q arrives, then cancels the
                // token checked at the top of each poll; a lowercase q does not stop the loop.
                Task.Run(() =>
                {
                    ConsoleKeyInfo info;
                    do
                    {
                        info = Console.ReadKey();
                    }
                    while (info.KeyChar != 'Q');
                    cts.Cancel();
                });
                // Polls once per device interval until cancelled; with a 500 ms interval the large
                // bound is never reached in practice.
                for (int i = 0; i < 300*1000000; ++i)
                {
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }
                    DateTime dataTime = DateTime.MinValue;
                    Dictionary<int, List<double>> dataDict = null;
                    bool configChanged = false;
                    bool sessionChanged = false;
                    if (idc.ReadData(comm, out dataTime, out dataDict, out configChanged, out sessionChanged))
                    {
                        if (dataDict != null)
                        {
                            if (dataDict.Count > 0)
                            {
                                // With this driver the dictionary holds one channel with one
                                // value, so this prints ChNum 1 and DataNum 1.
                                Console.Write("Time:{0}, ChNum:{1}, DataNum:{2},", DateTime.Now, dataDict.Count, dataDict.FirstOrDefault().Value.Count);
                            }
                            else
                            {
                                Console.Write("Time:{0}, ChNum:{1}, DataNum:{2},", DateTime.Now, dataDict.Count, 0);
                            }
                            foreach (var data in dataDict)
                            {
                                // Looks up each channel's tag by its number in chInfoList, so
                                // channel 1 prints as "Online:1" or "Online:0".
                                Console.Write($"{chInfoList.First(c => c.no == data.Key).tagNo}:{data.Value[0]:F0},");
                            }
                            Console.WriteLine("");
                        }

                    }
                    // The sleep length comes from the interval returned by ReadBasicInfo, which is
                    // 500 ms for this driver.
                    System.Threading.Thread.Sleep((int)interval.TotalMilliseconds);
                }




                    {
                        {
                            // Sends Reset after the polling loop ends and before the link is
                            // closed.
                            string cmd4 = "Reset";
                            string recvMessage4;
                            idcMisc.ExecuteAndRecv(cmd4, out recvMessage4);
                            Console.Write($"Send: {cmd4}, Resp: {recvMessage4}\n");
                        }
                        System.Threading.Thread.Sleep(100);


                    }
                idc.Disconnect(comm);
            }
            else
            {
                Console.Write("Connect failed.\n");
            }
        }
    }
    public class PlanePowerGridCtrl : DeviceCommBase, IDevCommon
    {
        private const int _bufSize = 20480;
        /// <summary>
        /// Shared by every ReceiveLine call on this instance; each reply overwrites it from the
        /// start.
        /// </summary>
        private byte[] _recvBuffer = new byte[1024*20];
        /// <summary>
        /// This timeout value, 5000, is passed to every receive done by SendAndRecvOneLine.
        /// </summary>
        private int _timeout = 5000;
        /// <summary>
        /// Set only by a successful Connect; both IDevCommon methods return false while it is null.
        /// </summary>
        private IComm _comm;
        /// <summary>
        /// Opens the link, sends "WatchDog 05", and accepts only the reply "WatchDog 05 DONE",
        /// ignoring case. On any failure it closes the link and returns false. A null comm returns
        /// false without opening anything. The reconnect and configRecipe parameters are not read.
        /// </summary>
        public override bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null)
        {
            bool rlt = false;
            if (comm != null)
            {
                if (comm.Open())
                {
                    string resp;
                    string cmd = "WatchDog 05";
                    rlt = SendAndRecvOneLine(comm, cmd, out resp, _timeout);
                    if (rlt)
                    {
                        // string.Compare with true ignores case, so "watchdog 05 done" also
                        // passes.
                        if (resp != null && string.Compare(resp, cmd + " DONE", true) == 0)
                        {
                            _comm = comm;
                        }
                        else
                        {
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Send watchdog command failed, response: {0}.", resp));
                            rlt = false;
                        }
                    }

                    // Closes the link on both a failed exchange and a wrong reply, so a failed
                    // Connect leaves no open link.
                    if (!rlt)
                    {
                        comm.Close();
                    }
                }
            }

            return rlt;
        }

        /// <summary>
        /// Closes the given link if there is one and always returns true.
        /// </summary>
        public override bool Disconnect(IComm comm)
        {
            if (comm != null)
            {
                comm.Close();
            }
            return true;
        }

        /// <summary>
        /// Returns a fixed driver identity; configUrl keeps a {0} composite-format placeholder
        /// rather than a host.
        /// </summary>
        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[] { "PlanePowerGridCtrl" };
            portNos = new ushort[] { 8234 };
            configUrl = "http://{0}";
            id = 40072;
            return true;
        }

        /// <summary>
        /// Does not talk to the device. It returns fixed defaults: an empty serial number, a 500 ms
        /// interval and both flags false, and it always returns true.
        /// </summary>
        public override bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            serialNo = "";
            interval = TimeSpan.FromMilliseconds(500);
            fifoMode = false;
            timeCalib = false;
            return true;
        }

        /// <summary>
        /// Declares one digital channel, number 1, with a range of 0 to 2 and four empty alarm
        /// slots.
        /// </summary>
        public override bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            // Don't need time channel here.
            var chList = new List<ChannelInfo>();
            chList.Add(new ChannelInfo()
            {
                no = 1,
                tagNo = "Online",
                tagComment = "Online",
                min = 0,
                max = 2,
                origMin = 0,
                origMax = 2,
                rangeMin = 0,
                rangeMax = 2,
                decimalPoint = 0,

                type = ChType.CHT_DI16,
                unit = "",
                alarmTypes = new short[4],
                alarmValues = new double[4],
            });
            channels = chList;
            return true;
        }

        /// <summary>
        /// Sends "RT?" and maps the reply to channel 1: the value is 1 when the reply equals "YES?"
        /// ignoring case, otherwise 0. If the exchange fails, it returns false with an empty
        /// dictionary. dataTime is the local time taken before the request.
        /// </summary>
        public override bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            dataTime = DateTime.Now;
            dataDict = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;
            string resp;
            bool rlt = SendAndRecvOneLine(comm, "RT?", out resp, _timeout);
            if (rlt)
            {
                int online = 0;
                if(string.Compare(resp, "YES?", true) == 0)
                {
                    online = 1;
                }
                dataDict.Add(1, new List<double>() { online });
            }

            return rlt;
        }

        #region IDevCommon

        /// <summary>
        /// Sends one line without waiting for a reply; returns false until Connect has succeeded.
        /// </summary>
        public bool ExecuteOnDevice(string command)
        {
            if (_comm != null )
            {

                return SendOneLine(_comm, command);
            }
            return false;
        }

        /// <summary>
        /// recvMessage stays empty when not connected, or when the reply is too short for
        /// ReceiveLine to keep.
        /// </summary>
        public bool ExecuteAndRecv(string command, out string recvMessage)
        {
            recvMessage = "";
            if (_comm != null)
            {

                return SendAndRecvOneLine(_comm, command, out recvMessage, _timeout);
            }
            return false;
        }

        #endregion

        #region private method

        /// <summary>
        /// Try receive one line until end of "\n", or timeout.
        /// </summary>
        private bool ReceiveLine(IComm comm, out string response, int timeout)
        {
            int recvLen = 0;
            // Byte 10, a newline, is passed as the terminator, so Receive stops there or at the
            // timeout; recvLen reports how many bytes arrived.
            bool rlt = comm.Receive(_recvBuffer, ref recvLen, timeout, new byte[] { 10 }, null);
            // Replies of two bytes or fewer, such as a bare newline, give an empty string, yet the
            // receive result is still returned.
            if (rlt && recvLen > 2)
            {
                // The reply is decoded as UTF-8 even though commands are encoded as ASCII.
                response = Encoding.UTF8.GetString(_recvBuffer, 0, recvLen);
                // remove "\n"
                response = response.Substring(0, response.Length - 1);
                return rlt;
            }
            response = "";

            return rlt;
        }
        private bool SendOneLine(IComm comm, string command)
        {

            // Appends the newline that the controller treats as the end of a command.
            command += '\n';
            var cmdBytes = Encoding.ASCII.GetBytes(command);
            return comm.Send(cmdBytes, cmdBytes.Length);
        }

        private bool SendAndRecvOneLine(IComm comm, string command, out string response, int timeout)
        {
            response = "";
            // Plane power grid controller will disconnect socket immediately after receive invalid command without end of "\n". 
            command += '\n';
            var cmdBytes = Encoding.ASCII.GetBytes(command);
            // If the send fails, no receive is attempted and response stays empty.
            bool rlt = comm.Send(cmdBytes, cmdBytes.Length);
            if (rlt)
            {
                rlt = ReceiveLine(comm, out response, timeout);
            }
            return rlt;
        }

        #endregion
    }
}
