/*
 * Acts as a simulated multi-channel measurement driver that hands its data work to a DemoDevice
 * instance. SetConfig picks a wave type for each configured channel by position, passes that list
 * and the channels to the instance's Setup, sets the communication type to UDP and keeps the
 * parameters. Connect, Disconnect, ReadData and WriteData are passed through to the same instance.
 * ReadBasicInfo and ReadChannelInfo answer locally, with a 2 Hz interval and 60 channels. The
 * private helpers build a line-based text exchange over IComm: each command gets a trailing LF,
 * and each reply is cut at its first LF and trimmed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MelviRix.Data.Core;
using MelviRix.Log;
using MelviRix.Driver;
using MelviRix.DriverEx;

namespace MelviRix.Driver
{
    public class Simulator : DeviceCommBase, DriverEx.IDevCommon
    {
        #region IDevCommon

        /// <summary>
        /// Size in bytes of _recvBuffer.
        /// </summary>
        private const int _bufSize = 20480;
        private const byte endMark = 0x0a;  //'\n'        

        /// <summary>
        /// Holds the wave setup from SetConfig and serves Connect, Disconnect, ReadData and
        /// WriteData.
        /// </summary>
        private DemoDevice demoDev = new DemoDevice();

        public override bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null)
        {
            // configRecipe is not forwarded; only comm and reconnect reach the DemoDevice
            // instance.
            return demoDev.Connect(comm, reconnect);
        }

        public override bool Disconnect(IComm comm)
        {

            return demoDev.Disconnect(comm);

        }

        /// <summary>
        /// Assigns wave types in blocks of five by list position, not by channel number. Positions
        /// 0-4 get Sine, 5-9 Cosine, 10-14 Square, 15-19 CounterSine, and the rest Nonimal. With
        /// the 60 channels from ReadChannelInfo, the last 40 get Nonimal. channels must not be
        /// null, and interval is not used.
        /// </summary>
        public override bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            var wavetypeList = new List<WaveType>();
            for (int i = 0; i < channels.Count; ++i)
            {
                if (i < 5) wavetypeList.Add(WaveType.Sine);
                else if (i < 10) wavetypeList.Add(WaveType.Cosine);
                else if (i < 15) wavetypeList.Add(WaveType.Square);
                else if (i < 20) wavetypeList.Add(WaveType.CounterSine);
                else wavetypeList.Add(WaveType.Nonimal);
            }
            // The list was built in the same order as channels, so Setup receives exactly one wave
            // type per channel.
            demoDev.Setup(wavetypeList, 0, 100, channels);

            // Sets the type to UDP whatever the caller chose, before param is stored in
            // _commParam.
            param.CommType = CommType.UDP;
            _commParam = param;
            _channels = channels;
                                    
            return true;
        }

        /// <summary>
        /// Unlike the DemoDevice simulators, this driver reports port 30000 and id 40049, the id
        /// Simulator_DCLoad also uses.
        /// </summary>
        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[] { "Simulator" };
            portNos = new ushort[] { 30000 };
            configUrl = "http://{0}";
			id = 40049;

            return true;
        }

        /// <summary>
        /// trimChars and headTrimBytes hold the same three values, NUL, LF and CR, as characters
        /// and as bytes, for the two trim steps in RecvOneLineString.
        /// </summary>
        private readonly char[] trimChars = new char[] { '\0', '\n', '\r' };
        private byte[] _recvBuffer = new byte[_bufSize];

        /// <summary>
        /// Sets the interval reported by ReadBasicInfo; it must be non-zero because it is a divisor
        /// there.
        /// </summary>
        private int sampleRate = 2; //Hz
        private readonly byte[] headTrimBytes = new byte[]
        {
            (byte)0x00, (byte)0x0a, (byte)0x0d
        };
        public override bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            serialNo = "";

            // A TimeSpan tick is 100 ns, so 10,000,000 ticks make one second. At 2 Hz this gives
            // 5,000,000 ticks, an interval of 0.5 s. Integer division truncates, so 3 Hz would
            // give 3,333,333 ticks.
            var clk = 10000000 / sampleRate;
            interval = new TimeSpan(clk);
            fifoMode = false;
            timeCalib = false;

            return true;
        }

        /// <summary>
        /// Builds channels numbered 1 to 60, tagged CH1 to CH60, with three decimal places and a 0
        /// to 100 range. Numbering starts at 1, unlike the single status channel 0 of the other
        /// simulators.
        /// </summary>
        public override bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            channels = new List<ChannelInfo>();

            for (int i = 1; i <= 60; ++i)
            {               
                var cha = new ChannelInfo()
                {
                    no = i,
                    tagNo = string.Format("CH{0}", i),
                    tagComment = string.Format("CH{0}",i),
                    decimalPoint = 3,
                    min = 0,
                    max = 100,
                    unit = "",
                    type = 260
                };

                channels.Add(cha);
            }

            return true;
        }

        public override bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {

            // The DemoDevice instance sets every out value; nothing is added here.
            return demoDev.ReadData(comm, out dataTime, out dataDict, out configChanged, out sessionChanged);

        }

        public override int WriteData(IComm comm, Dictionary<int, double> dataDict)
        {
            return demoDev.WriteData(comm, dataDict);
        }

        #endregion

        #region ICommonDevice

        /// <summary>
        /// Returns true without sending the command anywhere.
        /// </summary>
        public bool ExecuteOnDevice(string command)
        {            
            return true;
        }

        public bool ExecuteAndRecv(string command, out string recvMessage)
        {
            recvMessage = "";
            return true;
        }


        #endregion

        /// <summary>
        /// Identifies the device with *IDN?, accepts only a reply containing the expected identity
        /// text, then switches the device to remote mode with SYST:REM. The result is false if the
        /// query cannot be sent, if the reply does not match or if the remote command fails. Each
        /// outcome is logged.
        /// </summary>
        private bool Login(IComm comm)
        {
            string command = "*IDN?";

            string response = "";

            var result = SendOneLineString(comm, command);
            if (result == true)
            {
                result = RecvOneLineString(comm, out response);
                // The match is a substring test, so extra text around the expected identity still
                // passes. A failed receive also lands in the mismatch branch.
                if (result == true && response.Contains("ITECH Ltd., IT7"))
                {
                    command = "SYST:REM";
                    result = SendOneLineString(comm, command);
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
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to match device info. Response:{0}", response));
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to get device info.");
            }

            return result;
        }

        /// <summary>
        /// Returns the device to local mode, the reverse of the SYST:REM step in Login.
        /// </summary>
        private bool Logout(IComm comm)
        {
            string command = "SYST:LOC";

            return SendOneLineString(comm, command); ;
        }

        /// <summary>
        /// Turns any exception thrown by action into a logged entry and a false result.
        /// </summary>
        private bool TryExecute(Func<bool> action)
        {
            bool result = false;

            try
            {
                result = action();
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
            }

            return result;
        }

        /// <summary>
        /// Writes a value, queries it back with subCommand followed by '?', and succeeds only if
        /// the reply equals dataValue as text. For example, subCommand VOLT with value 5 sends
        /// "VOLT 5" and then "VOLT?", and a reply of "5.000" fails because no numeric comparison is
        /// made.
        /// </summary>
        private bool SendValue(IComm comm, string subCommand, string dataValue)
        {
            string respMsg = "";

            string cmd = subCommand + " " + dataValue;
            var result = SendOneLineString(comm, cmd);
            if (result)
            {
                cmd = subCommand + "?";
                result = SendOneLineString(comm, cmd);
                if (result)
                {
                    result = RecvOneLineString(comm, out respMsg);
                    if (result)
                    {
                        result = dataValue == respMsg;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Stops after a failed send, leaving dataValue empty.
        /// </summary>
        private bool SendAndRecv(IComm comm, string command, out string dataValue)
        {
            dataValue = "";

            var result = SendOneLineString(comm, command);
            if (result) result = RecvOneLineString(comm, out dataValue);

            return result;
        }

        /// <summary>
        /// Every command is terminated with LF, the same byte RecvOneLineString uses as its end
        /// mark.
        /// </summary>
        private bool SendOneLineString(IComm comm, string command)
        {
            string cmdString = command + "\n";

            return comm.SendString(cmdString);   
        }

        private bool RecvOneLineString(IComm comm, out string dataValue)
        {            
            // Reads up to an LF terminator, passing NUL, LF and CR as the leading bytes to trim.
            var result = comm.RecvString(out dataValue, new byte[] { (byte)0x0a}, headTrimBytes);
            // Keeps only the text before the first '\n', then trims NUL, LF and CR from both ends.
            // The received string must contain '\n' for the Substring call to work.
            if (result && dataValue != null) dataValue = dataValue.Substring(0, dataValue.IndexOf('\n')).Trim(trimChars);
            
            return result;
        }

       
    }
}
