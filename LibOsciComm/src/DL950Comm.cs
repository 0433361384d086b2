/*
 * Drives one instrument over a TMCTLComm text-command session. It opens and identifies the
 * instrument, reads its acquisition and per-channel settings into the shared Device model, writes
 * that model back, and runs free-run acquisition with block reads. Open must run first, because
 * most other members send through the comm field it creates; Close sets comm back to null. After
 * Close, only members that test comm for null still work, and the LCD and calibration-list members
 * fall back to a temporary session. ReceiveSetting fills Device.Channels by probing slots 1 to 16
 * and choosing a reader per module code, and SendSetting replays Device and those channels in list
 * order. StartAcq resets the latch counter, GetLatchCount splits each received block into
 * per-channel slices cached in chDataList, and GetRawData hands those slices out by channel key
 * until the next block replaces them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using MelviRix.TMCTL;
using MelviRix.Log;
using System.IO;
using System.Globalization;
using static MelviRix.Osci.InvariantNumber;

namespace MelviRix.Osci
{ 
    /// <summary>
    /// Implements IOsciDeviceComm for one session and one Device model. Most chained members stop
    /// at the first failed send or query and return false, skipping their later steps, so a false
    /// result can leave the instrument partly configured.
    /// </summary>
    public class DL950Comm : IOsciDeviceComm
    {
        /// <summary>
        /// Session to the instrument; it is null until Open and again after Close. GetDeviceTime,
        /// SaveData, the setting readers and the latch methods use it without a null check, so they
        /// need an open session.
        /// </summary>
        TMCTLComm comm;

        public OsciDevice Device { get; set; }

        /// <summary>
        /// Sequence number handed out by GetLatchCount. StartAcq resets it to 1 and each
        /// successfully split block advances it by one, so the first block after a start reports 1.
        /// </summary>
        long latchCount = 1;
        /// <summary>
        /// Sample bytes from the latest block, keyed by the pair of numbers read from each slice
        /// header. GetLatchCount clears and refills it, and GetRawData only reads it.
        /// </summary>
        Dictionary<Tuple<int, int>, byte[]> chDataList = new Dictionary<Tuple<int, int>, byte[]>();

        /// <summary>
        /// Starts with no session and a Device holding default acquisition values (sample rate
        /// 100000, pre-trigger 10.0, OR trigger logic) and an empty channel list; ReceiveSetting
        /// overwrites these once a session is open.
        /// </summary>
        public DL950Comm()
        {
            comm = null;
            this.Device = new OsciDevice();
            Device.SampleRate = 100000;
            Device.RecordTime = (long)CommonDevParams.RecordTime850;
            Device.PreTrigger = 10.0;
            Device.LogicType = MultiLogicType.OR;
            Device.Channels = new List<OsciChannel>();
        }




        #region IOsciDeviceComm members

        /// <summary>
        /// select device and connect
        /// </summary>
        /// <param name="host"></param>
        /// <returns></returns>
        public bool Open(string host)
        {
            // Each call creates a fresh session object; the delegate passed to Open accepts the
            // instrument only when its model string starts with the prefix written there.
            this.comm = new TMCTLComm();

            bool retv = false;

            // Hosts ending in the suffix tested here are opened with the second connection
            // argument (11) instead of 8; both paths use the same model prefix test.
            if (!host.EndsWith(",50010"))
            {
                retv = comm.Open(host, 8, delegate(string modelStr)
                {
                    return modelStr.StartsWith("DL950");
                });
            }
            else
            {
                retv = comm.Open(host, 11, delegate(string modelStr)
                {
                    return modelStr.StartsWith("DL950");
                });
            }

            if (retv)
            {
                // These three setup sends, including the stop of acquisition, are not checked;
                // only the identity query below decides the result.
                comm.Send("communicate:header off");
                comm.Send("communicate:verbose on");
                comm.Send(":STOP");

                retv = comm.Send("*IDN?");
                if (retv)
                {
                    string res = "";
                    // A failed receive still falls through to the parse: res stays empty, splits
                    // into a single field, and the identity fields keep their old values.
                    retv = comm.Receive(out res);

                    // The newline is removed and the reply split on commas; fields 1 to 3 become
                    // model, serial number and firmware, and the firmware loses its first
                    // character, e.g. a fourth field 'V1.23' is stored as '1.23'.
                    var paramArray = res.Replace("\n", "").Split(',');
                    if (paramArray.Length >= 4)
                    {
                        Device.DevModel = paramArray[1];
                        Device.SerialNo = paramArray[2];
                        Device.FirmVersion = paramArray[3].Substring(1);
                    }
                }
            }

            return retv;
        }

        /// <summary>
        /// 
        /// </summary>
        public void Close()
        {
            // Header mode is switched back on before closing, and comm is nulled so the
            // null-checking members see that no session is open; a second Close does nothing.
            if (comm != null)
            {
                comm.Send("communicate:header on");
                comm.Send("communicate:verbose on");
                comm.Close();
                comm = null;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public DateTime GetDeviceTime()
        {
            // The result defaults to the host's current time, and that is what comes back if any
            // send or receive fails. If both replies arrive but the joined text does not parse
            // under the current culture, TryParse writes DateTime.MinValue into time and that
            // value is returned.
            DateTime time = DateTime.Now;

            string dateStr = "";
            string timeStr = "";

            bool retv = comm.Send(":system:clock:date?");
            if (retv)
            {
                retv = comm.Receive(out dateStr);
            }

            if (retv)
            {
                retv = comm.Send(":system:clock:time?");
            }

            if (retv)
            {
                retv = comm.Receive(out timeStr);
            }

            if (retv)
            {
                // ExtractString is applied to each reply and the two parts are joined with a space
                // into one 'date time' string; transRes is not consulted afterwards.
                var res = TMCTLComm.ExtractString(dateStr).Trim()+" "+ TMCTLComm.ExtractString(timeStr).Trim();
                bool transRes = DateTime.TryParse(res, out time);
            }

            return time;
        }

        /// <summary>
        /// execute save command
        /// </summary>
        /// <returns></returns>
        public bool SaveData()
        {
            // *WAI in the same line makes the instrument finish the save before it handles later
            // commands; the return value only shows that the line was sent, not that the save
            // succeeded.
            return comm.Send(":FILE:SAVE:binary;*WAI;");
        }

        /// <summary>
        /// Turn Record to HD mode
        /// </summary>
        /// <returns></returns>
        public bool SetRecordToHD()
        {
            // Only reports whether the command was sent; SendInitSetting switches this mode off
            // again.
            return comm.Send(":ACQuire:RTOut:MODE HD");
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="showCHannels"></param>
        /// <param name="hideCHannels"></param>
        /// <returns></returns>
        /// <remarks>
        /// </remarks>
        public bool ChannelsShowOrHide(List<OsciChannel> showCHannels, List<OsciChannel> hideCHannels)
        {
            // Show items are processed before hide items, so a channel in both lists ends up
            // hidden. A SubChNo above 0 selects the sub-channel path, e.g. ChNo 3 and SubChNo 2
            // give ':channel3:schannel2:DISPlay 1'. Send results are not checked and retv never
            // changes, so the method returns true whatever the instrument did.
            bool retv = true;

            foreach (var item in showCHannels)
            {
                string mainSubCommand;
                if (item.SubChNo > 0)
                {
                    mainSubCommand = string.Format(":channel{0}:schannel{1}:", item.ChNo, item.SubChNo);
                }
                else
                {
                    mainSubCommand = string.Format(":channel{0}:", item.ChNo);
                }
                comm.Send(mainSubCommand + "DISPlay 1");
            }

            foreach (var item in hideCHannels)
            {
                string mainSubCommand;
                if (item.SubChNo > 0)
                {
                    mainSubCommand = string.Format(":channel{0}:schannel{1}:", item.ChNo, item.SubChNo);
                }
                else
                {
                    mainSubCommand = string.Format(":channel{0}:", item.ChNo);
                }
                comm.Send(mainSubCommand + "DISPlay 0");
            }

            return retv;
        }

        /// <summary>
        /// receive settings from DL device
        /// </summary>
        /// <returns></returns>
        public bool ReceiveSetting()
        {
            // Mode, record length and sample rate are read in that order, each only if the
            // previous query succeeded. A failure leaves that Device field unchanged and also
            // skips the channel scan below. Record length and sample rate arrive as doubles and
            // are truncated to long, e.g. 99999.9 becomes 99999.
            bool retv = true;

            AcquisitionModeType AcqMode = AcquisitionModeType.Roll;
            if (retv)
            {
                retv = comm.QueryValue<AcquisitionModeType>(":acquire:mmode?", Enum.TryParse, ref AcqMode);
                if (retv)
                {
                    Device.AcquisitionMode = AcqMode;
                }
            }

            double rLength = 1;
            if (retv)
            {
                retv = comm.QueryValue<double>(":acquire:rlength?", ParseInvariant, ref rLength);
                if (retv)
                {
                    Device.RecordTime = (long)rLength;
                }
            }

            double samplerateF = 1;
            if (retv)
            {
                retv = comm.QueryValue<double>(":timebase:srate?", ParseInvariant, ref samplerateF);
                if (retv)
                {
                    Device.SampleRate = (long)samplerateF;
                }
            }

            double pretrigger = 10;
            // Pre-trigger is read only when the earlier queries succeeded, but its own failure
            // does not change retv, so an unreadable position keeps the old Device.PreTrigger
            // without failing the call.
            if (retv && comm.QueryValue<double>(":TRIGGER:POSITION?", ParseInvariant, ref pretrigger))
            {
                Device.PreTrigger = pretrigger;
            }


            // The list is cleared even when an earlier query failed; in that case the loop below
            // does not run and Device.Channels stays empty.
            Device.Channels.Clear();
            // Slots 1 to 16 are probed. Only a failed module query stops the scan; a failed
            // per-channel read just drops that channel, because the reader's result is used only
            // to decide whether to add it.
            for (int chNo = 1; (chNo <= 16) && retv; chNo++)
            {
                string module = "";
                string channelCommand = string.Format(":channel{0}:", chNo);

                retv = comm.QueryValue(channelCommand + "module?", out module);
                // A reply of 'NOMODULE' marks an empty slot and adds nothing.
                if (retv && module != "NOMODULE")
                {
                    // These two module codes carry two sub-channels, read as sub-channels 1 and 2
                    // of the same slot. The next code gets the shorter reader, and any other code
                    // is read as a single channel.
                    if (module == "M720254" || module == "M720256")
                    {
                        for (int subChNo = 1; subChNo <= 2; subChNo++)
                        {
                            OsciChannel chSetting = null;
                            if (ReceiveDualChSetting(chNo, subChNo, out chSetting))
                            {
                                Device.Channels.Add(chSetting);
                            }
                        }
                    }
                    else
                    {
                        OsciChannel chSetting = null;
                        if (module == "M701275")
                        {
                            if (ReceiveM701275ChSetting(chNo, out chSetting))
                            {
                                Device.Channels.Add(chSetting);
                            }
                        }
                        else
                        {
                            if (ReceiveSingleChSetting(chNo, out chSetting))
                            {
                                Device.Channels.Add(chSetting);
                            }
                        }
                    }
                }
            }

            return retv;
        }

        /// <summary>
        /// Performs the same acquisition reads and 16-slot scan as the parameterless overload, but
        /// each installed module code is matched against allowedModel by exact string comparison.
        /// Allowed modules are read into Device.Channels; the others go to
        /// Device.NotAllowedChannels with only slot, sub-channel and module set. NotAllowedChannels
        /// is not cleared here, so repeated calls append the same slots again. Every allowed
        /// single-channel module goes through ReceiveSingleChSetting, with no separate shorter
        /// reader.
        /// </summary>
        public bool ReceiveSetting(string[] allowedModel)
        {
            bool retv = true;

            AcquisitionModeType AcqMode = AcquisitionModeType.Roll;
            if (retv)
            {
                retv = comm.QueryValue<AcquisitionModeType>(":acquire:mmode?", Enum.TryParse, ref AcqMode);
                if (retv)
                {
                    Device.AcquisitionMode = AcqMode;
                }
            }

            double rLength = 1;
            if (retv)
            {
                retv = comm.QueryValue<double>(":acquire:rlength?", ParseInvariant, ref rLength);
                if (retv)
                {
                    Device.RecordTime = (long)rLength;
                }
            }

            double samplerateF = 1;
            if (retv)
            {
                retv = comm.QueryValue<double>(":timebase:srate?", ParseInvariant, ref samplerateF);
                if (retv)
                {
                    Device.SampleRate = (long)samplerateF;
                }
            }
  
            double pretrigger = 10;
            if (retv && comm.QueryValue<double>(":TRIGGER:POSITION?", ParseInvariant, ref pretrigger))
            {
                Device.PreTrigger = pretrigger;
            }


            Device.Channels.Clear();
            for (int chNo = 1; (chNo <= 16) && retv; chNo++)
            {
                string module = "";
                string channelCommand = string.Format(":channel{0}:", chNo);

                retv = comm.QueryValue(channelCommand + "module?", out module);
                if (retv && module != "NOMODULE")
                {
  
                    bool isAllowed = false;
                    // This is a linear scan, so an empty array allows nothing and every installed
                    // slot goes to NotAllowedChannels.
                    foreach (var val in allowedModel)
                    {
                        if (val == module)
                        {
                            isAllowed = true;
                            break;
                        }
                    }

                    // A disallowed dual-sub-channel module yields two NotAllowedChannels entries
                    // (sub-channels 1 and 2); a disallowed single module yields one entry with
                    // SubChNo 0.
                    if (!(module == "M720254" || module == "M720256"))
                    {
                        if (isAllowed)
                        {
                            OsciChannel chSetting = null;
                            if (ReceiveSingleChSetting(chNo, out chSetting))
                            {
                                Device.Channels.Add(chSetting);
                            }
                        }
                        else
                        {
                            OsciChannel chSetting = new OsciChannel();
                            chSetting.ChNo = chNo;
                            chSetting.SubChNo = 0;
                            chSetting.Module = module;
                            Device.NotAllowedChannels.Add(chSetting);
                        }         
                    }
                    else
                    {
                        if (isAllowed)
                        {
                            for (int subChNo = 1; subChNo <= 2; subChNo++)
                            {
                                OsciChannel chSetting = null;
                                if (ReceiveDualChSetting(chNo, subChNo, out chSetting))
                                {
                                    Device.Channels.Add(chSetting);
                                }
                            }
                        }
                        else
                        {
                            for (int subChNo = 1; subChNo <= 2; subChNo++)
                            {
                                OsciChannel chSetting = new OsciChannel();
                                chSetting.ChNo = chNo;
                                chSetting.SubChNo = subChNo;
                                chSetting.Module = module;
                                Device.NotAllowedChannels.Add(chSetting);
                            }
                        }
                    }
                }
            }

            return retv;
        }


        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public bool SendInitSetting()
        {
            // The commands go out in a fixed order: real-time output mode off, measurement mode,
            // the system input setting off, record length, sample rate, and then, in Roll mode
            // only, trigger logic and position. The chain stops at the first failed send and
            // returns false.
            bool retv = comm.Send(":ACQuire:RTOut:MODE OFF ");

            if (retv)
            {
                // The enum member name is sent as the parameter text, and ReceiveSetting parses
                // the reply back with Enum.TryParse, so the member names must match the
                // instrument's keywords.
                retv = comm.Send(":acquire:mmode " + Device.AcquisitionMode.ToString());
            }


            if (retv)
            {
                retv = comm.Send(":SYSTem:INPut:OGADjust OFF");
            }

            if (retv)
            {
                // RecordTime and SampleRate are longs, so ToString gives plain digits with no
                // separators.
                retv = comm.Send(":acquire:rlength " + Device.RecordTime.ToString());
            }

            if (retv)
            {
                retv = comm.Send(":timebase:srate " + Device.SampleRate.ToString());
            }


            // Trigger logic and position are sent only in Roll mode; in any other mode the
            // instrument keeps its current trigger settings.
            if (retv && Device.AcquisitionMode == AcquisitionModeType.Roll)
            {
                retv = comm.Send(":TRIGger:TYPE " + Device.LogicType.ToString());
            }

            if (retv && Device.AcquisitionMode == AcquisitionModeType.Roll)
            {
                // The position is formatted with one decimal in invariant culture, e.g. 12.34 is
                // sent as '12.3', so a comma decimal separator never reaches the instrument.
                retv = comm.Send(":TRIGGER:POSITION " + Device.PreTrigger.ToString("F1", CultureInfo.InvariantCulture));
            }

            return retv;
        }


        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public bool SendSetting()
        {
            // Global settings go first, then each channel in Device.Channels order; the loop stops
            // at the first channel that fails, leaving later channels unsent.
            var retv = SendInitSetting();

            for (int i = 0; i < Device.Channels.Count && retv; i++)
            {
                var ch = Device.Channels[i];
                retv = SendChSetting(ch);
            }
            return retv;
        }

        /// <summary>
        /// Sends any raw command and reads one reply into buf. buf stays empty if the send fails,
        /// and a receive failure returns false with whatever Receive wrote.
        /// </summary>
        public bool TestCommand(string cmd, out string buf)
        {
            buf = "";

            bool retv = comm.Send(cmd);
            if (retv)
            {
                retv = comm.Receive(out buf);
            }

            return retv;
        }

        /// <summary>
        /// Counterpart of TestCommand that reads no reply.
        /// </summary>
        public bool TestSendCommand(string cmd)
        {
            return comm.Send(cmd);
        }


        /// <summary>
        /// 
        /// </summary>
        /// <param name="isAcq"></param>
        /// <param name="isRec"></param>
        /// <returns></returns>
        public bool GetDevStatus(out bool isAcq, out bool isRec)
        {
            // Both flags start false and stay false when the status query fails, and the method
            // then returns false. For example, a condition code of 3 sets both flags, while 2 sets
            // only isRec.
            isAcq = false;
            isRec = false;

            bool retv = false;

            ushort statusCondCode = 0;
            if (this.GetDevStatusCode(out statusCondCode))
            {
                // bit0 Acquiring
                isAcq = ((statusCondCode & 1) == 1);

                // bit1 Recording 
                isRec = ((statusCondCode & 2) == 2);

                retv = true;
            }

            return retv;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public bool StartAcq(bool isReadDevSampleRate=true)
        {
            // Returns false without sending anything when no session is open. After a successful
            // stop the latch counter restarts at 1, so the first GetLatchCount after a start
            // reports 1.
            bool retv = false;

            if (this.comm != null)
            {
                retv = comm.Send(":STOP");

                if (retv)
                {
                    latchCount = 1;
                    Thread.Sleep(50);

                    // When isReadDevSampleRate is true, the current rate is read before the switch
                    // to free-run mode and written back afterwards, so the rate in effect before
                    // the switch is applied again; a failed read aborts before the mode change.
                    // When it is false, the mode switches and acquisition starts without touching
                    // the rate.
                    double saveSampleRateF = 1;
                    if (isReadDevSampleRate)
                    {
                        retv = comm.QueryValue<double>(":timebase:srate?", ParseInvariant, ref saveSampleRateF);
                    }
                    

                    if (retv)
                    {
                        retv = comm.Send(":ACQuire:MMODE FREErun");
                    }

                    if (retv && isReadDevSampleRate)
                    {
                        // Invariant culture keeps '.' as the decimal separator in the rate text,
                        // e.g. 100000 is sent as '100000'.
                        retv=comm.Send(":timebase:srate " + saveSampleRateF.ToString(CultureInfo.InvariantCulture));
                    }

                    if (retv)
                    {
                        retv = comm.Send(":STARt");
                    }
                }
 
            }

            return retv;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public bool StopAcq()
        {
            // After STOP, the status condition is polled up to three times, 500 ms apart, while
            // bit 0, bit 1 or bit 12 is set, so the method can wait about 1.5 s. The mode is
            // switched to TRIGger even if the bits never cleared, and the return value is only the
            // result of that last send.
            bool retv = (this.comm != null);
            if (retv)
            {
                retv = comm.Send(":STOP");
            }

            if (retv)
            {
                bool isRunAcq = true;
                bool isRunTrigger = true;
                bool isStatusCondTrigger = true;

                int stsCond = 0;
                for (int i = 0; i < 3 && (isRunAcq || isStatusCondTrigger || isRunTrigger); i++)
                {
                    stsCond = this.GetStatusCondition();

                    isRunAcq = this.GetConditionBit(stsCond, 0);
                    isRunTrigger = this.GetConditionBit(stsCond, 1);
                    isStatusCondTrigger = this.GetConditionBit(stsCond, 12);
                    if (isRunAcq || isStatusCondTrigger || isRunTrigger)
                    {
                        System.Threading.Thread.Sleep(500);
                    }
                    else
                    {
                        break;
                    }
                }

                retv = comm.Send(":ACQuire:MMODE TRIGger");
            }

            return retv;
        }

        /// <summary>
        /// start record
        /// </summary>
        /// <returns></returns>
        public bool StartRec()
        {
            return (this.comm != null) && (comm.Send(":MRECord:STARt"));
        }

        /// <summary>
        /// stop record
        /// </summary>
        /// <returns></returns>
        public bool StopRec()
        {
            return (this.comm != null) && (comm.Send(":MRECord:STOP"));
        }

        /// <summary>
        /// turn LCD ON
        /// </summary>
        /// <returns></returns>
        public bool TurnLcdOn(string host)
        {
            // With an open session the command goes through it. Otherwise a temporary session to
            // host is opened, the command sent and the session closed, and comm stays null. The
            // temporary session uses a model check different from Open's, accepting models that
            // start with the prefixes in the delegate, and Close is called on it whether or not it
            // opened.
            if (this.comm != null)
            {
                return comm.Send(":SYSTem:LCD:MODE 1");
            }
            else
            {

                var tempTmctlComm = new TMCTLComm();
                bool retv = tempTmctlComm.Open(host, 8, delegate(string modelStr)
                {
                     return modelStr.StartsWith("DL850EV") || modelStr.StartsWith("DL850E") || modelStr.StartsWith("DL850");
                });
                if (retv)
                {
                    retv = tempTmctlComm.Send(":SYSTem:LCD:MODE 1");
                }

                tempTmctlComm.Close();
                return retv;
            }
        }

        /// <summary>
        /// turn LCD OFF
        /// </summary>
        /// <returns></returns>
        public bool TurnLcdOff(string host)
        {
            // Mirror of TurnLcdOn that sends LCD mode 0 instead of 1, with the same
            // temporary-session fallback.
            if (this.comm != null)
            {
                return comm.Send(":SYSTem:LCD:MODE 0");
            }
            else
            {
                var tempTmctlComm = new TMCTLComm();
                bool retv = tempTmctlComm.Open(host, 8, delegate(string modelStr)
                {
                    return modelStr.StartsWith("DL850EV") || modelStr.StartsWith("DL850E") || modelStr.StartsWith("DL850");
                });
                if (retv)
                {
                    retv = tempTmctlComm.Send(":SYSTem:LCD:MODE 0");
                }
                tempTmctlComm.Close();
                return retv;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public bool GetAcqStartTime(out DateTime startTime)
        {
            // The start-time query is repeated up to 20 more times, 100 ms apart (about 2 s),
            // while the reply still equals the fixed string compared in the loop, which is treated
            // as not yet available. Both outcomes return true: if that string persists or the
            // reply does not parse, startTime is the host's current time and a log entry is
            // written. Callers therefore cannot tell a device time from a fallback by the return
            // value.
            bool retv = false;

            startTime = DateTime.MinValue;

            string startTimeStr ="";
            comm.QueryValue(":CONTrol:FREE:STIMe?", out startTimeStr);
            for (int i = 1; ((startTimeStr== "1970,1,1,0,0,0,0,0") && i <= 20); i++)
            {
                System.Threading.Thread.Sleep(100);
                comm.QueryValue(":CONTrol:FREE:STIMe?", out startTimeStr);
            }
            if (startTimeStr == "1970,1,1,0,0,0,0,0")
            {
                startTime = DateTime.Now;
                LogWriter.Instance.WriteToLog(Log.EventLogEntryType.Information, "Can not get AcqStartTime in DL950Comm!");
                retv = true;
            }
            else
            {
                // The reply is split on commas. An eighth field is dropped, and the seventh is
                // left-padded with zeros to six digits to fit the ffffff fraction, e.g. '1500'
                // becomes '001500', which is 0.0015 s. The fixed pattern is parsed with the
                // current culture, so a reply with too few fields or out-of-range values takes the
                // fallback branch.
                List<string> timeElList = startTimeStr.Split(',').ToList();
                if (timeElList.Count == 8)
                {
                    timeElList.RemoveAt(timeElList.Count - 1);
                }

                if (timeElList.Count >= 7)
                {
                    string millisec = timeElList[6].PadLeft(6, '0');
                    timeElList[6] = millisec;
                }

                retv = DateTime.TryParseExact(string.Join(",", timeElList), "yyyy,M,d,H,m,s,ffffff", null, DateTimeStyles.None, out startTime);

                if (!retv)
                {
                    startTime = DateTime.Now;
                    LogWriter.Instance.WriteToLog(Log.EventLogEntryType.Information, "AcqStartTime is not valid in DL950Comm!");
                    retv = true;
                }
            }
            return retv;
        }

        /// <summary>
        /// Only sends the latch command; GetLatchCount is what then requests the block.
        /// </summary>
        public bool ExecLatch()
        {
            return comm.Send("Data:FData:Latch");
        }

        public long GetFileDataNum()
        {
            return 0;
        }

        /// <summary>
        /// Requests a block and splits it into equal slices, one per entry in Device.Channels, so
        /// the channel list must match the block layout. Each slice starts with a 32-byte header.
        /// The Int32 values at offsets 0 and 4 form the dictionary key, and the Int64 at offset 24
        /// gives how many sample bytes follow. Example: a 2064-byte block with two channels gives
        /// 1032-byte slices, with headers at 0 and 1032 and data from 32 and 1064.
        /// </summary>
        public bool GetLatchCount(out long count, out bool reachEnd)
        {
            count = 0;
            reachEnd = false;

            bool retv = comm.Send("DATa:FData:Send?");
            if (retv)
            {
                byte[] buf = null;
                // Success needs both the receive result and a non-null buffer; on failure,
                // chDataList and count are left untouched.
                retv = comm.ReceiveBlockData(out buf, 1, 200 * 1024, false) && buf != null;
                if (retv)
                {
                    // Previous slices are discarded before parsing, so a block too short to split
                    // leaves chDataList empty and GetRawData then returns false.
                    chDataList.Clear();
                    var device = Device.Channels.Count;

                    // Integer division drops any trailing bytes. Slices of 32 bytes or fewer are
                    // rejected by the next test, which also keeps count at 0 and latchCount
                    // unchanged.
                    var chSize = buf.Length / device;

                    if (chSize - 32 > 0)
                    {
                        for (int no = 0; no < device; no++)
                        {
                            var chData = buf.Skip(no * chSize).Take(32).ToArray();
                            var chNo = BitConverter.ToInt32(chData, 0);
                            var smplRatio = BitConverter.ToInt32(chData, 4);
                            var dataSize = BitConverter.ToInt64(chData, 24);

                            // Take stops at the end of the buffer rather than throwing, so a
                            // header size larger than the slice reads on into the next slice or is
                            // cut short at the end of the block.
                            var data = buf.Skip((no * chSize) + 32).Take((int)dataSize).ToArray();
                            // Dictionary.Add throws ArgumentException if two slices carry the same
                            // key pair.
                            chDataList.Add(Tuple.Create(chNo, smplRatio), data);
                        }

                        // count reports the number before the increment, so successive successful
                        // calls after StartAcq return 1, 2, 3.
                        count = latchCount;
                        latchCount++;
                    }
                }
            }

            return retv;
        }

        /// <summary>
        /// Converts the channel numbers to the header key: chNo minus 1, and subChNo minus 1
        /// floored at 0. For example, channel 3 with SubChNo 0 or 1 looks up (2, 0), and SubChNo 2
        /// looks up (2, 1). The cached array itself is handed out, and dataCount is its length
        /// halved (two bytes per sample), so 1000 bytes gives 500. When nothing matches, data and
        /// dataCount keep the values passed in.
        /// </summary>
        public bool GetRawData(int chNo,int subChNo, int sampleRateRatio, long lastLatchCount, long latchCount, ref byte[] data, ref long dataCount)
        {
            bool retv = false;

            if (chDataList.Count > 0)
            {

                byte[] chData = null;
                int chKeyID = chNo - 1;
                int smplKeyID = (subChNo - 1) > 0 ? (subChNo - 1) : 0; 
                if (chDataList.TryGetValue(Tuple.Create(chKeyID, smplKeyID), out chData) && chData != null)
                {
                    data = chData;
                    dataCount = data.Length / 2;
                    retv = true;
                }
            }

            return retv;
        }



        #region Device Calibration Real Data Functions

        /// <summary>
        /// Performs no action and reports success.
        /// </summary>
        public bool SetupMode()
        {
            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="newRanges"></param>
        /// <returns></returns>
        /// <remarks>
        /// only ranges are changed
        /// </remarks>
        public bool SetRange(List<OsciChannel> newRanges)
        {
            // Only the vertical scale of each listed channel is sent, as Range/10000 per division
            // with three decimals, e.g. Range 2000 gives 'vdiv 0.200'; items giving 0 or less are
            // skipped. failed collects every failure, so a later success cannot hide an earlier
            // one. An empty list, or one where every item was skipped, returns false because retv
            // never becomes true.
            bool retv = false;
            bool failed = false;

            foreach (var item in newRanges)
            {
                string chCmd = (item.SubChNo > 0)
                    ? string.Format(":channel{0}:schannel{1}:", item.ChNo, item.SubChNo)
                    : string.Format(":channel{0}:", item.ChNo);
                double div = this.CalcDiv(item.Range);
                if (div>0)
                {
                    retv=comm.Send(chCmd + "vdiv " + div.ToString("F3", CultureInfo.InvariantCulture));
                    failed |= !retv;
                }
            }

            return retv && !failed;
        }

        /// <summary>
        /// Reads the status condition register as an int. buffer starts at 0 and the query's
        /// success flag is discarded, so callers cannot tell a failed query from a reading.
        /// </summary>
        public int GetStatusCondition()
        {
            int buffer = 0;

            comm.QueryValue<int>(":Status:condition?", int.TryParse, ref buffer);
            return buffer;
        }

        /// <summary>
        /// Returns true only when bits 12 and 0 are both set: 4097 (4096 + 1) counts as running,
        /// while 4096 or 1 alone does not.
        /// </summary>
        public bool IsRunning()
        {
            bool retv = false;

            var staConditionResult = this.GetStatusCondition();

            if (this.GetConditionBit(staConditionResult, 12) && this.GetConditionBit(staConditionResult, 0))
            {
                retv = true;
            }

            return retv;
        }

        /// <summary>
        /// Applies one calibration property to a main channel through the session passed in, which
        /// need not be comm. chIndex is zero-based, so chIndex 0 addresses channel 1. Property
        /// values not handled below send nothing and return true.
        /// </summary>
        public bool SendChCmd(TMCTLComm calibComm, int chIndex, CalibProperty func, string value)
        {
            bool retv = true;
            string chCmd = string.Format(":channel{0}:", chIndex + 1);
            if (func == CalibProperty.Range)
            {
                int range = 0;
                // Text ending in mV (any case) is read as millivolts; anything else is read as
                // volts times 1000. '500mV' gives 500 and '2V' gives 2000, which CalcDiv turns
                // into 0.200 per division. Text that is not a number once the unit is removed
                // throws FormatException.
                if (value.ToUpper().EndsWith("MV"))
                {
                    range = Convert.ToInt32(Convert.ToDouble(value.ToUpper().Replace("MV", ""), CultureInfo.InvariantCulture));
                }
                else
                {
                    range = Convert.ToInt32(Convert.ToDouble(value.ToUpper().Replace("V", ""), CultureInfo.InvariantCulture) * 1000);
                }
                var rangeEnum = (RangeType)range;

                double div = this.CalcDiv(rangeEnum);
                if (div > 0)
                {
                    retv = calibComm.Send(chCmd + "vdiv " + div.ToString("F3", CultureInfo.InvariantCulture));
                }
            }
            else if (func == CalibProperty.ProbeRange)
            {
                int range = 0;
                // The EXT marker is removed, and a lower-case m as the second-to-last character
                // selects millivolts, e.g. 'EXT500mV' gives 500 and 'EXT2V' gives 2000. The number
                // must be an integer because Convert.ToInt32 parses the text directly, and text
                // shorter than two characters makes Substring throw.
                value = value.Replace("EXT", "");
                if (value.Substring(value.Length - 2, 1) == "m")
                {
                    range = Convert.ToInt32(value.Substring(0, value.Length - 2));
                }
                else
                {
                    range = Convert.ToInt32(value.Substring(0, value.Length - 1)) * 1000;
                }
                var rangeEnum = (RangeType)range;

                var div = this.CalcDiv(rangeEnum);
                if (div > 0)
                {
                    retv = calibComm.Send(chCmd + "vdiv " + div.ToString("F3", CultureInfo.InvariantCulture));
                }
            }
            else if (func == CalibProperty.ABLevel)
            {
                double abLevelValue = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                // A level of exactly 1000 turns linear scaling off; any other value turns A×B on.
                // In both cases A is set to 1000 divided by the level, e.g. 500 gives 2 and 1000
                // gives 1. Non-numeric text throws.
                if (abLevelValue == 1000)
                {
                    retv = calibComm.Send(chCmd + "LScale:MODE OFF");
                }
                else
                {
                    retv = calibComm.Send(chCmd + "LScale:MODE AXB");
                }
                if (retv)
                {
                    retv = calibComm.Send(chCmd + "LScale:AValue " + (1000 / abLevelValue).ToString(CultureInfo.InvariantCulture));
                }
            }
            else if (func == CalibProperty.BWidth)
            {
                // The text must be an integer in the same form OsciChannel.BWidth uses, which
                // CMakeBWidth turns into a frequency with a unit.
                retv = calibComm.Send(chCmd + "BWIDTH " + CMakeBWidth(Convert.ToInt32(value)));
            }
            return retv;
        }

        /// <summary>
        /// Uses the open session when there is one; otherwise it opens a temporary session to host,
        /// with a model check different from Open's, and closes it afterwards. Commands run in list
        /// order and stop at the first failure, because later iterations send only while retv is
        /// true. An empty list returns true with an open session, or the temporary session's open
        /// result otherwise.
        /// </summary>
        public bool SendCmdList(string host, List<CalibChannelSet> cmdList)
        {
            TMCTLComm calibComm = null;
            bool retv = (this.comm != null);
            if (retv)
            {
                for (int i = 0; i < cmdList.Count; i++)
                {
                    if (retv)
                    {
                        retv = this.SendChCmd(comm, cmdList[i].ChIndex, cmdList[i].CmdType, cmdList[i].Value);
                    }
                }
            }
            else
            {
                calibComm = new TMCTLComm();
                retv = calibComm.Open(host, 8, delegate(string modelStr) { return modelStr.StartsWith("DL850EV") || modelStr.StartsWith("DL850E") || modelStr.StartsWith("DL850"); });
                if (retv)
                {
                    for (int i = 0; i < cmdList.Count; i++)
                    {
                        if (retv)
                        {
                            retv = this.SendChCmd(calibComm, cmdList[i].ChIndex, cmdList[i].CmdType, cmdList[i].Value);
                        }
                    }
                }

                calibComm.Close();
            }

            return retv;
        }

        #endregion

        public void SetAnalyzedDataNo(long dataNo)
        {
        }

        #endregion



        /// <summary>
        /// recieve setting of channel from DL device
        /// </summary>
        /// <param name="chNo"></param>
        /// <param name="ch"></param>
        /// <returns></returns>
        bool ReceiveSingleChSetting(int chNo, out OsciChannel ch)
        {
            // Builds a main-channel setting by querying the instrument step by step. From the
            // serial number on, each query runs only if the previous one succeeded, so a false
            // result means the channel is incomplete and ReceiveSetting discards it. ConType is
            // fixed at 2 by this reader.
            ch = new OsciChannel();
            ch.ChNo = chNo;
            ch.SubChNo = 0;
            ch.ConType = 2;

            string buffer = "";
            string channelCommand = string.Format(":channel{0}:", chNo);

            // The label result is overwritten by the module query below, so only a failed module
            // query counts.
            bool retv = comm.QueryValue(channelCommand + "label?", out buffer);
            if (retv)
            {
                ch.ChLabel = TMCTLComm.ExtractString(buffer);
            }

            retv = comm.QueryValue(channelCommand+"module?", out buffer);
            if (retv)
            {
                ch.Module = buffer;
            }

            string channelCommand1 = channelCommand;
            string channelCommand2 = channelCommand;
            // For this module the scale, linear-scaling and scaled-unit reads use the FREQ path,
            // and coupling, probe and bandwidth use FREQ:INPUt. Label, display, serial number,
            // monitor and trigger reads keep the plain channel path.
            if (ch.Module == "M720281")
            {
                channelCommand1 = string.Format(":channel{0}:FREQ:", chNo);
                channelCommand2 = string.Format(":channel{0}:FREQ:INPUt:", chNo);
            }


            if (retv)
            {
                buffer = "";
                // The serial number is read under the system prefix, e.g.
                // ':SYSTem:channel3:SNUMber?', and double quotes are removed from the reply.
                retv = comm.QueryValue(":SYSTem" + channelCommand + "SNUMber?", out buffer);
                if (retv)
                {
                    ch.SerialNo = buffer.Replace("\"", "");
                }
            }

            if (retv)
            {
                int iValue = 1;
                retv = comm.QueryValue<int>(channelCommand + "display?", int.TryParse, ref iValue);
                if (retv)
                {
                    // Only a display value of 1 means visible; any other integer hides the
                    // channel.
                    ch.Visible = (iValue == 1);
                }
            }

            if (retv)
            {
                CouplingMode coupling = CouplingMode.DC;
                retv = comm.QueryValue<CouplingMode>(channelCommand2 + "coupling?", Enum.TryParse, ref coupling);
                if (retv)
                {
                    ch.Coupling = coupling;
                }
            }

            if (retv)
            {
                // The probe is read only for the module codes listed; other modules keep whatever
                // OsciChannel initialises.
                if (ch.Module == "M701260" || ch.Module == "M701250" || ch.Module == "M720212" || ch.Module == "M720281" || ch.Module == "M720250" || ch.Module == "M701251")
                {
                    retv = comm.QueryValue(channelCommand2 + "probe?", out buffer);
                    if (retv)
                    {
                        ch.Probe = ConvertParamToProbe(buffer);
                    }
                }
            }

            if (retv)
            {
                string strBWidth = "FULL";
                retv = comm.QueryValue(channelCommand2 + "BWIDTH?", out strBWidth);
                if (retv)
                {
                    // A 'FULL' reply maps to 0; a numeric reply is scaled by 1000 in CalcBWidth.
                    ch.BWidth = this.CalcBWidth(strBWidth);
                }
            }

            if (retv)
            {
                double dSens = 1;
                retv = comm.QueryValue<double>(channelCommand1 + "vdiv?", ParseInvariant, ref dSens);
                if (retv)
                {
                    // The per-division value is multiplied by 10000 and truncated, e.g. 0.2 gives
                    // RangeType 2000; SendChSetting sends it back as 0.200 through CalcDiv.
                    ch.Range = this.CalcRange(dSens);
                }
            }

            if (retv)
            {
                string tableState = "OFF";
                retv = comm.QueryValue(channelCommand1 + "LScale:MODE?", out tableState);
                if (retv)
                {
                    // Only the exact reply 'AXB' counts as A×B scaling on, and A, B and the scaled
                    // unit are read only in that case.
                    ch.ABModeOn = tableState == "AXB";
                }
            }

            if (retv && ch.ABModeOn)
            {
                double A = 1;
                retv = comm.QueryValue<double>(channelCommand1 + "LScale:AValue?", ParseInvariant, ref A);
                if (retv)
                {
                    ch.A = A;
                }
            }

            if (retv && ch.ABModeOn)
            {
                double B = 1;
                retv = comm.QueryValue<double>(channelCommand1 + "LScale:BValue?", ParseInvariant, ref B);
                if (retv)
                {
                    ch.B = B;
                }
            }

            if (retv)
            {

                if (ch.ABModeOn)
                {
                    string unit = "";
                    retv = comm.QueryValue(channelCommand1 + "LScale:Unit?", out unit);
                    // The unit reply loses its first and last characters, and only when it is
                    // longer than two characters, so an empty quoted unit leaves ch.Unit
                    // unchanged.
                    if (retv&&unit.Length >2)
                    {
                        ch.Unit = unit.Substring(1, unit.Length - 2);
                    }
                }
                else if (ch.Module == "M720281")
                {
                    string unit = "";
                    retv = comm.QueryValue(channelCommand + "Unit?", out unit);
                    if (retv && unit.Length > 2)
                    {
                        ch.Unit = unit.Substring(1, unit.Length - 2);
                    }
                }
            }


            if (retv)
            {
                double scale = 1;
                // Monitor gain and offset name the channel number in the query itself rather than
                // through the channel path.
                retv = comm.QueryValue<double>(string.Format(":MONITOR:GAIN:CHANNEL{0}?", chNo), ParseInvariant, ref scale);
                if (retv)
                {
                    ch.Scale = scale;
                }
            }

            if (retv)
            {
                double offset = 0;
                retv = comm.QueryValue<double>(string.Format(":MONITOR:OFFSET:CHANNEL{0}?", chNo), ParseInvariant, ref offset);
                if (retv)
                {
                    ch.Offset = offset;
                }
            }


            // Trigger reads happen only in Roll mode. The global trigger logic is read again for
            // every channel and stored on Device, so the last channel read sets Device.LogicType.
            if (retv && this.Device.AcquisitionMode == AcquisitionModeType.Roll)
            {
                MultiLogicType logicType = MultiLogicType.OR;
                retv = comm.QueryValue<MultiLogicType>(":TRIGger:TYPE?", Enum.TryParse, ref logicType);
                if (retv)
                {
                    this.Device.LogicType = logicType;
                }
            }

            if (retv && this.Device.AcquisitionMode == AcquisitionModeType.Roll)
            {
                OrTriggerType ortrigger = OrTriggerType.Off;
                // Trigger conditions, source level and source width take the channel path as a
                // suffix, e.g. ':TRIGGER:OR:channel3:condition?'.
                retv = comm.QueryValue<OrTriggerType>(":TRIGGER:OR" + channelCommand + "condition?", Enum.TryParse, ref ortrigger);
                if (retv)
                {
                    ch.OrTrigger = ortrigger;
                }
            }

            if (retv && this.Device.AcquisitionMode == AcquisitionModeType.Roll)
            {
                AndTriggerType andTrigger = AndTriggerType.Off;
                retv = comm.QueryValue<AndTriggerType>(":TRIGGER:AND" + channelCommand + "condition?", Enum.TryParse, ref andTrigger);
                if (retv)
                {
                    ch.AndTrigger = andTrigger;
                }
            }

            if (retv && this.Device.AcquisitionMode == AcquisitionModeType.Roll)
            {
                double triggerLevel = 0;
                retv = comm.QueryValue<double>(":TRIGger:source" + channelCommand + "level?", ParseInvariant, ref triggerLevel);
                if (retv)
                {
                    ch.TriggerLevel = triggerLevel;
                }
            }

            if (retv && this.Device.AcquisitionMode == AcquisitionModeType.Roll)
            {
                double triggerWin = 0;
                retv = comm.QueryValue<double>(":TRIGger:source" + channelCommand + "width?", ParseInvariant, ref triggerWin);
                if (retv)
                {
                    ch.TriggerWin = triggerWin;
                }
            }


            return retv;
        }

        /// <summary>
        /// recieve setting of channel from DL device
        /// </summary>
        /// <param name="mainChNo"></param>
        /// <param name="subChNo"></param>
        /// <param name="ch"></param>
        /// <returns></returns>
        bool ReceiveDualChSetting(int mainChNo, int subChNo, out OsciChannel ch)
        {
            // Reads one sub-channel of a two-sub-channel module: the module code comes from the
            // main channel path and everything else from the sub-channel path, e.g.
            // ':channel3:schannel2:'. A failed module query skips all other reads. Unlike the
            // single-channel reader, there is no serial number or ConType, the probe is read for
            // one of the two module codes only, and the unit is read only when A×B scaling is on.
            ch = new OsciChannel();
            ch.ChNo = mainChNo;
            ch.SubChNo = subChNo;

            string buffer = "";
            string channelCommand = string.Format(":channel{0}:", mainChNo);
            string schCommand = string.Format(":channel{0}:schannel{1}:", mainChNo, subChNo);

            bool retv = comm.QueryValue(channelCommand + "module?", out buffer);
            if (retv)
            {
                ch.Module = buffer;
            }

            if (retv)
            {
                retv = comm.QueryValue(schCommand + "label?", out buffer);
                if (retv)
                {
                    ch.ChLabel = TMCTLComm.ExtractString(buffer);
                }

                if (retv)
                {
                    int iValue = 1;
                    retv = comm.QueryValue<int>(schCommand + "display?", int.TryParse, ref iValue);
                    if (retv)
                    {
                        ch.Visible = (iValue == 1);
                    }
                }

                if (retv)
                {
                    CouplingMode coupling = CouplingMode.DC;
                    retv = comm.QueryValue<CouplingMode>(schCommand + "coupling?", Enum.TryParse, ref coupling);
                    if (retv)
                    {
                        ch.Coupling = coupling;
                    }
                }

                if (retv && ch.Module == "M720254")
                {
                    retv = comm.QueryValue(schCommand + "probe?", out buffer);
                    if (retv)
                    {
                        ch.Probe = ConvertParamToProbe(buffer);
                    }
                }

                if (retv)
                {
                    string strBWidth = "FULL";
                    retv = comm.QueryValue(schCommand + "BWIDTH?", out strBWidth);
                    if (retv)
                    {
                        ch.BWidth = this.CalcBWidth(strBWidth);
                    }
                }

                if (retv)
                {
                    double dSens = 1;
                    retv = comm.QueryValue<double>(schCommand + "vdiv?", ParseInvariant, ref dSens);
                    if (retv)
                    {
                        ch.Range = this.CalcRange(dSens);
                    }
                }

                if (retv)
                {
                    string tableState = "OFF";
                    retv = comm.QueryValue(schCommand + "LScale:MODE?", out tableState);
                    if (retv)
                    {
                        ch.ABModeOn = tableState == "AXB";
                    }
                }

                if (retv && ch.ABModeOn)
                {
                    double A = 1;
                    retv = comm.QueryValue<double>(schCommand + "LScale:AValue?", ParseInvariant, ref A);
                    if (retv)
                    {
                        ch.A = A;
                    }
                }

                if (retv && ch.ABModeOn)
                {
                    double B = 1;
                    retv = comm.QueryValue<double>(schCommand + "LScale:BValue?", ParseInvariant, ref B);
                    if (retv)
                    {
                        ch.B = B;
                    }
                }

                if (retv && ch.ABModeOn)
                {
                    string unit = "";
                    retv = comm.QueryValue(schCommand + "LScale:Unit?", out unit);
                    if (retv && unit.Length > 2)
                    {
                        ch.Unit = unit.Substring(1, unit.Length - 2);
                    }
                }

                if (retv)
                {
                    double scale = 1;
                    // Monitor gain and offset name both numbers, e.g.
                    // ':MONITOR:GAIN:CHANNEL3:SCHANNEL2?'.
                    retv = comm.QueryValue<double>(string.Format(":MONITOR:GAIN:CHANNEL{0}:SCHANNEL{1}?", mainChNo, subChNo), ParseInvariant, ref scale);
                    if (retv)
                    {
                        ch.Scale = scale;
                    }
                }

                if (retv)
                {
                    double offset = 0;
                    retv = comm.QueryValue<double>(string.Format(":MONITOR:OFFSET:CHANNEL{0}:SCHANNEL{1}?", mainChNo, subChNo), ParseInvariant, ref offset);
                    if (retv)
                    {
                        ch.Offset = offset;
                    }
                }


                // These are the same Roll-only trigger reads as in the single-channel reader, and
                // each sub-channel overwrites Device.LogicType.
                if (retv && this.Device.AcquisitionMode == AcquisitionModeType.Roll)
                {
                    MultiLogicType logicType = MultiLogicType.OR;
                    retv = comm.QueryValue<MultiLogicType>(":TRIGger:TYPE?", Enum.TryParse, ref logicType);
                    if (retv)
                    {
                        this.Device.LogicType = logicType;
                    }
                }

                if (retv && this.Device.AcquisitionMode == AcquisitionModeType.Roll)
                {
                    OrTriggerType ortrigger = OrTriggerType.Off;
                    retv = comm.QueryValue<OrTriggerType>(":TRIGGER:OR" + schCommand + "condition?", Enum.TryParse, ref ortrigger);
                    if (retv)
                    {
                        ch.OrTrigger = ortrigger;
                    }
                }

                if (retv && this.Device.AcquisitionMode == AcquisitionModeType.Roll)
                {
                    AndTriggerType andTrigger = AndTriggerType.Off;
                    retv = comm.QueryValue<AndTriggerType>(":TRIGGER:AND" + schCommand + "condition?", Enum.TryParse, ref andTrigger);
                    if (retv)
                    {
                        ch.AndTrigger = andTrigger;
                    }
                }

                if (retv && this.Device.AcquisitionMode == AcquisitionModeType.Roll)
                {
                    double triggerLevel = 0;
                    retv = comm.QueryValue<double>(":TRIGger:source" + schCommand + "level?", ParseInvariant, ref triggerLevel);
                    if (retv)
                    {
                        ch.TriggerLevel = triggerLevel;
                    }
                }

                if (retv && this.Device.AcquisitionMode == AcquisitionModeType.Roll)
                {
                    double triggerWin = 0;
                    retv = comm.QueryValue<double>(":TRIGger:source" + schCommand + "width?", ParseInvariant, ref triggerWin);
                    if (retv)
                    {
                        ch.TriggerWin = triggerWin;
                    }
                }
            }

            return retv;
        }


        /// <summary>
        /// Shorter reader used by the parameterless ReceiveSetting for one module code. It reads
        /// only label, module, display, coupling, monitor gain and offset, so range, bandwidth,
        /// scaling and trigger fields keep the OsciChannel defaults. As in the single-channel
        /// reader, the label result is overwritten by the module query, and later reads stop at the
        /// first failure.
        /// </summary>
        bool ReceiveM701275ChSetting(int chNo, out OsciChannel ch)
        {
            ch = new OsciChannel();
            ch.ChNo = chNo;
            ch.SubChNo = 0;

            string buffer = "";
            string channelCommand = string.Format(":channel{0}:", chNo);

            bool retv = comm.QueryValue(channelCommand + "label?", out buffer);
            if (retv)
            {
                ch.ChLabel = TMCTLComm.ExtractString(buffer);
            }

            retv = comm.QueryValue(channelCommand + "module?", out buffer);
            if (retv)
            {
                ch.Module = buffer;
            }

       
            if (retv)
            {
                int iValue = 1;
                retv = comm.QueryValue<int>(channelCommand + "display?", int.TryParse, ref iValue);
                if (retv)
                {
                    ch.Visible = (iValue == 1);
                }
            }

            if (retv)
            {
                CouplingMode coupling = CouplingMode.DC;
                retv = comm.QueryValue<CouplingMode>(channelCommand + "coupling?", Enum.TryParse, ref coupling);
                if (retv)
                {
                    ch.Coupling = coupling;
                }
            }

            if (retv)
            {
                double scale = 1;
                retv = comm.QueryValue<double>(string.Format(":MONITOR:GAIN:CHANNEL{0}?", chNo), ParseInvariant, ref scale);
                if (retv)
                {
                    ch.Scale = scale;
                }
            }

            if (retv)
            {
                double offset = 0;
                retv = comm.QueryValue<double>(string.Format(":MONITOR:OFFSET:CHANNEL{0}?", chNo), ParseInvariant, ref offset);
                if (retv)
                {
                    ch.Offset = offset;
                }
            }


            return retv;
        }



        /// <summary>
        /// Send Channel setting command
        /// </summary>
        /// <param name="ch"></param>
        /// <returns></returns>
        bool SendChSetting(OsciChannel ch)
        {

            // Writes one channel's settings back in a fixed order: label, display, coupling,
            // bandwidth, probe for listed modules, zoom, scale, linear scaling and, in Roll mode,
            // triggers. The chain stops at the first failed send and returns false, so a channel
            // can be left partly updated.
            string channelCommand;
            if (ch.SubChNo > 0)
            {
                channelCommand = string.Format(":channel{0}:schannel{1}:", ch.ChNo, ch.SubChNo);
            }
            else
            {
                channelCommand = string.Format(":channel{0}:", ch.ChNo);
            }


            string channelCommand1 =  channelCommand;
            string channelCommand2 = channelCommand;
            // For this module the two paths are built from ChNo alone, so any sub-channel number
            // is not part of them; label, display and trigger commands still use channelCommand.
            if (ch.Module == "M720281")
            {
                channelCommand1 = string.Format(":channel{0}:FREQ:", ch.ChNo);
                channelCommand2 = string.Format(":channel{0}:FREQ:INPUt:", ch.ChNo);
            }

            bool retv = true;

            if (retv)
            {
                retv = comm.Send(channelCommand + "label " + TMCTLComm.MakeParamString(ch.ChLabel));
            }

            if (retv)
            {
                int iValue = (ch.Visible ? 1 : 0);
                retv = comm.Send(channelCommand + "display " + iValue.ToString());
            }

            if (retv)
            {
                retv = comm.Send(channelCommand2+ "coupling " + ch.Coupling.ToString());
            }

            if (retv)
            {
                // CMakeBWidth turns the stored integer back into text with a unit, e.g. 40000000
                // becomes '40kHz' and 0 becomes 'FULL'.
                retv = comm.Send(channelCommand2 + "BWIDTH " + CMakeBWidth(ch.BWidth));
            }

            if (retv)
            {
                // The probe is written only for these module codes, through ConvertProbeToParam,
                // e.g. -10 becomes 'C10'.
                if (ch.Module == "M720254" || ch.Module == "M701260" || ch.Module == "M701250" || ch.Module == "M720250" || ch.Module == "M701251")
                {
                    string probe = ConvertProbeToParam(ch.Probe);
                    retv = comm.Send(channelCommand2 + "probe " + probe);
                }
            }

            if (retv)
            {
                // Zoom is sent as the fixed value 0.5 for every channel, before the scale.
                retv = comm.Send(channelCommand1 + "zoom 0.5");
            }



            if (retv)
            {
                // A Range that gives 0 or less per division sends no scale command and leaves retv
                // true.
                double div = this.CalcDiv(ch.Range);
                if (div>0)
                {
                    retv = comm.Send(channelCommand1 + "vdiv " + div.ToString("F3", CultureInfo.InvariantCulture));
                }
            }

            if (retv)
            {
                if (ch.ABModeOn)
                {
                    retv = comm.Send(channelCommand1 + "LScale:MODE AXB");
                }
                else
                {
                    retv = comm.Send(channelCommand1 + "LScale:MODE OFF");
                }
            }

            if (retv && ch.ABModeOn)
            {
                // A and B are sent with three decimals in invariant culture, e.g. 1.23456 becomes
                // '1.235', and the unit is wrapped in double quotes.
                retv = comm.Send(channelCommand1 + "LScale:AValue " + ch.A.ToString("F3", CultureInfo.InvariantCulture));
            }

            if (retv && ch.ABModeOn)
            {
                retv = comm.Send(channelCommand1 + "LScale:BValue " + ch.B.ToString("F3", CultureInfo.InvariantCulture));
            }

            if (retv && ch.ABModeOn)
            {
                retv = comm.Send(channelCommand1 + "LScale:Unit \"" + ch.Unit + "\"");
            }


            // Trigger settings are sent only in Roll mode, matching the Roll-only reads in the
            // receive methods, and the enum member names are sent as the parameter text.
            if (retv && this.Device.AcquisitionMode == AcquisitionModeType.Roll)
            {
                retv = comm.Send(":TRIGGER:OR" + channelCommand + "condition " + ch.OrTrigger.ToString());
            }

            if (retv && this.Device.AcquisitionMode == AcquisitionModeType.Roll)
            {
                retv = comm.Send(":TRIGGER:AND" + channelCommand + "condition " + ch.AndTrigger.ToString());
            }

            if (retv && this.Device.AcquisitionMode == AcquisitionModeType.Roll)
            {
                retv = comm.Send(":TRIGger:source" + channelCommand + "level " + ch.TriggerLevel.ToString(CultureInfo.InvariantCulture));
            }

            if (retv && this.Device.AcquisitionMode == AcquisitionModeType.Roll)
            {
                retv = comm.Send(":TRIGger:source" + channelCommand + "width " + ch.TriggerWin.ToString(CultureInfo.InvariantCulture));
            }

            return retv;
        }

        /// <summary>
        /// Positive values are sent as their number, e.g. 10 becomes '10'. -1 and -10 become 'C1'
        /// and 'C10', and zero or any other negative value becomes 'C100'.
        /// </summary>
        static string ConvertProbeToParam(ProbeType probe)
        {
            string ret = "";
            if ((int)probe > 0)
            {
                ret = ((int)probe).ToString();
            }
            else if ((int)probe == -1)
            {
                ret = "C1";
            }
            else if ((int)probe == -10)
            {
                ret = "C10";
            }
            else
            {
                ret = "C100";
            }
            return ret;
        }

        /// <summary>
        /// Reverse of ConvertProbeToParam: a leading 'C' makes the parsed number negative, so 'C10'
        /// gives -10 while '10' gives 10. Text that does not parse, including a 'C' followed by
        /// non-digits, yields 0.
        /// </summary>
        static ProbeType ConvertParamToProbe(string param)
        {
            int val = 0;
            if (param.StartsWith("C"))
            {
                if (int.TryParse(param.Substring(1, param.Length - 1), out val))
                {
                    val = -val;
                }
            }
            else
            {
                int.TryParse(param, out val);
            }
            return (ProbeType)val;
        }

        /// <summary>
        /// Returns true as soon as one channel has a non-Off trigger of the kind chosen by
        /// Device.LogicType (OR, otherwise AND); an empty channel list gives false.
        /// </summary>
        bool CheckTriggerSettingReady()
        {
            bool retv = false;
            for (int i = 0; i < this.Device.Channels.Count && !retv; i++)
            {
                if (this.Device.LogicType == MultiLogicType.OR)
                {
                    retv = (this.Device.Channels[i].OrTrigger != OrTriggerType.Off);
                }
                else
                {
                    retv = (this.Device.Channels[i].AndTrigger != AndTriggerType.Off);
                }
            }

            return retv;
        }

        /// <summary>
        /// Reads the status condition as a 16-bit unsigned value, so a reply outside 0 to 65535
        /// fails ushort.TryParse; statusCondCode starts at 0.
        /// </summary>
        bool GetDevStatusCode(out ushort statusCondCode)
        {
            statusCondCode = 0;
            return comm.QueryValue<ushort>(":STATus:CONDition?", ushort.TryParse, ref statusCondCode);
        }

        /// <summary>
        /// Multiplies by 10000 and truncates toward zero, e.g. 0.5 gives 5000; CalcDiv reverses it.
        /// Casting an int to an enum is unchecked, so the result need not be a named RangeType
        /// member.
        /// </summary>
        RangeType CalcRange(double div)
        {
            return (RangeType)(int)(div * 10000.0);
        }

        /// <summary>
        /// Reverse of CalcRange: 5000 gives 0.5. A zero or negative range gives a value that every
        /// caller treats as 'send no scale'.
        /// </summary>
        double CalcDiv(RangeType range)
        {
            return (int)range / 10000.0;
        }

        /// <summary>
        /// Gives '3,2' for channel 3, sub-channel 2, and '3' when SubChNo is 0 or negative.
        /// </summary>
        string MakeChNoParam(int chNo, int subChNo)
        {
            string paramStr = "";
            if (subChNo > 0)
            {
                paramStr = string.Format("{0},{1}", chNo, subChNo);
            }
            else
            {
                paramStr = chNo.ToString();
            }
            return paramStr;
        }

        /// <summary>
        /// 'FULL' maps to 0. Any other reply is read as an invariant number, multiplied by 1000 and
        /// truncated, e.g. '40000' gives 40000000. Non-numeric text throws FormatException, so the
        /// channel reader ends with an exception rather than false.
        /// </summary>
        int CalcBWidth(string strBWidth)
        {
            int bwidth = 0;
            if (strBWidth == "FULL")
            {
                bwidth = 0;
            }
            else
            {
                bwidth = (int)(Convert.ToDouble(strBWidth, CultureInfo.InvariantCulture) * 1000);
            }
            return bwidth;
        }

        /// <summary>
        /// Divides by 1000, 1000000 or 1000000000 by size and appends 'Hz', 'kHz' or 'MHz': 500000
        /// gives '500Hz', 40000000 gives '40kHz' and 2000000000 gives '2MHz'. Zero gives 'FULL',
        /// and negative values take the first branch.
        /// </summary>
        string CMakeBWidth(int BWidth)
        {
            string bwidthstr = "FULL";

            if (BWidth == 0)
            {
                bwidthstr = "FULL";
            }
            else
            {
                int bw = BWidth;
                double bwd = 0;
                string bwu = "Hz";
                if (bw < 1000000)
                {
                    bwd = bw / 1000.0;
                    bwu = "Hz";
                }
                else if (bw >= 1000000 && bw < 1000000000)
                {
                    bwd = bw / 1000000.0;
                    bwu = "kHz";
                }
                else if (bw >= 1000000000)
                {
                    bwd = bw / 1000000000.0;
                    bwu = "MHz";
                }
                bwidthstr = bwd.ToString(CultureInfo.InvariantCulture)+bwu;
            }
            return bwidthstr;
        }

        /// <summary>
        /// Builds the mask 2 to the power i through Math.Pow (e.g. i = 12 gives 4096) and reports
        /// whether every bit of that mask is set in condition.
        /// </summary>
        bool GetConditionBit(int condition, int i)
        {
            var val = (int)Math.Pow(2, i);
            return ((condition & val) == val);
        }


    }
}
