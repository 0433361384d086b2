using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MelviRix.Log;
using MelviRix.Data;
using MelviRix.Data.Core;
using System.Threading;

namespace MelviRix.Driver
{
    /// <summary>
    /// Driver for the IT8600 load: adds power factor, load mode by name, set value for the active
    /// mode and the DC/AC system mode.
    /// </summary>
    public class ITECHElectronicLoadMode : DeviceCommBase
    {

        readonly char[] trimChars = new char[] { '\0', '\n', '\r' };
        private const int _bufSize = 0x5000;
        private byte[] _recvBuffer = new byte[_bufSize];
        private const byte endMark = 0x0A;
        private int sampleRate = 2;
        private int function = -1;
        private readonly byte[] headTrimBytes = new byte[] { 0x00, 0x0A, 0x0D };
        /// <summary>
        /// Channel values are positions in these lists: DC=0, AC=1; CURRent=0 up to SHORt=4.
        /// </summary>
        private List<string> OutputModes = new List<string>() { "DC", "AC" };
        private List<string> LoadModes = new List<string>() { "CURRent", "RESistance", "VOLTage", "POWer", "SHORt" };
        private List<string> LoadChannels = new List<string>() { "CH1", "CH3", "CH5", "CH7" };
        public override bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null)
        {
            bool result = comm.Open();
            if (result)
            {
                result = Login(comm);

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
            Logout(comm);
            comm.Close();
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Succeed to disconnect device.");
            return true;
        }

        public override bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            _commParam = param;
            _channels = channels;
            return true;
        }


        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[] { "IT8600" };
            portNos = new ushort[] { 30000 };
            configUrl = "http://{0}";
            id = 40038;
            return true;
        }

        public override bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            serialNo = "";
            var millSec = 10000000 / sampleRate; // sec to 100 nsec
            interval = new TimeSpan(millSec);
            fifoMode = false;
            timeCalib = false;
            return true;
        }

        public override bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            channels = new List<ChannelInfo>();
            // Nine channels numbered 1 to 9; index i holds channel number i + 1.
            for (int i = 1; i <= 9; i++)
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

            // Power factor is given the range -1 to 1.
            channels[3].tagNo = "Load_PF";
            channels[3].tagComment = "Load_PF";
            channels[3].min = -1;
            channels[3].max = 1;

            channels[4].tagNo = "Load_Input";
            channels[4].tagComment = "Load_Input";
            channels[4].decimalPoint = 0;
            channels[4].max = 1;

            channels[5].tagNo = "Load_Func";
            channels[5].tagComment = "Load_Func";
            channels[5].decimalPoint = 0;

            channels[6].tagNo = "Load_Value";
            channels[6].tagComment = "Load_Value";

            channels[7].tagNo = "Load_Mode";
            channels[7].tagComment = "Load_Mode";
            channels[7].decimalPoint = 0;
 

            return true;
        }

        public override bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            DateTime timeVal = DateTime.MinValue;
            Dictionary<int, List<double>> datas = new Dictionary<int, List<double>>();

            configChanged = false;
            sessionChanged = false;


            // As in the other ITECH load drivers, this result is returned, so a single failed query
            // makes the whole read report failure.
            var result = TryExecute(() =>
            {
                var success = true;
                var strRecieved = "";
                double value;


                //get load info

                if (SendAndRecv(comm, "MEAS:VOLT?", out strRecieved) && Double.TryParse(strRecieved, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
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

                if (SendAndRecv(comm, "MEAS:POW?", out strRecieved) && Double.TryParse(strRecieved, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    datas.Add(3, new List<double>() { (double)value });
                }
                else
                {
                    datas.Add(3, new List<double>() { Double.NaN });
                    success = false;
                }

        
                if (SendAndRecv(comm, "MEAS:POWer:PFAC?", out strRecieved) && Double.TryParse(strRecieved, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    datas.Add(4, new List<double>() { (double)value });
                }
                else
                {
                    datas.Add(4, new List<double>() { Double.NaN });
                    success = false;
                }

                if (SendAndRecv(comm, "INPUT?", out strRecieved) && Double.TryParse(strRecieved, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    datas.Add(5, new List<double>() { (double)value });
                }
                else
                {
                    datas.Add(5, new List<double>() { Double.NaN });
                    success = false;
                }
                // strRecieved keeps the mode name on success, which the next query reuses.
                if (SendAndRecv(comm, "FUNC?", out strRecieved) && ConvertStringToData(LoadModes, strRecieved, out value))
                {
                    datas.Add(6, new List<double>() { (double)value });
                }
                else
                {
                    datas.Add(6, new List<double>() { Double.NaN });
                    success = false;
                }
                // The mode name plus "?" queries that mode's set value, for example "CURR?". If
                // FUNC? failed, strRecieved holds whatever was last received, or an empty string
                // when the receive gives nothing back, so a different query may be sent.
                if (SendAndRecv(comm, strRecieved + "?", out strRecieved) && Double.TryParse(strRecieved, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    datas.Add(7, new List<double>() { (double)value });
                }
                else
                {
                    datas.Add(7, new List<double>() { Double.NaN });
                    success = false;
                }
                if (SendAndRecv(comm, "SYST:MODE?", out strRecieved) && ConvertStringToData(OutputModes, strRecieved, out value))
                {
                    datas.Add(8, new List<double>() { (double)value });
                }
                else
                {
                    datas.Add(8, new List<double>() { Double.NaN });
                    success = false;
                }

                // Channel 9 has no query and is always NaN.
                datas.Add(9, new List<double>() { Double.NaN });
                return success;
            });
            if (!result)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "ReadData failed, actual_records:0");
            }
            dataTime = timeVal;
            dataDict = datas;
            return result;
        }

        public override int WriteData(IComm comm, Dictionary<int, double> dataDict)
        {
            var result = false;
            if (dataDict.ContainsKey(5))
            {
                string value = "";
                if (dataDict[5] == 0)
                    value = "0";
                else if (dataDict[5] == 1)
                    value = "1";
                result = SendValue(comm, "INPUT", value);
            }
            else if (dataDict.ContainsKey(6))
            {
                string value = "";
                if (dataDict[6] == 0)
                    value = "CURR"; //Constant Current Mode
                else if (dataDict[6] == 1)
                    value = "RES"; //Constant Resistance Mode
                else if (dataDict[6] == 2)
                    value = "VOLT"; //ConstantVoltage Mode
                else if (dataDict[6] == 3)
                    value = "POW"; //Constant Power Mode

                result = SendValue(comm, "FUNC", value);
                if (result)
                {
                    function = (int)dataDict[6];
                }
            }
            else if (dataDict.ContainsKey(7))
            {
                var value = dataDict[7].ToString(CultureInfo.InvariantCulture);
                string data;

 
                if (SendAndRecv(comm, "FUNC?", out data))
                {
                    result = SendValue(comm, data, value);
                }

                // Protection is cleared only after the new value is confirmed by the read-back in
                // SendValue.
                if (result)
                    result = SendOneLineString(comm, "PROT:CLE");
            }
            else if (dataDict.ContainsKey(8))
            {
                string value = "";
                if (dataDict[8] == 0)
                    value = "DC";
                else if (dataDict[8] == 1)
                    value = "AC";

                result = SendValue(comm, "SYST:MODE", value);
            }
            if (result == false) return 0;
            return 1;
        }

        bool Login(IComm comm)
        {
            string strSend = "*IDN?";
            string strRecieved = "";

            bool result = SendOneLineString(comm, strSend);
            if (result)
            {
                result = RecvOneLineString(comm, out strRecieved);
                if (result && strRecieved.Contains("ITECH Ltd., IT8"))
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

        bool Logout(IComm comm)
        {
            string strSend = "SYST:LOC";
            return SendOneLineString(comm, strSend);
        }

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
        /// Writes the value and reads it back with "command?", and succeeds only if the reply text
        /// equals the sent value exactly. A value the instrument echoes in another format, such as
        /// 1 against 1.000, counts as a failure even though it was sent.
        /// </summary>
        bool SendValue(IComm comm, string subCommand, string dataValue)
        {
            string recvData = "";
            string strSend = subCommand + " " + dataValue;
            bool result  = SendOneLineString(comm, strSend);

            if (result)
            {
                strSend = subCommand + "?";
                result = SendOneLineString(comm, strSend);
                if (result)
                {
                    result = RecvOneLineString(comm, out recvData);
                    if (result)
                    {
                        result = dataValue == recvData;
                    }
                }
            }
            return result;
        }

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
            bool result = comm.SendString(command + "\n");
            if (result) Thread.Sleep(5);
            return result;
        }
        bool RecvOneLineString(IComm comm, out string dataValue)
        {

            var result = comm.RecvString(out dataValue, new byte[] { endMark }, headTrimBytes);
            // The reply is cut at the first newline and then trimmed; a reply with no newline
            // makes IndexOf return -1 and Substring throw, which TryExecute then logs in ReadData.
            if (result && dataValue != null)
                dataValue = dataValue.Substring(0, dataValue.IndexOf('\n')).Trim(trimChars);
            return result;
        }
        bool ConvertStringToData(List<string> dictList, string dataValue, out double data)
        {
            var result = false;
            // Case-insensitive match of the reply as a part of each list entry, so "CURR" or
            // "curr" gives index 0. The first entry that contains it wins, and an empty reply
            // matches index 0.
            data = dictList.FindIndex(item => item.ToLower().IndexOf(dataValue.ToLower()) >= 0);
            if (data != -1)
                result = true;

            return result;
        }
    }
}
