/*
 * Drives a power supply over a line-based text protocol through an IComm link, and exposes four
 * channels to the acquisition framework. Connect opens the link and checks the *IDN? reply before
 * any data is read. ReadData polls the voltage, the frequency-or-current reading and the output
 * mode as separate queries, and WriteData turns a single channel value into one set command.
 * Queries and acknowledged commands pass through one shared receive buffer. The parameterCommand
 * field, set by a mode write, decides whether channel 2 reads and writes use FREQ or CURR.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace MelviRix.Driver {
    /// <summary>
    /// Keeps its receive buffer and current mode command in instance fields, so every call on one
    /// instance shares them.
    /// </summary>
    public class EECPowerSupplyMode : DeviceCommBase 
    {
        /// <summary>
        /// Returns true only when the link opens and the identity check in Login passes; if the
        /// identity check fails, the link is closed again rather than left open.
        /// </summary>
        public override bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null) {
            bool isOK = comm.Open();
            if (isOK) {
                isOK = Login(comm);
                if (!isOK) {
                    comm.Close();
                }
            }

            if (isOK) {
                Log.LogWriter.Instance.WriteToLog(Log.EventLogEntryType.Information, "Succeed to connect EECPowerSupplyMode device.");
            }
            else {
                Log.LogWriter.Instance.WriteToLog(Log.EventLogEntryType.Error, "Failed to connect EECPowerSupplyMode device.");
            }
            return isOK;
        }

        /// <summary>
        /// Always reports success: Logout sends nothing, so this closes the link and logs.
        /// </summary>
        public override bool Disconnect(IComm comm) {
            Logout(comm);
            comm.Close();
            Log.LogWriter.Instance.WriteToLog(Log.EventLogEntryType.Information, "Succeed to disconnect EECPowerSupplyMode device.");

            return true;
        }

        /// <summary>
        /// Only stores the parameters into fields inherited from the base class; nothing is sent to
        /// the device here.
        /// </summary>
        public override bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<Data.Core.ChannelInfo> channels) 
        {
            _commParam = param;
            _channels = channels;

            return true;
        }

        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id) {
            devTypes = new string[] { "EEC-EAB-160" };
            portNos = new ushort[] { 30000, 30000 };

            // The {0} placeholder is left for the caller to fill in.
            configUrl = "http://{0}";
            id = 40046;

            return true;
        }

        public override bool ReadBasicInfo(IComm comm, out string serialNo, out System.TimeSpan interval, out bool fifoMode, out bool timeCalib) 
        {
            serialNo = "";
            // Converts sampleRate, in samples per second, to ticks (10,000,000 ticks per second):
            // with sampleRate 2 this gives 5,000,000 ticks, a 0.5 s polling interval.
            int iInterval = 1000 * 1000 * 10 / sampleRate;
            interval = new TimeSpan(iInterval);
            fifoMode = false;
            timeCalib = false;

            return true;
        }

        /// <summary>
        /// Channel numbers 1 to 4 are the same keys ReadData fills and WriteData accepts, so
        /// numbering here must stay in step with those methods.
        /// </summary>
        public override bool ReadChannelInfo(IComm comm, out System.Collections.Generic.List<Data.Core.ChannelInfo> channels) 
        {
            channels = new System.Collections.Generic.List<MelviRix.Data.Core.ChannelInfo>();
            Data.Core.ChannelInfo channelInfo = new Data.Core.ChannelInfo
            {
                no = 1,
                tagNo = "Power_Volt",
                tagComment = "Power_Volt",
                decimalPoint = 3,
                min = 0,
                max = 400,
                unit = "V",
                type = Data.Core.ChannelInfo.ValueType.FloatingPoint
            };
            channels.Add(channelInfo);
            channelInfo = new Data.Core.ChannelInfo
            {
                no = 2,
                tagNo = "Power_FreqOrCurr",
                tagComment = "Power_FreqOrCurr",
                decimalPoint = 3,
                min = 0,
                max = 100,
                unit = "",
                type = Data.Core.ChannelInfo.ValueType.FloatingPoint
            };
            channels.Add(channelInfo);
            channelInfo = new Data.Core.ChannelInfo
            {
                no = 3,
                tagNo = "Power_Output",
                tagComment = "Power_Output",
                decimalPoint = 0,
                min = 0,
                max = 1,
                unit = "",
                type = Data.Core.ChannelInfo.ValueType.FloatingPoint
            };
             channels.Add(channelInfo);
            channelInfo = new Data.Core.ChannelInfo
            {
                no = 4,
                tagNo = "Power_Mode",
                tagComment = "Power_Mode",
                decimalPoint = 0,
                min = 0,
                max = 1,
                unit = "",
                type = Data.Core.ChannelInfo.ValueType.FloatingPoint
            };
            channels.Add(channelInfo);
            
            return true;
        }

        public override bool ReadData(IComm comm, out DateTime dataTime, out System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<double>> dataDict, out bool configChanged, out bool sessionChanged) {
            // dataTime is returned as DateTime.MinValue; no timestamp is taken from the device.
            DateTime timeNow = DateTime.MinValue;

            System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<double>> datas = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<double>>();

            configChanged = false;
            sessionChanged = false;

             // Each query runs even if an earlier one failed, and a failed query stores NaN under
             // its channel so the entry still exists; the lambda returns false if any query
             // failed. If an exception escapes, TryExecute logs it and returns false, and datas
             // keeps only the channels added before the throw.
             bool isOK = TryExecute(() =>
             {
                 bool isSucceed = true;
                 string response = "";
                 double dResponse = 0.0;
                 
                 // The invariant culture with thousands separators allowed turns a reply such as
                 // "1,234.5" into 1234.5; an empty reply, as RecvString gives for a 0x15 ending,
                 // fails the parse and becomes NaN.
                 if (SendAndRecvOneLine(comm, "TDVOLT?", out response) && double.TryParse(response, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out dResponse))
                 {
                     datas.Add(1, new List<double> { dResponse });
                 }
                 else
                 {
                     datas.Add(1, new List<double> { double.NaN });
                     isSucceed = false;
                 }

                 // The query follows the current mode: with parameterCommand "CURR" it sends
                 // "TDCURR?", and after a mode-0 write it sends "TDFREQ?".
                 if (SendAndRecvOneLine(comm, "TD"+ parameterCommand + "?", out response) && double.TryParse(response, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out dResponse))
                 {
                     datas.Add(2, new List<double> { dResponse });
                 }
                 else
                 {
                     datas.Add(2, new List<double> { double.NaN });
                     isSucceed = false;
                 }

                 // Channel 3 is not queried, so it always reads as NaN.
                 datas.Add(3, new List<double> { double.NaN });

                 if (SendAndRecvOneLine(comm, "OM?", out response) && double.TryParse(response, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out dResponse))
                 {
                     datas.Add(4, new List<double> { dResponse });
                 }
                 else
                 {
                     datas.Add(4, new List<double> { double.NaN });
                     isSucceed = false;
                 }
                 
                 return isSucceed;
             });
            if (!isOK)
            {
                Log.LogWriter.Instance.WriteToLog(Log.EventLogEntryType.Error, "ReadData failed in EECPowerSupplyMode.ReadData()");
            }

            dataTime = timeNow;
            dataDict = datas;

            return isOK;
        }

        /// <summary>
        /// Acts only on the first key found in the order 1, 2, 3, 4, so a dictionary with keys 2
        /// and 4 sends just the channel 2 command. Returns 1 when the command is acknowledged and 0
        /// otherwise, including for an empty dictionary.
        /// </summary>
        public override int WriteData(IComm comm, System.Collections.Generic.Dictionary<int, double> dataDict) {
            bool isOK = false;

            if (dataDict.ContainsKey(1))    // power volt
            {
                // The invariant culture keeps a period as the decimal mark, so 12.5 is sent as
                // "VOLT 12.5".
                isOK = SendCommand(comm, string.Format(CultureInfo.InvariantCulture, "VOLT {0}", dataDict[1]));
            }
            else if (dataDict.ContainsKey(2))    // power freq or curr
            {
                // Uses whichever mode command is current, so 55 goes out as "CURR 55" by default
                // or "FREQ 55" after a mode-0 write.
                isOK = SendCommand(comm, parameterCommand + " " + dataDict[2].ToString(CultureInfo.InvariantCulture));
            }
            else if (dataDict.ContainsKey(3))    // power test
            {
                string cmd = "";
                // Any nonzero value starts the output test; exactly 0 sends RESET.
                if (dataDict[3] != 0) {
                    cmd = "TEST";
                }
                else {
                    cmd = "RESET";
                }

                isOK = SendCommand(comm, cmd);
            }
            else if (dataDict.ContainsKey(4))    // power mode
            {
                string cmd = "";
                // parameterCommand changes before the command is sent, so it switches even if the
                // device does not acknowledge "OM 0" or "OM 1"; any value other than 0, such as
                // 0.5, selects CURR.
                if (dataDict[4] == 0)
                {
                    parameterCommand = "FREQ";
                    cmd = "OM 0";
                }
                else
                {
                    parameterCommand = "CURR";
                    cmd = "OM 1";
                }
                
                isOK = SendCommand(comm, cmd);
            }

            if (!isOK)
            {
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// Accepts the device only when its *IDN? reply contains the expected identity text; a
        /// failed send, a failed receive or a different reply all return false.
        /// </summary>
        private bool Login(IComm comm)
        {
            string command = "*IDN?";
            string response = "";
            bool isOK = SendAndRecvOneLine(comm, command, out response);
            if (isOK && response.Contains("EXTECH ELECTRONICS. LTD.,EAB-160"))
            {
                isOK = true;
                Log.LogWriter.Instance.WriteToLog(Log.EventLogEntryType.Information, "Succeed to connect EECPowerSupplyMode device.");
            }
            else
            {
                isOK = false;
                Log.LogWriter.Instance.WriteToLog(Log.EventLogEntryType.Error, string.Format("Failed to connect or match EECPowerSupplyMode device info. Response:{0}", response));
            }

            return isOK;
        }

        private bool Logout(IComm comm)
        {
            return true;
        }

        /// <summary>
        /// Turns any exception from the action into a logged false result, so callers only check
        /// the return value.
        /// </summary>
        private bool TryExecute(Func<bool> action)
        {
            bool is_ok = false;
            try
            {
                is_ok = action();
            }
            catch (Exception ex)
            {
                Log.LogWriter.Instance.WriteToLog(ex);
            }

            return is_ok;
        }

        /// <summary>
        /// Used for set commands that answer with a status byte rather than a text line. Success
        /// requires a reply whose first byte is 6; any other first byte, an empty reply, or a
        /// failed send or receive gives false.
        /// </summary>
        protected bool SendCommand(IComm comm, string command)
        {
            bool isOK = comm.SendString(command + "\n");
            // Receive takes the length by ref, so it starts at the full buffer size for each call
            // and afterwards holds the received count checked below.
            int recvLength = _recvBuffer.Length;
            if (isOK)
            {
                isOK = comm.Receive(_recvBuffer, ref recvLength, new byte[] { endMark }, null);
            }

            if (isOK && recvLength >= 1 && _recvBuffer[0] == 6)
            {
                isOK = true;
            }
            else
            {
                isOK = false;
            }

            if (isOK)
            {
                // Pauses 10 ms after each acknowledged command, which spaces out back-to-back
                // writes such as those in the test loop.
                Thread.Sleep(10);
            }

            return isOK;
        }

        /// <summary>
        /// Sends a newline-terminated query and reads one reply line; response stays empty when the
        /// send fails.
        /// </summary>
        protected bool SendAndRecvOneLine(IComm comm, string command, out string response)
        {
            response = "";
            bool isOK = comm.SendString(command+"\n");
            if (isOK)
            {
                isOK = RecvString(comm, out response);
            }

            return isOK;
        }

        /// <summary>
        /// Reads until a newline or a 0x15 byte. When nothing arrived or the reply ends in 0x15, s
        /// is empty while the return value still reflects only whether Receive succeeded. NUL, CR
        /// and LF are trimmed from both ends.
        /// </summary>
        protected bool RecvString(IComm comm, out string s, byte endMark = 0x0A)
        {
            int recvLength = _recvBuffer.Length;
            byte endMark1 = 0x15;
            bool isOK = comm.Receive(_recvBuffer, ref recvLength, new byte[] { endMark, endMark1 }, new byte[] { 0x0A });

            if (isOK && recvLength > 0 && _recvBuffer[recvLength - 1] != endMark1)
            {
                s = Encoding.ASCII.GetString(_recvBuffer, 0, recvLength).Trim(trimChars);
            }
            else
            {
                s = "";
            }

            return isOK;
        }

        readonly static char[] trimChars = new char[] { '\0', '\n', '\r' };
        /// <summary>
        /// Shared by SendCommand and RecvString; each receive overwrites it, so a reply must be
        /// converted before the next call.
        /// </summary>
        byte[] _recvBuffer = new byte[_bufSize];
        const int _bufSize = 20480;

        /// <summary>
        /// Samples per second; ReadBasicInfo derives the polling interval from it.
        /// </summary>
        private int sampleRate = 2;
        const byte endMark = 0x0A;

        /// <summary>
        /// Mode command for channel 2: "CURR" initially, then switched to "FREQ" or "CURR" by a
        /// channel 4 write; ReadData prefixes it with "TD" for the reading query.
        /// </summary>
        private string parameterCommand = "CURR";
    }
}
