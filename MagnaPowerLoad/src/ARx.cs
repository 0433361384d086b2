/*
 * Drives an electronic load over a line-based text command protocol through an IComm link. Connect
 * opens the link and checks the instrument's *IDN? reply. ReadBasicInfo and ReadChannelInfo then
 * report a serial number, a polling interval and seven fixed channels, whose numbers are the keys
 * that ReadData fills and WriteData reads. Every exchange goes through SendOneLineString and
 * RecvOneLineString, which add CR LF when sending and cut each reply to one trimmed line. Load
 * mode is translated between channel values and device codes by position in LoadModes, and
 * setpoint writes are confirmed by reading the value back.
 */
using MelviRix.Driver;
using MelviRix.Log;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Data.Core;
using System.Threading;

namespace MagnaPowerLoad
{
   /// <summary>
   /// The link is not stored; every public method receives the IComm it should use, so the caller
   /// owns opening and closing it.
   /// </summary>
   public class ARx : DeviceCommBase
   {
      /// <summary>
      /// Receive buffer size: 20 × 1024 = 20480 bytes.
      /// </summary>
      private const int _bufSize = 20 * 1024;
      private byte[] _recvBuffer = new byte[_bufSize];
      private CommParam _commParam;
      private List<ChannelInfo> _channels;
      private const byte endMark = 0x0A;
      private int loadStatus;
      // 采样率
      private int sampleRate = 2;
      private int function = -1;
      /// <summary>
      /// The same three characters, NUL, LF and CR, appear here as bytes for RecvString and in
      /// trimChars as chars for the final Trim in RecvOneLineString.
      /// </summary>
      private readonly byte[] headTrimBytes = new byte[] { 0, 0x0A, 0x0D };
      private readonly char[] trimChars = new char[] { '\0', '\n', '\r' };
      private List<string> OutputModes = new List<string>() { "DC" };
      // 1 CC模式, 2 电压模式, 3, 功率模式, 4, 电阻模式
      private List<string> LoadModes = new List<string>() { "2", "1", "3", "4" };

      /// <summary>
      /// Succeeds only if the link opens and Login recognises the device. Login logs its own
      /// errors, so only an open failure is logged here.
      /// </summary>
      public override bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null)
      {
         bool ret = comm.Open();
         if (ret)
         {
            ret = Login(comm);
         }
         else
         {
            LogWriter.Instance.WriteToLog(EventLogEntryType.Error, $"Failed to connect device.");
         }
         return ret;
      }

      /// <summary>
      /// Always returns true, because Logout's result is not checked. The link is closed after the
      /// reset and stop commands have been sent.
      /// </summary>
      public override bool Disconnect(IComm comm)
      {
         Logout(comm);
         comm.Close();
         LogWriter.Instance.WriteToLog(EventLogEntryType.Information, $"Succeed to disconnect device.");
         return true;
      }

      /// <summary>
      /// Only stores the parameters and the channel list; nothing is sent to the device and the
      /// interval is not kept.
      /// </summary>
      public override bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
      {
         _commParam = param;
         _channels = channels;
         return true;
      }

      public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
      {
         devTypes = new string[] { "MagnaPower-Arx13.5-500" };
         portNos = new ushort[] { 50505, 0 };
         configUrl = "http://{0}";
         id = 40045;  // 驱动ID
         return true;
      }

      public override bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
      {
         serialNo = "";
         // TimeSpan ticks are 100 ns, so 10,000,000 / sampleRate ticks is one sampling period;
         // with sampleRate 2 this is 5,000,000 ticks, or 0.5 s.
         var period = 1000 * 1000 * 10 / sampleRate;
         interval = new TimeSpan(period);
         serialNo = "";
         string cmd = "*IDN?";
         string info = "";
         bool success = false;
         if (SendAndRecv(comm, cmd, out info))
         {
            // The *IDN? reply is comma-separated. Only a reply with exactly four fields counts as
            // success, and its third field is taken as the serial number. Any other reply leaves
            // serialNo empty and returns false, but the interval and flags are still filled.
            string[] strs = info.Split(',');
            if (strs.Length == 4)
            {
               success = true;
               serialNo = strs[2];
            }
         }
         period = 1000 * 1000 * 10 / sampleRate;
         interval = new TimeSpan(period);
         fifoMode = false;
         timeCalib = false;
         return success;
      }

      public override bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
      {
         channels = new List<ChannelInfo>();
         // Channel numbers start at 1 so that they match the dictionary keys 1 to 7 used by
         // ReadData and WriteData.
         for (int no = 1; no <= 7; no++)
         {
            var ch = new ChannelInfo()
            {
               no = no,
               tagNo = string.Format("CH{0}", no),
               tagComment = string.Format("CH{0}", no),
               decimalPoint = 3,
               min = 0,
               max = 100,
               unit = "",
               type = 0x104,
            };

            channels.Add(ch);
         }
         // Per-channel overrides: 1 voltage, 2 current, 3 power, 4 resistance, 5 load mode index,
         // 6 setpoint of the active mode, 7 running flag. Channels 5 to 7 are shown with no
         // decimals.
         channels[0].tagNo = "Load_Volt";
         channels[0].tagComment = "Load_Volt";
         channels[0].max = 1000;
         channels[0].unit = "V";
         channels[1].tagNo = "Load_Curr";
         channels[1].tagComment = "Load_Curr";
         channels[1].max = 400;
         channels[1].unit = "A";
         channels[2].tagNo = "Load_Pow";
         channels[2].tagComment = "Load_Pow";
         channels[2].max = 1000;
         channels[2].unit = "W";
         channels[3].tagNo = "Load_RES";
         channels[3].tagComment = "Load_RES";
         channels[3].min = -1;
         channels[3].max = 1;
         channels[4].tagNo = "Load_Model";
         channels[4].tagComment = "Load_Model";
         channels[4].decimalPoint = 0;
         channels[4].max = 1;
         channels[5].decimalPoint = 0;
         channels[5].tagNo = "Load_Value";
         channels[5].tagComment = "Load_Value";
         channels[6].decimalPoint = 0;
         channels[6].tagNo = "Load_Status";
         channels[6].tagComment = "Load_Status";
         return true;
      }

      public override bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
      {
         DateTime time = DateTime.MinValue;
         Dictionary<int, List<double>> datas = new Dictionary<int, List<double>>();
         configChanged = false;
         sessionChanged = false;
         // All queries run inside TryExecute, so an exception, for example from int.Parse on the
         // status reply, makes the call return false while datas keeps the channels added before
         // it. A failed measurement stores NaN for its channel and clears ret, but the remaining
         // queries still run.
         bool success = TryExecute(() =>
         {
            bool ret = true;
            string valueStr = "";
            double value;
            // volt
            if (SendAndRecv(comm, "MEAS:VOLT?", out valueStr) && double.TryParse(valueStr, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value))
            {
               datas.Add(1, new List<double>() { value });
            }
            else
            {
               datas.Add(1, new List<double>() { double.NaN });
               ret = false;
            }
            // curr
            if (SendAndRecv(comm, "MEAS:CURR?", out valueStr) && double.TryParse(valueStr, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value))
            {
               datas.Add(2, new List<double>() { value });
            }
            else
            {
               datas.Add(2, new List<double>() { double.NaN });
               ret = false;
            }
            // pow
            if (SendAndRecv(comm, "MEAS:POW?", out valueStr) && double.TryParse(valueStr, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value))
            {
               datas.Add(3, new List<double>() { value });
            }
            else
            {
               datas.Add(3, new List<double>() { double.NaN });
               ret = false;
            }
            // res
            if (SendAndRecv(comm, "MEAS:RES?", out valueStr) && double.TryParse(valueStr, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value))
            {
               datas.Add(4, new List<double>() { value });
            }
            else
            {
               datas.Add(4, new List<double>() { double.NaN });
               ret = false;
            }
            // load mode
            if (SendAndRecv(comm, "CONF:CONT?", out valueStr) && ConvertStringToData(LoadModes, valueStr, out value))
            {
               // Stores the position in LoadModes, not the device code: a reply of "1" gives 1,
               // "2" gives 0, "3" gives 2 and "4" gives 3.
               datas.Add(5, new List<double>() { value });
            }
            else
            {
               datas.Add(5, new List<double>() { double.NaN });
               // Without a mode the setpoint query cannot be chosen, so channel 6 is set to NaN
               // here as well.
               datas.Add(6, new List<double>() { double.NaN });
               ret = false;
            }
            // load value
            if (ret)
            {
               // Reached only when every earlier query succeeded. valueStr still holds the raw
               // mode code, which picks the setpoint query; for example "1" sends "CURR?". If an
               // earlier measurement failed but the mode was read, channel 6 is not added to
               // datas.
               string cmd = "";
               switch (valueStr)
               {
                  case "1":
                     cmd = "CURR";
                     break;
                  case "2":
                     cmd = "VOLT";
                     break;
                  case "3":
                     cmd = "POW";
                     break;
                  case "4":
                     cmd = "RES";
                     break;
               }
               if (SendAndRecv(comm, cmd + "?", out valueStr) && double.TryParse(valueStr, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value))
               {
                  datas.Add(6, new List<double>() { value });
               }
               else
               {
                  datas.Add(6, new List<double>() { double.NaN });
                  ret = false;
               }
            }

            // status
            if (SendAndRecv(comm, "STAT:REG?", out valueStr))
            {
               // The status reply is parsed as a decimal integer, and the load counts as running
               // when its low two bits are binary 10; for example 6 gives 1 and 3 gives 0. A
               // failed status query stores NaN but does not change the return value.
               int status = int.Parse(valueStr);
               bool isStart = (status & 0x3) == 0x2;  // CV and INP_ON 
               datas.Add(7, new List<double>() { (isStart) ? 1 : 0 });
            }
            else
            {
               datas.Add(7, new List<double>() { double.NaN });
            }
            return ret;
         });
         if (!success)
         {
            LogWriter.Instance.WriteToLog(EventLogEntryType.Error, $"ReadData failed, actual_records:{0}");
         }

         // dataTime stays DateTime.MinValue, because no timestamp is read from the device.
         dataTime = time;
         dataDict = datas;
         return success;
      }

      public override int WriteData(IComm comm, Dictionary<int, double> dataDict)
      {
         bool ret = false;
         // Handles one key per call, checked in the order 5, 6, 7; any other keys are ignored.
         // Returns 1 when the chosen write succeeds and 0 otherwise, including when none of these
         // keys is present.
         if (dataDict.ContainsKey(5))
         {
            string val = "";
            // The value is an index into LoadModes: 0 sends "2", 1 sends "1", 2 sends "3" and 3
            // sends "4". SendValue then reads CONF:CONT? back and compares the numbers.
            val = LoadModes[(int)dataDict[5]];
            ret = SendValue(comm, "CONF:CONT", val);
            //"1" CC-- Load Inrush Control & Regulation Mode Current
            //"2" CV-- Load Inrush Control & Regulation Mode Voltage
            //"3" CP-- Load Inrush Control & Regulation Mode Power
            //"4" CR-- Load Inrush Control & Regulation Mode Resistance
         }
         else if (dataDict.ContainsKey(6))
         {
            string val = Convert.ToString(dataDict[6], CultureInfo.InvariantCulture);
            string mode;
            // The setpoint command depends on the mode the device is in now, so the mode is read
            // first. With mode "3", a value of 220 is sent as "POW 220" and checked with "POW?".
            // If the mode query fails, nothing is written.
            if (SendAndRecv(comm, "CONF:CONT?", out mode))
            {
               switch (mode)
               {
                  case "1":
                     mode = "CURR";
                     break;
                  case "2":
                     mode = "VOLT";
                     break;
                  case "3":
                     mode = "POW";
                     break;
                  case "4":
                     mode = "RES";
                     break;
               }
               ret = SendValue(comm, mode, val);
            }
         }
         else if (dataDict.ContainsKey(7))
         {
            string action = "";
            if (dataDict[7] == 0) action = "STOP";
            if (dataDict[7] == 1) action = "START";
            // Protection is cleared before every start or stop command.
            SendOneLineString(comm, "INP:PROT:CLE");
            string stat = "";
            ret = SendOneLineString(comm, "INP:" + action);
            if (ret)
            {
               // After a successful send the load gets 200 ms to settle. Only START is then
               // checked against the same status bits as ReadData, and only when the status query
               // answers.
               Thread.Sleep(200);
               if (SendAndRecv(comm, "STATus:REGister?", out stat))
               {
                  if (action == "START")
                  {
                     int statret = int.Parse(stat);
                     ret = (statret & 0x3) == 0x2;// CV and INP_ON 
                  }
               }
            }
         }
         if (!ret) { return 0; }
         return 1;
      }

      /// <summary>
      /// Resets the device, waits one second, then sends *IDN?. The reply is accepted if, compared
      /// in lower case, it contains the vendor name or "arx".
      /// </summary>
      private bool Login(IComm comm)
      {
         string cmd = "*RST";
         bool ret = SendOneLineString(comm, cmd);
         Thread.Sleep(1000);
         cmd = "*IDN?";
         string info = "";
         ret = SendOneLineString(comm, cmd);
         if (ret)
         {
            ret = RecvOneLineString(comm, out info);
            info = info.ToLower();
            if (ret && (info.Contains("Magna-Power Electronics Inc".ToLower()) || info.Contains("ARx".ToLower())))
            {
               ret = true;
               LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Succeed to connect device.");
            }
            else
            {
               ret = false;
               LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to match device info."));
            }
         }
         else
         {
            LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to get device info.");
         }
         return ret;
      }

      /// <summary>
      /// Resets the device and then turns its input off; the return value reflects only the
      /// INPut:STOP send.
      /// </summary>
      private bool Logout(IComm comm)
      {
         string cmd = "*RST";
         SendOneLineString(comm, cmd);
         Thread.Sleep(1000);  // ARx120C需要等待
         cmd = "INPut:STOP";
         return SendOneLineString(comm, cmd);
      }

      /// <summary>
      /// Turns any exception from action into a log entry and a false result.
      /// </summary>
      private bool TryExecute(Func<bool> action)
      {
         bool ret = false;
         try
         {
            ret = action.Invoke();
         }
         catch (Exception e)
         {
            LogWriter.Instance.WriteToLog(e);
         }
         return ret;
      }

      /// <summary>
      /// Writes "subCommand value", queries "subCommand?" and succeeds only if the reply is within
      /// 1 of the written number. For example, writing 220 and reading 219.6 passes, while reading
      /// 218.9 fails. Both strings are parsed with the invariant culture.
      /// </summary>
      private bool SendValue(IComm comm, string subCommand, string dataValue)
      {
         string info = "";
         string cmd = subCommand + " " + dataValue;
         bool ret = SendOneLineString(comm, cmd);
         if (ret)
         {
            cmd = subCommand + "?";
            ret = SendOneLineString(comm, cmd);
            if (ret)
            {
               ret = RecvOneLineString(comm, out info);
               if (ret)
               {
                  ret = Math.Abs(double.Parse(dataValue, CultureInfo.InvariantCulture) - double.Parse(info, CultureInfo.InvariantCulture)) < 1;
               }
            }
         }
         return ret;
      }

      /// <summary>
      /// A reply is read only after the command was sent; if the send fails, dataValue is returned
      /// empty.
      /// </summary>
      private bool SendAndRecv(IComm comm, string command, out string dataValue)
      {
         dataValue = "";
         bool ret = SendOneLineString(comm, command);
         if (ret)
         {
            ret = RecvOneLineString(comm, out dataValue);
         }
         return ret;
      }

      private bool SendOneLineString(IComm comm, string command)
      {
         // Each command ends with CR LF, and a 5 ms pause follows each successful send.
         bool ret = comm.SendString(command + "\r\n");
         if (ret) { System.Threading.Thread.Sleep(5); }
         return ret;
      }

      private bool RecvOneLineString(IComm comm, out string dataValue)
      {
         // Reads up to the LF terminator. MidStrEx with "\n" at both ends keeps the last line
         // before the final LF, then NUL, LF and CR are trimmed: "abc\n1.5\n" becomes "1.5", and
         // so does "1.5\n".
         bool ret = comm.RecvString(out dataValue, new byte[] { 0x0A }, headTrimBytes);
         string split = new string('\n', 1);
         if (ret && dataValue != null)
         {
            dataValue = MidStrEx(dataValue, split, split).Trim(trimChars);
         }
         return ret;
      }

      private bool ConvertStringToData(List<string> dictList, string dataValue, out double data)
      {
         bool ret = false;
         // Returns the index of the first entry that contains dataValue, ignoring case, or -1 with
         // false when none does; with LoadModes, a reply of "4" gives 3.
         data = dictList.FindIndex((item) =>
         {
            return item.ToLower().IndexOf(dataValue.ToLower()) >= 0;
         });
         if (data != -1) { ret = true; }
         return ret;
      }

      /// <param name="source">Complete string.</param>
      /// <param name="startstr">The starting keyword.</param>
      /// <param name="endstr">The ending keyword.</param>
      /// <returns>A string after interception.</returns>
      private string MidStrEx(string source, string startstr, string endstr)
      {
         // Cuts at the last endstr, then keeps the text from the last startstr before it,
         // including that startstr. If either marker is missing, the text found so far is
         // returned, and on an exception source is returned unchanged.
         try
         {
            string result = string.Empty;
            int endindex = source.LastIndexOf(endstr);
            if (endindex == -1)
                  return source;
            result = source.Substring(0, endindex);
            int startindex = result.LastIndexOf(startstr);
            if (startindex == -1)
                  return result;
            result = result.Substring(startindex);
            return result;
         }
         catch (Exception)
         {
            return source;
         }
      }

      /// <summary>
      /// Sends the *ESR? query with a leading tab and returns the reply, or an empty string if the
      /// exchange fails.
      /// </summary>
      private string GetErrorMsg(IComm comm)
      {
         string recvStr = "";
         if (SendAndRecv(comm, "\t*ESR?", out recvStr))
         {
            return recvStr;
         }
         return "";
      }

      /// <summary>
      /// Replaces the stored channel list, with the same effect on _channels as SetConfig.
      /// </summary>
      public void UpdateChannelInfo(List<ChannelInfo> channels)
      {
         _channels = channels;
      }
   }
}
