/*
 * Drives an electronic load over a line-based text command protocol through an IComm link. Connect
 * opens the link and runs Login, which checks the identity reply and switches the device to remote
 * control; Disconnect sends the local-control command before closing. ReadChannelInfo defines 19
 * numbered channels, and ReadData fills a dictionary keyed by those same numbers: it sends one
 * query per measured channel and parses each reply as an invariant-culture double, using NaN where
 * a channel is not read or its query fails. WriteData turns the first matching channel key into a
 * single set command, and all traffic goes through SendOneLineString and RecvOneLineString.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using MelviRix.Data;
using MelviRix.Data.Core;
using MelviRix.Log;

namespace MelviRix.Driver
{
    /// <summary>
    /// Each query is a send followed by a blocking read, and a reply is paired with its query only
    /// by order. Two calls running on one link at the same time could therefore read each other's
    /// replies.
    /// </summary>
    public class ITECHElectronicLoadDCQC : DeviceCommBase
    {
        /// <summary>
        /// Stripped from both ends of every received line, so a reply such as "12.5\r\n" becomes
        /// "12.5" before it is parsed.
        /// </summary>
        readonly char[] trimChars = new char[] { '\0', '\n', '\r' };
        private const int _bufSize = 0x5000;
        private byte[] _recvBuffer = new byte[_bufSize];
        /// <summary>
        /// Line terminator passed to RecvString as the end-of-reply marker; SendOneLineString
        /// appends the same character to every outgoing command.
        /// </summary>
        private const byte endMark = 0x0A;
        /// <summary>
        /// Fixed value, so ReadBasicInfo always reports the same polling interval.
        /// </summary>
        private int sampleRate = 2;
        /// <summary>
        /// Holds the mode index last written successfully through WriteData key 6, and stays -1
        /// until such a write succeeds.
        /// </summary>
        private int function = -1;
        /// <summary>
        /// Passed to RecvString along with the end marker; trimChars removes the same characters
        /// from both ends afterwards.
        /// </summary>
        private readonly byte[] headTrimBytes = new byte[] { 0x00, 0x0A, 0x0D };
        public override bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null)
        {
            // The timeout is only raised, never lowered, and only if SetConfig has already stored
            // a CommParam, so SetConfig must run before Connect for this to apply.
            if (_commParam != null && _commParam.Timeout < 10000)
                _commParam.Timeout = 10000;
            bool result = comm.Open();
            if (result)
            {
                result = Login(comm);

                // If Login fails, the link is closed here, so a failed connect does not leave the
                // port open.
                if (!result)
                    comm.Close();
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to connect device.");
            }
            return result;
        }

        public override bool Disconnect(IComm comm)
        {
            // The result of Logout is ignored; Disconnect closes the link and reports true even if
            // the local-control command could not be sent.
            Logout(comm);
            comm.Close();
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Succeed to disconnect device.");
            return true;
        }

        public override bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            // Only stores the values; nothing is sent to the device, so this cannot fail.
            _commParam = param;
            _channels = channels;
            return true;
        }


        /// <summary>
        /// Every output is a fixed value and nothing is read from the device.
        /// </summary>
        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[] { "IT8511G+" };
            portNos = new ushort[] { 30000, 0 };
            configUrl = "http://{0}";
            id = 40062;
            return true;
        }

        public override bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            serialNo = "";
            // With sampleRate 2 this gives 10,000,000 / 2 = 5,000,000 ticks, an interval of 0.5 s.
            var millSec = 10000000 / sampleRate; // sec to 100 nsec
            interval = new TimeSpan(millSec);
            fifoMode = false;
            timeCalib = false;
            return true;
        }

        public override bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            // Builds channels 1 to 19, where list index i is channel number i+1, which is also the
            // key used by ReadData and WriteData. Every channel starts as a Float32 with 3
            // decimals and a range of 0 to 100; the lines below rename and rescale some of them.
            channels = new List<ChannelInfo>();
            for (int i = 1; i <= 19; i++)
            {
                ChannelInfo ch = new ChannelInfo { no = i, tagNo = $"CH{i}", tagComment = $"CH{i}", decimalPoint = 3, min = 0, max = 100, unit = "", type = (ushort)DataType.Float32};
                channels.Add(ch);
            }
            channels[0].tagNo = "Load_Volt";
            channels[0].tagComment = "Load_Volt";
            channels[0].max = 400;
            channels[0].unit = "V";

            channels[1].tagNo = "Load_Curr";
            channels[1].tagComment = "Load_Curr";
            channels[1].max = 10;
            channels[1].unit = "A";

            channels[2].tagNo = "Load_Pow";
            channels[2].tagComment = "Load_Pow";
            channels[2].max = 1000;
            channels[2].unit = "W";

            // Index 4 is channel 5, the value ReadData fills from the INP? query and WriteData key
            // 5 sets. It has 0 decimals and a maximum of 1, matching the 0/1 values WriteData
            // sends.
            channels[4].tagNo = "Load_Input";
            channels[4].tagComment = "Load_Input";
            channels[4].decimalPoint = 0;
            channels[4].max = 1;

            // Channel 6 is written by WriteData key 6 as a mode index (0 to 3); ReadData always
            // reports it as NaN.
            channels[5].tagNo = "Load_Func";
            channels[5].tagComment = "Load_Func";
            channels[5].decimalPoint = 0;

            // Channel 7 is written by WriteData key 7 as the set value for the current mode;
            // ReadData always reports it as NaN.
            channels[6].tagNo = "Load_Value";
            channels[6].tagComment = "Load_Value";

            channels[9].tagNo = "QC2";
            channels[9].tagComment = "QC2";

            channels[10].tagNo = "QC3";
            channels[10].tagComment = "QC3";

            channels[11].tagNo = "PE1";
            channels[11].tagComment = "PE1";

            channels[12].tagNo = "PE2";
            channels[12].tagComment = "PE2";

            channels[13].tagNo = "PD2";
            channels[13].tagComment = "PD2";

            channels[14].tagNo = "PD3";
            channels[14].tagComment = "PD3";

            channels[15].tagNo = "FCP";
            channels[15].tagComment = "FCP";
    
            channels[16].tagNo = "SCP";
            channels[16].tagComment = "SCP";

            channels[17].tagNo = "QC:DISConnect";
            channels[17].tagComment = "QC:DISConnect";

            channels[18].tagNo = "INIT";
            channels[18].tagComment = "INIT";

            return true;
        }

        public override bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            // Never changed, so ReadData always reports DateTime.MinValue as the data time.
            DateTime timeVal = DateTime.MinValue;
            Dictionary<int, List<double>> datas = new Dictionary<int, List<double>>();

            configChanged = false;
            sessionChanged = false;

            // The result of TryExecute is returned, so ReadData reports failure when any query
            // fails or an exception escapes the lambda.
            var result = TryExecute(() =>
            {
                // A failed query only clears success and stores NaN; the remaining queries still
                // run, so the dictionary normally holds all keys 1 to 19 even when the result is
                // false.
                var success = true;
                var strRecieved = "";
                double value;

                //get load info

                if (SendAndRecv(comm, "MEAS:VOLT?", out strRecieved) && Double.TryParse(strRecieved, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    // A reply that arrives but does not parse as a double, e.g. an empty string,
                    // takes the NaN branch just like a failed send or receive.
                    datas.Add(1, new List<double>() { (double)value });
                }
                else
                {
                    datas.Add(1, new List<double>() { Double.NaN });
                    success = false;
                }

                if (SendAndRecv(comm, "MEAS:CURR?", out strRecieved) && Double.TryParse(strRecieved, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    datas.Add(2, new List<double>() { (double)value });
                }
                else
                {
                    datas.Add(2, new List<double>() { Double.NaN });
                    success = false;
                }

                if (SendAndRecv(comm, "MEAS:POWer?", out strRecieved) && Double.TryParse(strRecieved, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    datas.Add(3, new List<double>() { (double)value });
                }
                else
                {
                    datas.Add(3, new List<double>() { Double.NaN });
                    success = false;
                }

                // Channels with no query (4, 6, 7, 8, 9 and 19) still get a NaN entry, so every
                // key from 1 to 19 is present after a full pass.
                datas.Add(4, new List<double>() { Double.NaN });

                if (SendAndRecv(comm, "INP?", out strRecieved) && Double.TryParse(strRecieved, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    datas.Add(5, new List<double>() { (double)value });
                }
                else
                {
                    datas.Add(5, new List<double>() { Double.NaN });
                    success = false;
                }

                datas.Add(6, new List<double>() { Double.NaN });

                datas.Add(7, new List<double>() { Double.NaN });

                datas.Add(8, new List<double>() { Double.NaN });

                datas.Add(9, new List<double>() { Double.NaN });


                // From here on, each query string mirrors the set command that WriteData sends for
                // the same channel number, with a question mark added.
                if (SendAndRecv(comm, "QC2QC:classB?", out strRecieved) && Double.TryParse(strRecieved, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    datas.Add(10, new List<double>() { (double)value });
                }
                else
                {
                    datas.Add(10, new List<double>() { Double.NaN });
                    success = false;
                }
                if (SendAndRecv(comm, "QC3QC:classB?", out strRecieved) && Double.TryParse(strRecieved, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    datas.Add(11, new List<double>() { (double)value });
                }
                else
                {
                    datas.Add(11, new List<double>() { Double.NaN });
                    success = false;
                }
                if (SendAndRecv(comm, "PE1PE:VOLT?", out strRecieved) && Double.TryParse(strRecieved, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    datas.Add(12, new List<double>() { (double)value });
                }
                else
                {
                    datas.Add(12, new List<double>() { Double.NaN });
                    success = false;
                }
                if (SendAndRecv(comm, "PE2PE:VOLT?", out strRecieved) && Double.TryParse(strRecieved, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    datas.Add(13, new List<double>() { (double)value });
                }
                else
                {
                    datas.Add(13, new List<double>() { Double.NaN });
                    success = false;
                }
                if (SendAndRecv(comm, "PD2PD:VOLT?", out strRecieved) && Double.TryParse(strRecieved, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    datas.Add(14, new List<double>() { (double)value });
                }
                else
                {
                    datas.Add(14, new List<double>() { Double.NaN });
                    success = false;
                }
                if (SendAndRecv(comm, "PD3PD:FIXED:VOLT?", out strRecieved) && Double.TryParse(strRecieved, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    datas.Add(15, new List<double>() { (double)value });
                }
                else
                {
                    datas.Add(15, new List<double>() { Double.NaN });
                    success = false;
                }
                if (SendAndRecv(comm, "FCP:VOLT?", out strRecieved) && Double.TryParse(strRecieved, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    datas.Add(16, new List<double>() { (double)value });
                }
                else
                {
                    datas.Add(16, new List<double>() { Double.NaN });
                    success = false;
                }
                if (SendAndRecv(comm, "SCP:VOLT?", out strRecieved) && Double.TryParse(strRecieved, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    datas.Add(17, new List<double>() { (double)value });
                }
                else
                {
                    datas.Add(17, new List<double>() { Double.NaN });
                    success = false;
                }
                if (SendAndRecv(comm, "QC:DISConnect?", out strRecieved) && Double.TryParse(strRecieved, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    datas.Add(18, new List<double>() { (double)value });
                }
                else
                {
                    datas.Add(18, new List<double>() { Double.NaN });
                    success = false;
                }
                datas.Add(19, new List<double>() { Double.NaN });


                return success;
            });

            // If an exception stopped the lambda partway, datas holds only the keys added before
            // the failure.
            dataTime = timeVal;
            dataDict = datas;
            return result;
        }


        /// <summary>
        /// Only one key is handled per call: the else-if chain checks 7, then 6, then 5, then 10 to
        /// 19, and any other keys in the dictionary are ignored. It returns 1 if the command was
        /// sent and 0 otherwise, including when no key matches.
        /// </summary>
        public override int WriteData(IComm comm, Dictionary<int, double> dataDict)
        {
            var result = false;
            if (dataDict.ContainsKey(7))
            {
                // The value is sent with invariant-culture formatting, so the decimal separator is
                // always a dot.
                var value = dataDict[7].ToString(CultureInfo.InvariantCulture);
                string data;


                // The reply to the mode query is used as the command name. For example, a reply of
                // "CURR" with a value of 1.5 sends "CURR 1.5". If the query fails, nothing is
                // sent.
                if (SendAndRecv(comm, "FUNC?", out data))
                {
                    result = SendValue(comm, data, value);
                }

            }
            else if (dataDict.ContainsKey(6))
            {
                string modeValue = "";
                // Maps the mode index to its command word; the comments beside each branch name
                // the mode.
                if (dataDict[6] == 0)
                    modeValue = "CURR"; //Constant Current Mode
                else if (dataDict[6] == 1)
                    modeValue = "RES"; //Constant Resistance Mode
                else if (dataDict[6] == 2)
                    modeValue = "VOLT"; //ConstantVoltage Mode
                else if (dataDict[6] == 3)
                    modeValue = "POW"; //Constant Power Mode

                result = SendValue(comm, "FUNC", modeValue);
                if (result)
                {
                    // The field is updated only after the command was sent successfully.
                    function = (int)dataDict[6];
                }
            }
            else if (dataDict.ContainsKey(5))
            {
                string inputValue = "";
                // Only 0 and 1 map to an argument.
                if (dataDict[5] == 0)
                    inputValue = "0";
                else if (dataDict[5] == 1)
                    inputValue = "1";

                result = SendValue(comm, "INP", inputValue);
            }
            else if (dataDict.ContainsKey(10))
            {
                result = SendValue(comm, "QC2QC:classB", dataDict[10].ToString(CultureInfo.InvariantCulture));
            }
            else if (dataDict.ContainsKey(11))
            {
                result = SendValue(comm, "QC3QC:classB", dataDict[11].ToString(CultureInfo.InvariantCulture));
            }
            else if (dataDict.ContainsKey(12))
            {
                result = SendValue(comm, "PE1PE:VOLT", dataDict[12].ToString(CultureInfo.InvariantCulture));
            }
            else if (dataDict.ContainsKey(13))
            {
                result = SendValue(comm, "PE2PE:VOLT", dataDict[13].ToString(CultureInfo.InvariantCulture));
            }
            else if (dataDict.ContainsKey(14))
            {
                result = SendValue(comm, "PD2PD:VOLT", dataDict[14].ToString(CultureInfo.InvariantCulture));
            }
            else if (dataDict.ContainsKey(15))
            {
                result = SendValue(comm, "PD3PD:FIXED:VOLT", dataDict[15].ToString(CultureInfo.InvariantCulture));
            }
            else if (dataDict.ContainsKey(16))
            {
                result = SendValue(comm, "FCP:VOLT", dataDict[16].ToString(CultureInfo.InvariantCulture));
            }
            else if (dataDict.ContainsKey(17))
            {
                result = SendValue(comm, "SCP:VOLT", dataDict[17].ToString(CultureInfo.InvariantCulture));
            }
            else if (dataDict.ContainsKey(18))
            {
                // Sent without an argument, so the value in the dictionary is ignored.
                result = SendValue(comm, "QC:DISConnect", null);
            }
            else if (dataDict.ContainsKey(19))
            {
                // Compares the value's text form, so 1.0 matches "1"; values such as 9 or 1.5
                // match no branch, nothing is sent, and the method returns 0.
                if(dataDict[19].ToString()== "1")
                    result = SendValue(comm, "QC2QC INIT", null);
                else if(dataDict[19].ToString() == "2")
                    result = SendValue(comm, "QC3QC INIT", null);
                else if (dataDict[19].ToString() == "3")
                    result = SendValue(comm, "PE1PE INIT", null);
                else if (dataDict[19].ToString() == "4")
                    result = SendValue(comm, "PE2PE INIT", null);
                else if (dataDict[19].ToString() == "5")
                    result = SendValue(comm, "PD2PD INIT", null);
                else if (dataDict[19].ToString() == "6")
                    result = SendValue(comm, "PD3PD INIT", null);
                else if (dataDict[19].ToString() == "7")
                    result = SendValue(comm, "FCP INIT", null);
                else if (dataDict[19].ToString() == "8")
                    result = SendValue(comm, "SCP INIT", null);
            }
            if (result == false) return 0;
            return 1;
        }

        /// <summary>
        /// Sends the identity query and reads one line, lowercases it, and requires both expected
        /// substrings to appear. Only then does it send the remote-control command, whose success
        /// alone decides the result; no reply is read for that command.
        /// </summary>
        bool Login(IComm comm)
        {
            string strSend = "*IDN?";
            string strRecieved = "";

            bool result = SendOneLineString(comm, strSend);
            if (result)
            {
                result = RecvOneLineString(comm, out strRecieved);
                // Lowercasing makes the match ignore case in the device's reply. It runs before
                // result is checked, so it relies on RecvOneLineString leaving a non-null string.
                strRecieved = strRecieved.ToLower();
                if (result && strRecieved.Contains("itech ltd., it8511") && strRecieved.Contains("g+"))
                {
                    strSend = "SYST:REM";
                    result = SendOneLineString(comm, strSend);
                    if (result == true)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Succeed to connect device.");
                    }
                    else
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to set system remote.");
                    }
                }
                else
                {
                    result = false;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to match device info."));
                }

            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to get device info.");
            }
            return result;
        }

        /// <summary>
        /// Sends the local-control command and does not wait for a reply.
        /// </summary>
        bool Logout(IComm comm)
        {
            string strSend = "SYST:LOC";
            return SendOneLineString(comm, strSend);
        }

        /// <summary>
        /// Runs the action and returns its result. Any exception is logged and turned into false,
        /// so callers see a failed read instead of an exception.
        /// </summary>
        bool TryExecute(Func<bool> action)
        {
            bool result = false;

            try
            {
                result = action.Invoke();
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
            }
            return result;
        }

        /// <summary>
        /// A null dataValue sends the bare command; any other value, even an empty string, is
        /// appended after a single space, e.g. "FCP:VOLT" and "5" become "FCP:VOLT 5".
        /// </summary>
        bool SendValue(IComm comm, string subCommand, string dataValue)
        {
            string sendBuf;
            if (dataValue != null)
            {
                sendBuf = subCommand + " " + dataValue;
            }
            else
            {
                sendBuf = subCommand;
            }
            return SendOneLineString(comm, sendBuf);
        }

        /// <summary>
        /// dataValue is reset to an empty string first, so after a failed send the caller's
        /// TryParse sees "" and takes the NaN branch.
        /// </summary>
        bool SendAndRecv(IComm comm, string command, out string dataValue)
        {
            dataValue = "";
            bool result = SendOneLineString(comm, command);
            if (result)
            {
                result = RecvOneLineString(comm, out dataValue);
            }
            return result;
        }

        bool SendOneLineString(IComm comm, string command)
        {
            // Every command is terminated with a newline. The 5 ms pause after each successful
            // send means a full ReadData pass, with its 13 queries, waits at least 65 ms in sleeps
            // alone.
            bool result = comm.SendString(command + "\n");
            if (result) Thread.Sleep(5);
            return result;
        }
        bool RecvOneLineString(IComm comm, out string dataValue)
        {            
            var result = comm.RecvString(out dataValue, new byte[] { endMark }, headTrimBytes);
            // The null check guards the trim, so a successful receive that yields null passes null
            // through unchanged.
            if (result && dataValue != null)
                dataValue = dataValue.Trim(trimChars);
            return result;
        }
    }
}
