/*
 * Drives a Rigol DG832 or DG822 Pro signal generator over an instrument (TMC) session rather than
 * the socket the caller passes in. Connect creates and opens that session from the inherited
 * _commParam and keeps it in _tmComm. ReadBasicInfo, ReadData and the IDevCommon command methods
 * use _tmComm, so Connect must succeed before any of them is called, and Disconnect closes and
 * clears it. All traffic is ASCII lines ending in CR LF; replies are read up to a line feed and
 * trimmed. ReadData reports each channel's output on/off state as 1 or 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MelviRix.Driver.Rigol
{
    public class DG832 : DeviceCommBase, DriverEx.IDevCommon
    {
        IComm _tmComm;
        /// <summary>
        /// Passed as the timeout argument on every query.
        /// </summary>
        readonly int _timeout = 3;

        public override bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null)
        {
            // A new session is created on every call, so a reconnect after Disconnect never reuses
            // the closed one.
            _tmComm = new SyncTMComm();

            bool ret = false;

            if (_commParam != null)
            {
                // Rewrites the shared parameters in place: the link becomes LAN_TMC, and the
                // VXI-11 address is copied from the Ethernet host that the caller set.
                _commParam.CommType = CommType.LAN_TMC;
                _commParam.VXI11.Address = _commParam.Ethernet.Host;
                _commParam.TMTrimTailSize = 1;
                ((SyncTMComm)_tmComm).Setup(_commParam, 5000);
                ret = true;
            }
            else
            {
                MelviRix.Log.LogWriter.Instance.WriteToLog(Log.EventLogEntryType.Error, @"_commParam is null.");
            }
            ret = _tmComm.Open();
            if (ret)
            {
                // The identity query is the only proof that a supported model answered; any other
                // reply fails the connect.
                string sendMsg = "*IDN?";
                string retMsg = "";
                ret = SendAndRecvOneLine(_tmComm, sendMsg, out retMsg, _timeout);
                if (ret && retMsg.Contains("DG832") || retMsg.Contains(@"DG822 Pro"))
                {
                    ret = true;
                }
                else
                {
                    ret = false;
                }
            }
            // Closing on failure leaves no session open when Connect returns false.
            if (!ret)
            {
                _tmComm.Close();
            }

            return ret;
        }

        public override bool Disconnect(IComm comm)
        {
            _tmComm.Close();
            _tmComm = null;

            return true;
        }

        public override bool GetDriverInfo(out string[] devTypes, out UInt16[] portNos, out string configUrl, out int id)
        {
            // Two model names, each paired by position with a port number of 0.
            devTypes = new string[] { "RIGOL-DG832", "RIGOL-DG822Pro" };
            portNos = new UInt16[] { 0, 0 };
            configUrl = @"http://{0}";
            id = 0x9C85;   // id for DG832

            return true;
        }
        public override bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            serialNo = @"";

            // Fixed values: one-second interval, no FIFO mode and no time calibration; only the
            // serial number comes from the device.
            interval = new TimeSpan(0, 0, 0, 1);
            fifoMode = false;
            timeCalib = false;

            string ret = "";
            var b = SendAndRecvOneLine(_tmComm, "*IDN?", out ret, _timeout);
            if (b)
            {
                // A reply such as "Rigol Technologies,DG832,SN1,FW" splits so that "RIGOL" is
                // found in field 0 after upper-casing, field 1 starts with DG832, and field 2
                // gives the serial "SN1".
                string[] parts = ret.Split(',');
                // Fewer than three comma-separated fields cannot hold a serial, so the read fails
                // and the reply is logged.
                if (parts.Length > 2)
                {
                    if (parts[0].ToUpper().Contains("RIGOL") && (parts[1].StartsWith("DG832") || parts[1].Contains("DG822 Pro")))
                    {
                        serialNo = parts[2];
                    }
                    else
                    {
                        b = false;
                        MelviRix.Log.LogWriter.Instance.WriteToLog(Log.EventLogEntryType.Error, string
                            .Format("Device type is error in DG832.ReadBasicInfo. Ret:{0}", ret));
                    }
                }
                else
                {
                    b = false;
                    MelviRix.Log.LogWriter.Instance.WriteToLog(Log.EventLogEntryType.Error, string
                        .Format("Device type is error in DG832.ReadBasicInfo. Ret:{0}", ret));
                }
            }
            else
            {
                MelviRix.Log.LogWriter.Instance.WriteToLog(Log.EventLogEntryType.Error, @"Send *IDN? command error in DG832.ReadBasicInfo.");
            }
            return b;
        }
        public override bool ReadChannelInfo(IComm comm, out List<Data.Core.ChannelInfo> channels)
        {
            channels = new List<Data.Core.ChannelInfo>();

            // The two channels are fixed here rather than read from the device.
            for (int i = 0; i < 2; i++)
            {
                channels.Add(new MelviRix.Data.Core.ChannelInfo()
                {
                    no = i,
                    tagNo = String.Format("CH{0}_Output", i + 1),
                    tagComment = String.Format("CH{0}_Output", i + 1),
                    decimalPoint = 0,
                    min = 0.0,
                    max = 1,
                    unit = "",
                    type = (int)Data.Core.ChannelType.enum_device,
                });

            }

            return true;
        }

        public override bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            bool b = true;
            dataTime = System.DateTime.Now;
            dataDict = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;

            // The loop stops at the first failure, so a failed second query returns false with
            // only channel 0 in the dictionary.
            for (int i = 0; (i < 2) && b; i++)
            {
                string sendMsg = string.Format(@"OUTPut{0}?", i + 1);
                string retMsg;
                b = SendAndRecvOneLine(_tmComm, sendMsg, out retMsg, _timeout);
                if (b)
                {

                    // Either form of the reply, words or digits, is accepted; any other reply ends
                    // the loop with false.
                    b = retMsg == @"ON" || retMsg == @"OFF" || retMsg == @"1" || retMsg == @"0";
                    if (b)
                    {
                        // "ON" or "1" gives 1.0, "OFF" or "0" gives 0.0.
                        var d = ((retMsg == @"ON" || retMsg == @"1") ? 1 : 0);
                        dataDict.Add(i, new List<double> { d });
                    }
                }
            }

            return b;
        }
        /// <summary>
        /// Used for set commands that produce no reply; nothing is read back after sending.
        /// </summary>
        bool SendOneLine(IComm comm, string command)
        {
            command += "\r\n";
            byte[] uniMsg = System.Text.Encoding.ASCII.GetBytes(command);
            return comm.Send(uniMsg, uniMsg.Length);
        }
        bool SendAndRecvOneLine(IComm comm, string command, out string response, int timeout)
        {
            response = "";
            command += "\r\n";
            byte[] uniMsg = System.Text.Encoding.ASCII.GetBytes(command);
            var b1 = comm.Send(uniMsg, uniMsg.Length);
            if (b1)
            {
                // Reads until the line feed; TrimEnd then strips the carriage return and any other
                // trailing whitespace.
                b1 = comm.RecvString(out response, new[] { (byte)'\n' });
                if (b1)
                {
                    response = response.TrimEnd();
                }
            }
            return b1;
        }

        public bool ExecuteOnDevice(string command)
        {
            bool ret = false;
            // Before Connect or after Disconnect _tmComm is null, and the call returns false
            // without sending.
            if (_tmComm != null)
            {
                ret = SendOneLine(_tmComm, command);
            }
            return ret;
        }

        public bool ExecuteAndRecv(string command, out string recvMessage)
        {
            bool ret = false;
            recvMessage = "";
            if (_tmComm != null)
            {
                // Same null guard as ExecuteOnDevice; recvMessage stays empty when nothing is
                // sent.
                ret = SendAndRecvOneLine(_tmComm, command, out recvMessage, _timeout);
            }
            return ret;
        }
    }
}
