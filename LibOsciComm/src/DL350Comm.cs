/*
 * Drives one recorder/oscilloscope instrument over a TMCTLComm text-command connection and
 * implements IOsciDeviceComm. Open creates the shared connection that almost every other method
 * uses. Close restores the reply format and drops that connection; after that the null-checking
 * methods return false, and the LCD and calibration-list methods open a short-lived connection of
 * their own. ReceiveSetting reads the acquisition and per-channel settings into Device, and
 * SendSetting writes Device back. The start/stop, latch and raw-data methods then run an
 * acquisition. Most methods chain their steps through a bool ret, so the first failed send or
 * query skips the remaining steps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using MelviRix.Log;
using MelviRix.TMCTL;
using static MelviRix.Osci.InvariantNumber;

namespace MelviRix.Osci
{
    /// <summary>
    /// Device is the one place where read settings land and where sent settings come from, so
    /// ReceiveSetting followed by edits to Device and then SendSetting round-trips a configuration
    /// through the same OsciDevice object.
    /// </summary>
    public class DL350Comm : IOsciDeviceComm
    {
        /// <summary>
        /// Assigned in Open and reset to null only by Close; most query and send methods use it
        /// without a null check, so Open must be called before them.
        /// </summary>
        TMCTLComm comm;
        /// <summary>
        /// Filled by ReceiveSetting and the private channel readers, and read back by
        /// SendInitSetting and SendChSetting when settings are written to the instrument.
        /// </summary>
        public OsciDevice Device { get; set; }

        /// <summary>
        /// These defaults stand until ReceiveSetting replaces them. Channels is created once here,
        /// and ReceiveSetting clears it rather than replacing it, so outside references to the list
        /// keep seeing the current channels.
        /// </summary>
        public DL350Comm()
        {
            comm = null;
            Device = new OsciDevice();
            Device.SampleRate = 100000;
            Device.RecordTime = (long)CommonDevParams.RecordTime350;
            Device.PreTrigger = 10;
            Device.LogicType = MultiLogicType.OR;
            Device.Channels = new List<OsciChannel>();
        }

        #region IOsciDeviceComm メンバ
        /// <summary>
        /// A new connection object is created on every call; the delegate accepts only a model
        /// string starting with the same prefix used by TurnLcdOn, TurnLcdOff and SendCmdList. Only
        /// the Open result and the *IDN? send/receive decide the return value; the three setup
        /// sends are not checked.
        /// </summary>
        public bool Open(string host)
        {
            comm = new TMCTLComm();
            bool ret = comm.Open(host, 8, delegate(string modelStr)
            {
                    return modelStr.StartsWith("DL350");
            });
            if (ret)
            {
                // The reply format is set before the first query, so the *IDN? reply and every
                // later QueryValue reply arrive in this format; :STOP halts any acquisition
                // already running when the connection is made.
                comm.Send("communicate:header off");
                comm.Send("communicate:verbose on");
                comm.Send(":STOP");
                ret = comm.Send("*IDN?");
                if (ret)
                {
                    string buf = "";
                    ret = comm.Receive(out buf);

                    // The *IDN? reply (IEEE 488.2) is comma-separated: manufacturer, model,
                    // serial, firmware. Newlines are removed before splitting, and a reply with
                    // fewer than four fields leaves the identity in Device unchanged. The firmware
                    // field loses its first character, e.g. "F1.02" becomes "1.02".
                    string[] msg_buf = buf.Replace("\n", "").Split(',');
                    if (msg_buf.Length >= 4)
                    {
                        Device.DevModel = msg_buf[1];
                        Device.SerialNo = msg_buf[2];
                        Device.FirmVersion = msg_buf[3].Substring(1);
                    }
                }
            }

            return ret;
        }

        public void Close()
        {
            // A second call does nothing because comm is already null. Once comm is null,
            // StartAcq, StopAcq, StartRec and StopRec return false, and TurnLcdOn/Off and
            // SendCmdList open a temporary connection instead.
            if(comm != null)
            {
                comm.Send("communicate:header on");
                comm.Send("communicate:verbose on");
                comm.Close();
                comm = null;
            }
        }

        /// <summary>
        /// 機器の時間を取得する
        /// </summary>
        /// <returns>機器時間</returns>
        public DateTime GetDeviceTime()
        {
            // dt starts as the local time and is returned unchanged if any of the four
            // send/receive steps fails. If both replies arrive, they are joined as "date time"
            // after ExtractString; when TryParse cannot parse that text it sets dt to
            // DateTime.MinValue, and the caller gets that value.
            DateTime dt = DateTime.Now;

            string strDate = "";
            string strTime = "";
            bool ret = comm.Send(":system:clock:date?");
            if (ret)
            {
                ret = comm.Receive(out strDate);
            }
            if (ret)
            {
                ret = comm.Send(":system:clock:time?");
            }
            if (ret)
            {
                ret = comm.Receive(out strTime);
            }
            if (ret)
            {
                DateTime.TryParse(TMCTLComm.ExtractString(strDate) + " " + TMCTLComm.ExtractString(strTime), out dt);
            }

            return dt;
        }

        public bool SaveData()
        {
            // *WAI makes the instrument finish the binary save before it handles later commands;
            // the return value only tells whether the command string was sent.
            bool ret = comm.Send(":FILE:SAVE:binary;*WAI;");

            return ret;
        }

        public bool SetRecordToHD()
        {
            bool ret = comm.Send(":ACQuire:RTOut:MODE HD");

            return ret;
        }

        public bool ChannelsShowOrHide(List<OsciChannel> showCHannels, List<OsciChannel> hideCHannels)
        {
            // Each channel becomes a command path, with a sub-channel segment only when SubChNo >
            // 0: ChNo 2, SubChNo 1 gives ":channel2:schannel1:DISPlay 1", and ChNo 3, SubChNo 0
            // gives ":channel3:DISPlay 1". Show runs before hide, so a channel in both lists ends
            // up hidden. Send results are ignored, and the method returns true in every case.
            bool ret = true;
            foreach (OsciChannel ch in showCHannels)
            {
                string strPath = "";
                if(ch.SubChNo > 0)
                {
                    strPath = String.Format(":channel{0}:schannel{1}:", ch.ChNo, ch.SubChNo);
                }
                else
                {
                    strPath = String.Format(":channel{0}:", ch.ChNo);
                }
                comm.Send(strPath + "DISPlay 1");
            }
            foreach (OsciChannel ch in hideCHannels)
            {
                string strPath = "";
                if(ch.SubChNo > 0)
                {
                    strPath = String.Format(":channel{0}:schannel{1}:", ch.ChNo, ch.SubChNo);
                }
                else
                {
                    strPath = String.Format(":channel{0}:", ch.ChNo);
                }
                comm.Send(strPath + "DISPlay 0");
            }

            return ret;
        }

        /// <summary>
        /// 現在のデバイスの設定を取得する
        /// </summary>
        /// <returns>成否</returns>
        public bool ReceiveSetting()
        {
            // Reads in a fixed order: measurement mode, then sample mode, then the time and rate
            // settings of that mode, then the modules in slots 1 to 4. Once ret is false, the
            // remaining ret-guarded queries are skipped and the slot loop does not start.
            bool ret = true;

            AcquisitionModeType mode = AcquisitionModeType.RECS;
            // The mmode reply is parsed by Enum.TryParse into AcquisitionModeType. A failure marks
            // the whole read as failed, but the smode query and the branch below still run, using
            // the RECS default in mode.
            if (ret && comm.QueryValue<AcquisitionModeType>(":acquire:mmode?", Enum.TryParse, ref mode))
            {
                Device.AcquisitionMode = mode;
            }
            else
            {
                ret = false;
            }

            string strSMode = "RECORDER";
            // The success flag of the smode query is not used. The recorder branch is taken for
            // the RECORDER sample mode, or whenever the measurement mode is RECD.
            comm.QueryValue(":acquire:smode?", out strSMode);
            if (strSMode == "RECORDER" || mode == AcquisitionModeType.RECD)
            {
                string strTime = "";
                if (ret && comm.QueryValue(":ACQuire:RECorder:TIME?", out strTime))
                {
                    // The recorder time reply is days,hours,minutes,seconds; e.g. "0,1,2,5" gives
                    // RecordTime 3725 seconds. A reply without exactly four fields leaves
                    // RecordTime unchanged and does not fail the read; a non-integer field makes
                    // int.Parse throw.
                    string[] buf = strTime.Split(',');
                    if (buf.Length == 4)
                    {
                        int day = int.Parse(buf[0]);
                        int hour = int.Parse(buf[1]);
                        int min = int.Parse(buf[2]);
                        int sec = int.Parse(buf[3]);
                        TimeSpan ts = new TimeSpan(day, hour, min, sec);
                        Device.RecordTime = (long)ts.TotalSeconds;
                    }
                }
                else
                {
                    ret = false;
                }

                double interval = 1;
                // The reply is the sampling interval, and SampleRate is its rounded reciprocal:
                // 0.001 gives 1000, and 0.00003 gives 33333.
                if (ret && comm.QueryValue(":ACQuire:RECorder:SINTerval?", ParseInvariant, ref interval))
                {
                    Device.SampleRate = (long)Math.Round(1 / interval);
                }
                else
                {
                    ret = false;
                }

                // This branch queries no trigger position, so PreTrigger is reset to the
                // constructor default of 10.
                Device.PreTrigger = 10;
            }
            else
            {
                double dRTime = 1;
                // In the non-recorder branch, record length and sample rate are read as doubles
                // and truncated to long, e.g. 2500.7 becomes 2500.
                if (ret && comm.QueryValue(":acquire:rlength?", ParseInvariant, ref dRTime))
                {
                    Device.RecordTime = (long)dRTime;
                }
                else
                {
                    ret = false;
                }

                double dSrate = 1;
                if (ret && comm.QueryValue(":timebase:srate?", ParseInvariant, ref dSrate))
                {
                    Device.SampleRate = (long)dSrate;
                }
                else
                {
                    ret = false;
                }

                double dPreTrig = 10;
                // A failed trigger-position query leaves Device.PreTrigger as it was and does not
                // change ret, so it never fails the whole read.
                if (ret && comm.QueryValue(":TRIGGER:POSITION?", ParseInvariant, ref dPreTrig))
                {
                    Device.PreTrigger = dPreTrig;
                }
            }

            // CHの設定
            Device.Channels.Clear();
            // Slots 1 to 4 are scanned, and a "NOMODULE" reply means the slot is empty. The
            // two-sub-channel module code yields two channels (SubChNo 1 and 2), a second module
            // code goes to the reduced reader, and every other module goes to the single-channel
            // reader. A channel whose reader fails is left out of Channels without changing ret;
            // only a failed module? query ends the loop and fails the method.
            for (int mCh = 1; mCh <= 4 && ret; mCh++)
            {
                string chModule = "";
                string strChPath = String.Format(":channel{0}:", mCh);

                ret = comm.QueryValue(strChPath + "module?", out chModule);

                if (ret && chModule != "NOMODULE")
                {
                    if (chModule == "M720254")
                    {
                        for (int subCh = 1; subCh <= 2; subCh++)
                        {
                            OsciChannel ch = null;
                            if (ReceiveDualChSetting(mCh, subCh, out ch))
                            {
                                Device.Channels.Add(ch);
                            }
                        }
                    }
                    else if (chModule == "M701275")
                    {
                        OsciChannel ch = null;
                        if (ReceiveM701275ChSetting(mCh, out ch))
                        {
                            Device.Channels.Add(ch);
                        }
                    }
                    else
                    {
                        OsciChannel ch = null;
                        if (ReceiveSingleChSetting(mCh, out ch))
                        {
                            Device.Channels.Add(ch);
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// 現在のデバイスの設定を取得する
        /// </summary>
        /// <returns>成否</returns>
        public bool ReceiveSetting(string[] allowedModel)
        {
            // Identical to the parameterless overload up to the channel loop; only module handling
            // differs.
            bool ret = true;

            // Same mode query as the parameterless overload: a parse failure sets ret false, but
            // smode is still queried and a branch is still chosen.
            AcquisitionModeType mode = AcquisitionModeType.RECS;
            if (ret && comm.QueryValue<AcquisitionModeType>(":acquire:mmode?", Enum.TryParse, ref mode))
            {
                Device.AcquisitionMode = mode;
            }
            else
            {
                ret = false;
            }

            string strSMode = "RECORDER";
            comm.QueryValue(":acquire:smode?", out strSMode);
            if (strSMode == "RECORDER" || mode == AcquisitionModeType.RECD)
            {
                string strTime = "";
                if (ret && comm.QueryValue(":ACQuire:RECorder:TIME?", out strTime))
                {
                    // Same days,hours,minutes,seconds parsing as the other overload; e.g.
                    // "1,0,0,0" gives 86400 seconds.
                    string[] buf = strTime.Split(',');
                    if (buf.Length == 4)
                    {
                        int day = int.Parse(buf[0]);
                        int hour = int.Parse(buf[1]);
                        int min = int.Parse(buf[2]);
                        int sec = int.Parse(buf[3]);
                        TimeSpan ts = new TimeSpan(day, hour, min, sec);
                        Device.RecordTime = (long)ts.TotalSeconds;
                    }
                }
                else
                {
                    ret = false;
                }

                double interval = 1;
                if (ret && comm.QueryValue(":ACQuire:RECorder:SINTerval?", ParseInvariant, ref interval))
                {
                    // Rounded reciprocal of the interval, e.g. 0.0001 gives 10000.
                    Device.SampleRate = (long)Math.Round(1 / interval);
                }
                else
                {
                    ret = false;
                }

                Device.PreTrigger = 10;
            }
            else
            {
                double dRTime = 1;
                if (ret && comm.QueryValue(":acquire:rlength?", ParseInvariant, ref dRTime))
                {
                    Device.RecordTime = (long)dRTime;
                }
                else
                {
                    ret = false;
                }

                double dSrate = 1;
                if (ret && comm.QueryValue(":timebase:srate?", ParseInvariant, ref dSrate))
                {
                    Device.SampleRate = (long)dSrate;
                }
                else
                {
                    ret = false;
                }

                double dPreTrig = 10;
                if (ret && comm.QueryValue(":TRIGGER:POSITION?", ParseInvariant, ref dPreTrig))
                {
                    Device.PreTrigger = dPreTrig;
                }
            }

            // CHの設定
            Device.Channels.Clear();
            // Each present module code is compared with ==, exact and case-sensitive, against
            // allowedModel. Allowed modules are read as in the other overload. Modules that are
            // not allowed are recorded in Device.NotAllowedChannels with only ChNo, SubChNo and
            // Module set. An empty allowedModel makes every present module not allowed. The
            // reduced-reader module code gets no special path here and goes through
            // ReceiveSingleChSetting when allowed.
            for (int mCh = 1; mCh <= 4 && ret; mCh++)
            {
                string chModule = "";
                string strChPath = String.Format(":channel{0}:", mCh);

                ret = comm.QueryValue(strChPath + "module?", out chModule);

                if (ret && chModule != "NOMODULE")
                {
                    bool isAllowed = false;
                    // A linear search that stops at the first match; duplicate entries in
                    // allowedModel have no effect.
                    foreach (string strAvailableModel in allowedModel)
                    {
                        if (strAvailableModel == chModule)
                        {
                            isAllowed = true;
                            break;
                        }
                    }

                    if(chModule == "M720254")
                    {
                        if (isAllowed)
                        {
                            for (int subCh = 1; subCh <= 2; subCh++)
                            {
                                OsciChannel ch = null;
                                if (ReceiveDualChSetting(mCh, subCh, out ch))
                                {
                                    Device.Channels.Add(ch);
                                }
                            }
                        }
                        else
                        {
                            // A two-sub-channel module that is not allowed still yields two
                            // entries, SubChNo 1 and 2, so the list of excluded channels lines up
                            // with what an allowed read would have produced.
                            for (int subCh = 1; subCh <= 2; subCh++)
                            {
                                OsciChannel ch = new OsciChannel();
                                ch.ChNo = mCh;
                                ch.SubChNo = subCh;
                                ch.Module = chModule;
                                Device.NotAllowedChannels.Add(ch);
                            }
                        }
                    }
                    else
                    {
                        if(isAllowed)
                        {
                            OsciChannel ch = null;
                            if (ReceiveSingleChSetting(mCh, out ch))
                            {
                                Device.Channels.Add(ch);
                            }
                        }
                        else
                        {
                            OsciChannel ch = new OsciChannel();
                            ch.ChNo = mCh;
                            ch.SubChNo = 0;
                            ch.Module = chModule;
                            Device.NotAllowedChannels.Add(ch);
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// デバイスに設定を送る
        /// </summary>
        /// <returns>成否</returns>
        public bool SendInitSetting()
        {
            // The enum name is sent as the mmode parameter. Sample mode is queried, not set, and
            // chooses the branch with the same condition as ReceiveSetting, so reading and writing
            // use matching commands for the time and rate settings.
            bool ret = comm.Send(":acquire:mmode " + Device.AcquisitionMode.ToString());

            string strSMode = "RECORDER";
            comm.QueryValue(":acquire:smode?", out strSMode);
            if (strSMode == "RECORDER" || Device.AcquisitionMode == AcquisitionModeType.RECD)
            {
                if (ret)
                {
                    // レコードモードでは、レコードを止める
                    ret = comm.Send(":acquire:rtout:Mode OFF ");
                }
                if (ret)
                {
                    // 指定の時間 レコードモードは一回収録したら止まる！！
                    TimeSpan ts = new TimeSpan(0, 0, 0, (int)Device.RecordTime, 0);
                    // RecordTime in seconds is cast to int and split into days, hours, minutes and
                    // seconds; e.g. 90061 is sent as "1,1,1,1".
                    ret = comm.Send(String.Format(":ACQuire:RECorder:TIME {0},{1},{2},{3}",
                                                            ts.Days, ts.Hours, ts.Minutes, ts.Seconds));
                }
                if (ret)
                {
                    // DL350は RECISE/FLOW は一回レコードし終わるとACQモードを TEST にする
                    // 「:STARt」コマンドで測定が始まるため、測定開始時にこの設定を変更する。    2017/12/4

                    //サンプリング間隔
                    ret = comm.Send(":ACQuire:RECorder:SINTerval " + (1.0 / Device.SampleRate).ToString(CultureInfo.InvariantCulture));
                }
            }
            else
            {
                if (ret)
                {
                    // レコードモードでは、レコードを止める
                    ret = comm.Send(":acquire:rtout:Mode OFF ");
                }
                if (ret)
                {
                    // 指定の時間 レコードモードは一回収録したら止まる！！
                    ret = comm.Send(":acquire:rlength " + Device.RecordTime.ToString());
                }
                if (ret)
                {
                    // DL350は RECISE/FLOW は一回レコードし終わるとACQモードを TEST にする
                    // 「:STARt」コマンドで測定が始まるため、測定開始時にこの設定を変更する。    2017/12/4

                    //サンプリング間隔
                    ret = comm.Send(":timebase:srate " + Device.SampleRate.ToString());
                }
            }

            // Trigger logic type and position are sent only when the sample mode is not RECORDER
            // and the measurement mode is RECS. The position is formatted with one decimal in
            // invariant culture, e.g. 10 becomes "10.0".
            if (strSMode != "RECORDER")
            {
                if (ret && Device.AcquisitionMode == AcquisitionModeType.RECS)
                {
                    ret = comm.Send(":TRIGger:TYPE " + Device.LogicType.ToString());
                }
                if (ret && Device.AcquisitionMode == AcquisitionModeType.RECS)
                {
                    ret = comm.Send(":TRIGGER:POSITION " + Device.PreTrigger.ToString("F1", CultureInfo.InvariantCulture));
                }
            }

            return ret;
        }

        /// <summary>
        /// デバイスに設定を送る
        /// </summary>
        /// <returns>成否</returns>
        public bool SendSetting()
        {
            // Device-wide settings go first, then the channels in list order; the first failing
            // channel stops the loop, and later channels are not sent.
            bool ret = SendInitSetting();
            for (int i = 0; i < Device.Channels.Count && ret; i++)
            {
                OsciChannel ch = Device.Channels[i];
                ret = SendChSetting(ch);
            }
            return ret;
        }

        public bool TestCommand(string cmd, out string buf)
        {
            // Raw command passthrough for testing. If the send fails no receive is tried and buf
            // stays empty; otherwise buf holds the reply exactly as received.
            buf = "";
            bool ret = comm.Send(cmd);
            if (ret)
            {
                ret = comm.Receive(out buf);
            }
            return ret;
        }

        public bool TestSendCommand(string cmd)
        {
            return comm.Send(cmd);
        }

        /// <summary>
        /// 機器のステータスを取得する
        /// </summary>
        /// <param name="isAcq">機器が運転中か</param>
        /// <param name="isRec">機器が記録中か</param>
        /// <returns>成否</returns>
        public bool GetDevStatus(out bool isAcq, out bool isRec)
        {
            // The :STATus:CONDition? reply is parsed as a ushort. Bit 0 (value 1) sets isAcq and
            // bit 1 (value 2) sets isRec, e.g. 3 sets both. Both stay false when the query fails.
            isAcq = false;
            isRec = false;

            bool ret = false;
            ushort status = 0;
            ret = GetDevStatusCode(out status);
            if (ret)
            {
                isAcq = ((status & 0x01) == 0x01);
                isRec = ((status & 0x02) == 0x02);
                ret = true;
            }

            return ret;
        }

        public bool StartAcq(bool isReadDevSampleRate = true)
        {
            // Stops first, waits 50 ms, then switches to freerun mode and starts; the && skips
            // :STARt when the mode command fails. Returns false when there is no connection.
            bool ret = false;
            if (comm != null)
            {
                ret = comm.Send(":STOP");
                if (ret)
                {
                    Thread.Sleep(50);
                    ret = comm.Send(":acquire:mmode freerun") &&
                          comm.Send(":STARt");
                }
            }
            return ret;
        }
        public bool StopAcq()
        {
            // After :STOP, the status condition is polled up to three times, 500 ms apart, waiting
            // for bits 0, 1 and 12 to clear; e.g. condition 4097 has bits 0 and 12 set, so the
            // loop keeps waiting. The TRIGger measurement mode is then sent whether or not the
            // bits cleared, and the return value reflects only that final send.
            bool ret = (comm != null);
            if (ret)
            {
                ret = comm.Send(":STOP");
            }
            if (ret)
            {
                // The flags start as if still busy so the first poll always runs; isCond6 holds
                // bit 12 as the code reads it.
                bool isCond6 = true;
                bool isCond0 = true;
                bool isCond1 = false;
                int stsCondition = 0;
                for (int i = 0; i < 3 && ( isCond0 || isCond6 || isCond1 ); i++)
                {
                    stsCondition = GetStatusCondition();
                    isCond0 = GetConditionBit(stsCondition, 0);
                    isCond1 = GetConditionBit(stsCondition, 1);
                    isCond6 = GetConditionBit(stsCondition, 12);
                    if (!isCond0 && !isCond6 && !isCond1)
                        break;
                    Thread.Sleep(500);
                }
                ret = comm.Send(":ACQuire:MMODE TRIGger");
            }
            return ret;
        }

        public bool StartRec()
        {
            // A single command; false when there is no open connection or the send fails.
            return ((comm != null) && comm.Send(":MRECord:STARt"));
        }

        public bool StopRec()
        {
            // A single command, the counterpart of StartRec; false without a connection.
            return ((comm != null) && comm.Send(":MRECord:STOP"));
        }

        public bool TurnLcdOn(string host)
        {
            // An open connection is reused. Otherwise a temporary connection is opened with the
            // same model check as Open, used for one command, and closed even when Open fails; the
            // local variable shadows the field, so the class connection stays null.
            if (comm != null)
            {
                return comm.Send(":SYSTem:LCD:MODE 1");
            }
            else
            {
                bool ret = false;
                TMCTLComm comm = new TMCTLComm();
                if (comm.Open(host, 8, delegate(string modelStr)
                {
                    return modelStr.StartsWith("DL350");
                }))
                {
                    ret = comm.Send(":SYSTem:LCD:MODE 1");
                }
                comm.Close();

                return ret;
            }
        }

        public bool TurnLcdOff(string host)
        {
            // Same flow as TurnLcdOn, with LCD mode 0 instead of 1.
            if (comm != null)
            {
                return comm.Send(":SYSTem:LCD:MODE 0");
            }
            else
            {
                bool ret = false;
                TMCTLComm comm = new TMCTLComm();
                if (comm.Open(host, 8, delegate(string modelStr)
                {
                    return modelStr.StartsWith("DL350");
                }))
                {
                    ret = comm.Send(":SYSTem:LCD:MODE 0");
                }
                comm.Close();
                return ret;
            }
        }

        public bool GetAcqStartTime(out DateTime startTime)
        {
            bool ret = false;
            startTime = DateTime.MinValue;
            string strStartTime = "";
            // Queried once, then again up to 20 times 100 ms apart while the reply still equals
            // the fixed string compared below, about 2 s at most. The method never returns false:
            // that reply, or an unparsable one, is replaced by the local time and a warning is
            // logged.
            comm.QueryValue(":CONTrol:FREE:STIMe?", out strStartTime);
            for (int i = 1; strStartTime == "2000,0,0,0,0,0,0,0" && i <= 20; ++i) // 1回取得失敗したらリトライ
            {
                Thread.Sleep(100);
                comm.QueryValue(":CONTrol:FREE:STIMe?", out strStartTime);
            }

            if(strStartTime == "2000,0,0,0,0,0,0,0")
            {
                startTime = DateTime.Now;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "Can not get AcqStartTime!");
                ret = true;
            }
            else
            {
                // An eight-field reply loses its last field, and the seventh field is left-padded
                // to six digits so "ffffff" reads it as millionths of a second; e.g. "1234"
                // becomes "001234", which is 0.001234 s. The null provider makes TryParseExact use
                // the current culture.
                List<string> buf = strStartTime.Split(',').ToList();
                if (buf.Count == 8)
                {
                    buf.RemoveAt(buf.Count - 1);
                }
                if (buf.Count >= 7)
                {
                    string str = buf[6].PadLeft(6, '0');
                    buf[6] = str;
                }
                ret = DateTime.TryParseExact(string.Join(",", buf.ToArray()), "yyyy,M,d,H,m,s,ffffff",
                                    null, System.Globalization.DateTimeStyles.None, out startTime);
                if (!ret)
                {
                    startTime = DateTime.Now;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "AcqStartTime is not valid!");
                    ret = true;
                }
            }

            return ret;
        }

        public bool ExecLatch()
        {
            // One command; the resulting latch count is read afterwards with GetLatchCount.
            return comm.Send(":CONTrol:FREE:LATCh");
        }

        public long GetFileDataNum()
        {
            return 0;
        }

        public bool GetLatchCount(out long count, out bool reachEnd)
        {
            // reachEnd is always reported false here; count comes from the LCOunt? reply parsed by
            // long.TryParse.
            count = 0;
            reachEnd = false;

            return comm.QueryValue(":CONTrol:FREE:LCOunt?", long.TryParse, ref count);
        }

        public bool GetRawData(int chNo, int subChNo, int sampleRateRatio, long lastLatchCount, long latchCount, ref byte[] data, ref long dataCount)
        {
            bool ret = false;

            // The channel parameter is "ch,sub" for sub-channels and just "ch" otherwise, e.g.
            // "3,2" or "3". Only 16-bit channels are fetched; any other bit width returns false
            // and leaves data and dataCount unchanged.
            string strChNo = MakeChNoParam(chNo, subChNo);
            long byteSize = 0;
            ret = comm.QueryValue(String.Format(":DATa:BITs? {0}", strChNo), long.TryParse, ref byteSize);
            if (ret && byteSize == 16)
            {
                // Both latch counts are divided by the ratio before subtracting, so start and
                // count are in decimated samples: last 400, latch 1000, ratio 10 give start 40 and
                // count 60. Last 405 with latch 1009 gives the same 40 and 60. A ratio of 0 throws
                // DivideByZeroException.
                dataCount = (latchCount / sampleRateRatio) - (lastLatchCount / sampleRateRatio);
                // "start point, 範囲, Channel, SubChannel"
                const int MAX_PARTIAL_DATA_SIZE = 100 * 1024;
                ret = comm.Send(String.Format(":DATa:FRAW? {0}, {1}, {2}",
                                       (lastLatchCount / sampleRateRatio), dataCount, strChNo));
                if (ret)
                {
                    // The block reply replaces data; the size argument is 2 × 100 KiB, which is
                    // 204800.
                    ret = comm.ReceiveBlockData(out data, 1, 2 * MAX_PARTIAL_DATA_SIZE, false);
                }
            }

            return ret;
        }

        public bool SetupMode()
        {
            // Stops the instrument, forces the RECORDER sample mode and real-time out OFF, then
            // makes sure the recorder time is at least a minimum derived from the sample interval.
            bool ret = false;
            if (comm != null)
            {
                ret = comm.Send(":STOP");
                if (ret)
                {
                    ret = comm.Send(":acquire:smode RECORDER");
                }
                if (ret)
                {
                    ret = comm.Send(":ACQUIRE:RTOUT:MODE OFF");
                }
                double interval = 1;
                long srate = 1; // 0割対策
                // srate is clamped to at least 1 so the division below cannot be by zero. If the
                // interval query fails, srate stays 1 and ret is not changed.
                if(ret && comm.QueryValue(":ACQuire:RECorder:SINTerval?", ParseInvariant, ref interval))
                {
                    srate = Math.Max(1, (long)Math.Round(1 / interval));
                }
                // This is long division before widening to double, then a floor of 100 seconds:
                // srate 100000 gives 10, raised to 100; srate 1000 gives 1000; srate 1 gives
                // 1000000.
                double minSec = 1000000 / srate; // 5(レコード処理が遅いPCだからなのか、 「*Wai;」で「Send Receive」ができていないため 最低これだけ持たせて Close する 2017/12/8) 
                if( minSec < 100)
                {
                    minSec = 100;
                }
                string strRTime = "";
                // The recorder time is only lengthened, never shortened. E.g. with minSec 1000 and
                // a current "0,0,5,0" (300 s), the code sends "0,0,16,40"; a reply without four
                // fields sends nothing.
                if (ret && comm.QueryValue(":ACQuire:RECorder:TIME?", out strRTime))
                {
                    string[] buf = strRTime.Split(',');
                    if (buf.Length == 4)
                    {
                        int day = int.Parse(buf[0]);
                        int hour = int.Parse(buf[1]);
                        int min = int.Parse(buf[2]);
                        int sec = int.Parse(buf[3]);
                        TimeSpan ts = new TimeSpan(day, hour, min, sec);
                        if(ts.TotalSeconds < minSec)
                        {
                            ts = new TimeSpan(0, 0, (int)Math.Ceiling(minSec));
                            ret = comm.Send(String.Format(":ACQuire:RECorder:TIME {0},{1},{2},{3}",
                                ts.Days, ts.Hours, ts.Minutes, ts.Seconds));
                        }
                    }
                }
                else
                {
                    ret = false;
                }
            }

            return ret;
        }

        /// <summary>
        /// 範囲(mV/div, 各ch)を指定の値にする
        /// </summary>
        /// <param name="newRanges"></param>
        /// <returns></returns>
        public bool SetRange(List<OsciChannel> newRanges)
        {
            // Always uses the sub-channel path. For each channel, vdiv is sent when the divisor is
            // positive, then a symmetric scale of ±10 divisions, multiplied by A in AB mode. E.g.
            // Range 5000 gives "vdiv 0.500" and "scale -5.000,5.000", and A = 2 gives ±10.000. The
            // result is that of the last send; an empty list returns false.
            bool ret = false;
            foreach (OsciChannel ch in newRanges)
            {
                string strChNo = String.Format(":channel{0}:schannel{1}:", ch.ChNo, ch.SubChNo);
                double div = CalcDiv(ch.Range);
                if (div > 0)
                {
                    ret = comm.Send(strChNo + "vdiv " + div.ToString("F3", CultureInfo.InvariantCulture));
                }

                if (ret)
                {
                    double range = div * 10;
                    if (ch.ABModeOn)
                    {
                        range = range * ch.A;
                    }
                    ret = comm.Send(strChNo + "scale -" + range.ToString("F3", CultureInfo.InvariantCulture) + "," + range.ToString("F3", CultureInfo.InvariantCulture));
                }
            }

            return ret;
        }

        /// <summary>
        /// 機器のステータスを取得する
        /// </summary>
        /// <returns>ステータスCondition</returns>
        public int GetStatusCondition()
        {
            // The query's success flag is discarded. sts starts at 0, so callers cannot tell a
            // failed query from a genuine reply of 0.
            int sts = 0;
            comm.QueryValue(":Status:condition?", int.TryParse, ref sts);
            return sts;
        }

        /// <summary>
        /// 機器が運転中かどうかを取得する
        /// </summary>
        /// <returns>運転中かどうか</returns>
        public bool IsRunning()
        {
            // Running means bits 12 and 0 are both set: 4097 is true, while 4096 or 1 alone are
            // false.
            bool isRunning = false;
            int sts = GetStatusCondition();

            if (GetConditionBit(sts, 12) && GetConditionBit(sts, 0))
            {
                isRunning = true;
            }
            return isRunning;
        }
        #endregion

        private bool GetConditionBit(int condition, int i)
        {
            // The mask is 2^i, e.g. i = 12 gives 4096; the result is true only when that bit is
            // set in condition.
            int pow = (int)(Math.Pow(2, i));
            return ((condition & pow) == pow);
        }


        /// <summary>
        /// キャリブレーションのためのコマンドをデバイスへ送る
        /// </summary>
        /// <param name="calibComm">コマンド送信対象の通信オブジェクト</param>
        /// <param name="chIndex">Index (0-7)</param>
        /// <param name="func">プロパティ</param>
        /// <param name="value">値</param>
        /// <returns>成否</returns>
        public bool SendChCmd(TMCTLComm calibComm, int chIndex, CalibProperty func, string value)
        {
            // chIndex maps to a slot and sub-channel as chIndex/2+1 and chIndex%2+1: 0 is 1/1, 1
            // is 1/2 and 5 is 3/2. The sub-channel path is always used, and commands go through
            // calibComm rather than the class connection. An unrecognised func sends nothing and
            // returns true.
            bool ret = true;

            int mCh = chIndex / 2 + 1;
            int subCh = chIndex % 2 + 1;
            string strChNo = String.Format(":channel{0}:schannel{1}:", mCh, subCh);

            if (func == CalibProperty.Range)
            {
                // The value is read as an invariant double, multiplied by 1000 into a range code,
                // then CalcDiv divides by 10000: "0.5" gives code 500, vdiv 0.050 and scale
                // ±0.500. The result of the vdiv send is overwritten by the scale send.
                RangeType range = (RangeType)(Convert.ToInt32(Convert.ToDouble(value, CultureInfo.InvariantCulture) * 1000));
                double div = CalcDiv(range);
                if (div > 0)
                {
                    ret = calibComm.Send(strChNo + "vdiv " + div.ToString("F3", CultureInfo.InvariantCulture));

                    double big = div * 10;
                    ret = calibComm.Send(strChNo + "scale -" + big.ToString("F3", CultureInfo.InvariantCulture) + "," + big.ToString("F3", CultureInfo.InvariantCulture));
                }
            }
            else if (func == CalibProperty.Direct)
            {
                Int32 tempValue = 0;

                //供試値を渡す場合、値は以下の方法で取得
                string strValue = value.Replace("EXT", "");
                if (strValue.Substring(strValue.Length - 2, 1) == "m")
                {
                    tempValue = Convert.ToInt32(strValue.Substring(0, strValue.Length - 2));
                }
                else
                {
                    tempValue = Convert.ToInt32(strValue.Substring(0, strValue.Length - 1)) * 1000;
                }

                RangeType range = (RangeType)(tempValue);
                //デバイスに転送
                double div = CalcDiv(range);
                if (div > 0)
                {
                    ret = calibComm.Send(strChNo + "vdiv " + div.ToString("F3", CultureInfo.InvariantCulture));

                    double big = div * 10;
                    ret = calibComm.Send(strChNo + "scale -" + big.ToString("F3", CultureInfo.InvariantCulture) + "," + big.ToString("F3", CultureInfo.InvariantCulture));
                }
            }
            else if (func == CalibProperty.LogicABGain)
            {
                // A gain of exactly 1000 turns linear scaling off, and any other gain selects AXB.
                // AValue = 1000/gain is sent in both cases: 500 gives 2 and 1000 gives 1.
                double gain = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                if (gain == 1000)
                {
                    ret = calibComm.Send(strChNo + "LScale:MODE OFF");
                }
                else
                {
                    ret = calibComm.Send(strChNo + "LScale:MODE AXB");
                }

                if (ret)
                {
                    ret = calibComm.Send(strChNo + "LScale:AValue " + (1000.0 / gain).ToString(CultureInfo.InvariantCulture));
                }
            }

            return ret;
        }

        /// <summary>
        /// キャリブレーション：コマンドリストを設定する
        /// </summary>
        /// <param name="host">ホスト</param>
        /// <param name="cmdList">コマンドリスト</param>
        /// <returns></returns>
        public bool SendCmdList(string host, List<CalibChannelSet> cmdList)
        {
            TMCTLComm calibComm = null;
            // With an open class connection, it is used and left open. Otherwise a temporary
            // connection is opened and closed, and Close runs even when Open failed. Commands are
            // sent in list order; after the first failure the rest are skipped. An empty list
            // returns true with an open connection, or the Open result otherwise.
            bool ret = (comm != null);
            if (ret)
            {
                for (int i = 0; i < cmdList.Count; i++)
                {
                    if (ret)
                    {
                        ret = SendChCmd(comm, cmdList[i].ChIndex, cmdList[i].CmdType, cmdList[i].Value);
                    }
                }
            }
            else
            {
                calibComm = new TMCTLComm();
                ret = calibComm.Open(host, 8, delegate(string modelStr)
                {
                    return modelStr.StartsWith("DL350");
                });

                if (ret)
                {
                    for (int i = 0; i < cmdList.Count; i++)
                    {
                        if (ret)
                        {
                            ret = SendChCmd(calibComm, cmdList[i].ChIndex, cmdList[i].CmdType, cmdList[i].Value);
                        }
                    }
                }
                calibComm.Close();
            }
            return ret;
        }

        public void SetAnalyzedDataNo(long dataNo)
        {
        }

        private bool ReceiveSingleChSetting(int chNo, out OsciChannel ch)
        {
            // ch is created first so the out value is always set; callers drop it when false is
            // returned. The label query's result is overwritten by the module query, so a failed
            // label query does not stop the read.
            ch = new OsciChannel();
            ch.ChNo = chNo;
            ch.SubChNo = 0;
            string buf = "";
            string strMAIN = String.Format(":channel{0}:", ch.ChNo);

            bool ret = comm.QueryValue(strMAIN + "label?", out buf);
            if (ret)
            {
                ch.ChLabel = TMCTLComm.ExtractString(buf);
            }
            ret = comm.QueryValue(strMAIN + "module?", out buf);
            if (ret)
            {
                ch.Module = buf;
            }

            if (ret)
            {
                int onoff = 1;
                ret = comm.QueryValue(strMAIN + "display?", int.TryParse, ref onoff);
                if (ret)
                {
                    ch.Visible = (onoff == 1) ? true : false;
                }
            }
            if (ret)
            {
                CouplingMode coupling = CouplingMode.DC;
                ret = comm.QueryValue(strMAIN + "coupling?", Enum.TryParse<CouplingMode>, ref coupling);

                if (ret)
                {
                    ch.Coupling = coupling;
                }
            }

            if (ret)
            {
                // The probe is queried only for these two module codes; for other modules Probe
                // keeps its OsciChannel default.
                if (ch.Module == "M701260" || ch.Module == "M701250")
                {
                    ret = comm.QueryValue(strMAIN + "probe?", out buf);
                    if (ret)
                    {
                        ch.Probe = ConvertParamToProbe(buf);
                    }
                }
            }
            if (ret)
            {
                string str = "FULL";
                // The bandwidth reply is converted by CalcBWidth, e.g. "FULL" gives 0.
                ret = comm.QueryValue(strMAIN + "BWIDTH?", out str);
                if (ret)
                {
                    ch.BWidth = CalcBWidth(str);
                }
            }
            if (ret)
            {
                double div = 1;
                // vdiv is stored as a range code through CalcRange, e.g. 0.5 gives 5000.
                ret = comm.QueryValue(strMAIN + "vdiv?", ParseInvariant, ref div);
                if (ret)
                {
                    ch.Range = CalcRange(div);
                }
            }
            if (ret)
            {
                string abModeStr = "OFF";
                // The A, B and unit queries below run only when the mode reply is exactly "AXB";
                // otherwise those fields keep their defaults.
                ret = comm.QueryValue(strMAIN + "LScale:MODE?", out abModeStr);
                if (ret)
                {
                    ch.ABModeOn = (abModeStr == "AXB") ? true : false;
                }
            }
            if (ret && ch.ABModeOn)
            {
                double a = 1;
                ret = comm.QueryValue(strMAIN + "LScale:AValue?", ParseInvariant, ref a);
                if (ret)
                {
                    ch.A = a;
                }
            }
            if (ret && ch.ABModeOn)
            {
                double b = 1;
                ret = comm.QueryValue(strMAIN + "LScale:BValue?", ParseInvariant, ref b);
                if (ret)
                {
                    ch.B = b;
                }
            }
            if (ret && ch.ABModeOn)
            {
                string unit = "";
                ret = comm.QueryValue(strMAIN + "LScale:Unit?", out unit);
                // The first and last characters are stripped, which removes the quotes that
                // SendChSetting writes around Unit, e.g. "\"mV\"" becomes mV; a reply of two
                // characters or fewer leaves Unit unchanged.
                if (ret && unit.Length > 2)
                {
                    ch.Unit = unit.Substring(1, unit.Length - 2);
                }
            }
            if (ret)
            {
                double scale = 1;
                // Monitor gain and offset use the channel-level MONITOR path, not the :channelN:
                // path used above.
                ret = comm.QueryValue(String.Format(":MONITOR:GAIN:CHANNEL{0}?", ch.ChNo), ParseInvariant, ref scale);
                if (ret)
                {
                    ch.Scale = scale;
                }
            }
            if (ret)
            {
                double offset = 0;
                ret = comm.QueryValue(String.Format(":MONITOR:OFFSET:CHANNEL{0}?", ch.ChNo), ParseInvariant, ref offset);
                if (ret)
                {
                    ch.Offset = offset;
                }
            }

            // Trigger settings are read only in RECS mode. LogicType is device-wide, so every
            // channel read rewrites Device.LogicType with the same reply.
            if (ret && Device.AcquisitionMode == AcquisitionModeType.RECS)
            {
                MultiLogicType logic = MultiLogicType.OR;
                ret = comm.QueryValue(":TRIGger:TYPE?", Enum.TryParse<MultiLogicType>, ref logic);
                if (ret)
                {
                    Device.LogicType = logic;
                }
            }
            if (ret && Device.AcquisitionMode == AcquisitionModeType.RECS)
            {
                OrTriggerType eocTrigger = OrTriggerType.OFF;
                // The channel path is appended to the OR trigger prefix, e.g.
                // ":TRIGGER:OR:channel2:condition?"; the AND query below is built the same way.
                ret = comm.QueryValue(":TRIGGER:OR" + strMAIN + "condition?", Enum.TryParse<OrTriggerType>, ref eocTrigger);
                if (ret)
                {
                    ch.OrTrigger = eocTrigger;
                }
            }
            if (ret && Device.AcquisitionMode == AcquisitionModeType.RECS)
            {
                AndTriggerType eoaTrigger = AndTriggerType.OFF;
                ret = comm.QueryValue(":TRIGGER:AND" + strMAIN + "condition?", Enum.TryParse<AndTriggerType>, ref eoaTrigger);
                if (ret)
                {
                    ch.AndTrigger = eoaTrigger;
                }
            }
            if (ret && Device.AcquisitionMode == AcquisitionModeType.RECS)
            {
                double trigLevel = 0;
                ret = comm.QueryValue(":TRIGger:source" + strMAIN + "level?", ParseInvariant, ref trigLevel);
                if (ret)
                {
                    ch.TriggerLevel = trigLevel; //0.001 Vfsが単位 EX. 1Vf.s => 1000表示
                }
            }
            if (ret && Device.AcquisitionMode == AcquisitionModeType.RECS)
            {
                double window = 0;
                ret = comm.QueryValue(":TRIGger:source" + strMAIN + "width?", ParseInvariant, ref window);
                if (ret)
                {
                    ch.TriggerWin = window; //0.01 divが単位 EX. 2.5div => 250表示
                }
            }
            return ret;
        }

        private bool ReceiveDualChSetting(int mainChNo, int subChNo, out OsciChannel ch)
        {
            // Module is read from the slot path and every other setting from the sub-channel path;
            // a failed module query skips all the rest.
            ch = new OsciChannel();
            ch.ChNo = mainChNo;
            ch.SubChNo = subChNo;
            string buf = "";
            string strMAIN = String.Format(":channel{0}:", ch.ChNo);
            string strSUBCH = String.Format(":channel{0}:schannel{1}:", ch.ChNo, ch.SubChNo);

            bool ret = comm.QueryValue(strMAIN + "module?", out buf);
            if (ret)
            {
                ch.Module = buf;
            }

            if (ret)
            {
                ret = comm.QueryValue(strSUBCH + "label?", out buf);
                if (ret)
                {
                    ch.ChLabel = TMCTLComm.ExtractString(buf);
                }
                if (ret)
                {
                    int onoff = 1;
                    ret = comm.QueryValue(strSUBCH + "display?", int.TryParse, ref onoff);
                    if (ret)
                    {
                        ch.Visible = (onoff == 1) ? true : false;
                    }
                }

                if (ret)
                {
                    CouplingMode coupling = CouplingMode.DC;
                    ret = comm.QueryValue(strSUBCH + "coupling?", Enum.TryParse<CouplingMode>, ref coupling);

                    if (ret)
                    {
                        ch.Coupling = coupling;
                    }
                }

                // The probe is queried only for the two-sub-channel module code.
                if (ret && ch.Module == "M720254")
                {
                    ret = comm.QueryValue(strSUBCH + "probe?", out buf);
                    if (ret)
                    {
                        ch.Probe = ConvertParamToProbe(buf);
                    }
                }
                if (ret)
                {
                    string str = "FULL";
                    ret = comm.QueryValue(strSUBCH + "BWIDTH?", out str);
                    if (ret)
                    {
                        ch.BWidth = CalcBWidth(str);
                    }
                }
                if (ret)
                {
                    double div = 1;
                    ret = comm.QueryValue(strSUBCH + "vdiv?", ParseInvariant, ref div);
                    if (ret)
                    {
                        ch.Range = CalcRange(div);
                    }
                }
                if (ret)
                {
                    string abModeStr = "OFF";
                    ret = comm.QueryValue(strSUBCH + "LScale:MODE?", out abModeStr);
                    if (ret)
                    {
                        ch.ABModeOn = (abModeStr == "AXB") ? true : false;
                    }
                }
                if (ret && ch.ABModeOn)
                {
                    double a = 1;
                    ret = comm.QueryValue(strSUBCH + "LScale:AValue?", ParseInvariant, ref a);
                    if (ret)
                    {
                        ch.A = a;
                    }
                }
                if (ret && ch.ABModeOn)
                {
                    double b = 1;
                    ret = comm.QueryValue(strSUBCH + "LScale:BValue?", ParseInvariant, ref b);
                    if (ret)
                    {
                        ch.B = b;
                    }
                }
                if (ret && ch.ABModeOn)
                {
                    string unit = "";
                    ret = comm.QueryValue(strSUBCH + "LScale:Unit?", out unit);
                    if (ret && unit.Length > 2)
                    {
                        ch.Unit = unit.Substring(1, unit.Length - 2);
                    }
                }
                if (ret)
                {
                    double scale = 1;
                    // Monitor gain and offset add a SCHANNEL segment, e.g.
                    // ":MONITOR:GAIN:CHANNEL3:SCHANNEL2?".
                    ret = comm.QueryValue(String.Format(":MONITOR:GAIN:CHANNEL{0}:SCHANNEL{1}?", mainChNo, subChNo), ParseInvariant, ref scale);
                    if (ret)
                    {
                        ch.Scale = scale;
                    }
                }
                if (ret)
                {
                    double offset = 0;
                    ret = comm.QueryValue(String.Format(":MONITOR:OFFSET:CHANNEL{0}:SCHANNEL{1}?", mainChNo, subChNo), ParseInvariant, ref offset);
                    if (ret)
                    {
                        ch.Offset = offset;
                    }
                }

                if (ret && Device.AcquisitionMode == AcquisitionModeType.RECS)
                {
                    MultiLogicType logic = MultiLogicType.OR;
                    ret = comm.QueryValue(":TRIGger:TYPE?", Enum.TryParse<MultiLogicType>, ref logic);
                    if (ret)
                    {
                        Device.LogicType = logic;
                    }
                }
                if (ret && Device.AcquisitionMode == AcquisitionModeType.RECS)
                {
                    OrTriggerType eocTrigger = OrTriggerType.OFF;
                    ret = comm.QueryValue(":TRIGGER:OR" + strSUBCH + "condition?", Enum.TryParse<OrTriggerType>, ref eocTrigger);
                    if (ret)
                    {
                        ch.OrTrigger = eocTrigger;
                    }
                }
                if (ret && Device.AcquisitionMode == AcquisitionModeType.RECS)
                {
                    AndTriggerType eoaTrigger = AndTriggerType.OFF;
                    ret = comm.QueryValue(":TRIGGER:AND" + strSUBCH + "condition?", Enum.TryParse<AndTriggerType>, ref eoaTrigger);
                    if (ret)
                    {
                        ch.AndTrigger = eoaTrigger;
                    }
                }
                if (ret && Device.AcquisitionMode == AcquisitionModeType.RECS)
                {
                    double trigLevel = 0;
                    // The level is stored as returned; the unit is the one given in the existing
                    // comment.
                    ret = comm.QueryValue(":TRIGger:source" + strSUBCH + "level?", ParseInvariant, ref trigLevel);
                    if (ret)
                    {
                        ch.TriggerLevel = trigLevel; //0.001 Vfsが単位 EX. 1Vf.s => 1000表示
                    }
                }
                if (ret && Device.AcquisitionMode == AcquisitionModeType.RECS)
                {
                    double window = 0;
                    ret = comm.QueryValue(":TRIGger:source" + strSUBCH + "width?", ParseInvariant, ref window);
                    if (ret)
                    {
                        ch.TriggerWin = window; //0.01 divが単位 EX. 2.5div => 250表示
                    }
                }
            }

            return ret;
        }

        private bool ReceiveM701275ChSetting(int chNo, out OsciChannel ch)
        {
            // Reads only label, module, display, coupling and monitor gain/offset. Range,
            // bandwidth, probe, AB scaling and trigger fields keep their OsciChannel defaults, and
            // SendChSetting later writes those defaults back for this channel.
            ch = new OsciChannel();
            ch.ChNo = chNo;
            ch.SubChNo = 0;
            string buf = "";
            string strMAIN = String.Format(":channel{0}:", ch.ChNo);

            bool ret = comm.QueryValue(strMAIN + "label?", out buf);
            if (ret)
            {
                ch.ChLabel = TMCTLComm.ExtractString(buf);
            }
            ret = comm.QueryValue(strMAIN + "module?", out buf);
            if (ret)
            {
                ch.Module = buf;
            }

            if (ret)
            {
                int onoff = 1;
                ret = comm.QueryValue(strMAIN + "display?", int.TryParse, ref onoff);
                if (ret)
                {
                    ch.Visible = (onoff == 1) ? true : false;
                }
            }
            if (ret)
            {
                CouplingMode coupling = CouplingMode.DC;
                ret = comm.QueryValue(strMAIN + "coupling?", Enum.TryParse<CouplingMode>, ref coupling);

                if (ret)
                {
                    ch.Coupling = coupling;
                }
            }
            if (ret)
            {
                double scale = 1;
                ret = comm.QueryValue(String.Format(":MONITOR:GAIN:CHANNEL{0}?", ch.ChNo), ParseInvariant, ref scale);
                if (ret)
                {
                    ch.Scale = scale;
                }
            }
            if (ret)
            {
                double offset = 0;
                ret = comm.QueryValue(String.Format(":MONITOR:OFFSET:CHANNEL{0}?", ch.ChNo), ParseInvariant, ref offset);
                if (ret)
                {
                    ch.Offset = offset;
                }
            }

            return ret;
        }

        private bool SendChSetting(OsciChannel ch)
        {
            // Writes settings in the order the readers read them, with each step only after the
            // previous one succeeded. The path has a sub-channel segment when SubChNo > 0, e.g.
            // ":channel1:schannel2:".
            string strChNo;
            if (ch.SubChNo > 0)
            {
                strChNo = String.Format(":channel{0}:schannel{1}:", ch.ChNo, ch.SubChNo);
            }
            else
            {
                strChNo = String.Format(":channel{0}:", ch.ChNo);
            }
            bool ret = true;
            if (ret)
            {
                // MakeParamString formats the label for the label command.
                ret = comm.Send(strChNo + "label " + TMCTLComm.MakeParamString(ch.ChLabel));
            }
            if (ret)
            {
                int onoff = (ch.Visible) ? 1 : 0;
                ret = comm.Send(strChNo + "display " + onoff.ToString());
            }
            if (ret)
            {
                ret = comm.Send(strChNo + "coupling " + ch.Coupling.ToString());
            }
            if (ret)
            {
                // The DOCancel mode-off command is sent only for these two module codes and only
                // when DOCancel is set; otherwise nothing about DOCancel is sent.
                if (ch.Module == "M720254" ||
                    ch.Module == "M701250")
                {
                    if (ch.DOCancel)
                    {
                        ret = comm.Send(strChNo + "DOCancel:MODE off");
                    }
                }
            }
            if (ret)
            {
                // The bandwidth goes back through CMakeBWidth, the counterpart of the CalcBWidth
                // conversion done when reading.
                ret = comm.Send(strChNo + "BWIDTH " + CMakeBWidth(ch.BWidth));
            }
            if (ret)
            {
                // The probe is written for three module codes, one more than the single-channel
                // reader queries.
                if (ch.Module == "M720254" || ch.Module == "M701260" || ch.Module == "M701250")
                {
                    string param = ConvertProbeToParam(ch.Probe);
                    ret = comm.Send(strChNo + "probe " + param);
                }
            }
            if (ret)
            {
                // vdiv and scale are computed as in SetRange; a range code of 0 or less skips
                // both, and the vdiv send result is overwritten by the scale send.
                double div = CalcDiv(ch.Range);
                if (div > 0)
                {
                    ret = comm.Send(strChNo + "vdiv " + div.ToString("F3", CultureInfo.InvariantCulture));
                    double range = div * 10;
                    if (ch.ABModeOn)
                    {
                        range = range * ch.A;
                    }
                    ret = comm.Send(strChNo + "scale -" + range.ToString("F3", CultureInfo.InvariantCulture) + "," + range.ToString("F3", CultureInfo.InvariantCulture));
                }
            }

            if (ret)
            {
                // The LScale mode is always sent. A and B go with three decimals in invariant
                // culture, e.g. 2 becomes "2.000", and the unit is sent in double quotes.
                if (ch.ABModeOn)
                {
                    ret = comm.Send(strChNo + "LScale:MODE AXB");
                }
                else
                {
                    ret = comm.Send(strChNo + "LScale:MODE OFF");
                }
            }
            if (ret && ch.ABModeOn)
            {
                ret = comm.Send(strChNo + "LScale:AValue " + ch.A.ToString("F3", CultureInfo.InvariantCulture));
            }
            if (ret && ch.ABModeOn)
            {
                ret = comm.Send(strChNo + "LScale:BValue " + ch.B.ToString("F3", CultureInfo.InvariantCulture));
            }
            if (ret && ch.ABModeOn)
            {
                ret = comm.Send(strChNo + "LScale:Unit \"" + ch.Unit + "\"");
            }
            // Trigger conditions, level and width are sent only in RECS mode, using
            // invariant-culture default formatting so '.' is always the decimal separator.
            if (ret && Device.AcquisitionMode == AcquisitionModeType.RECS)
            {
                ret = comm.Send(":TRIGGER:OR" + strChNo + "condition " + ch.OrTrigger.ToString());
            }
            if (ret && Device.AcquisitionMode == AcquisitionModeType.RECS)
            {
                ret = comm.Send(":TRIGGER:AND" + strChNo + "condition " + ch.AndTrigger.ToString());
            }
            if (ret && Device.AcquisitionMode == AcquisitionModeType.RECS)
            {
                ret = comm.Send(":TRIGger:source" + strChNo + "level " + ch.TriggerLevel.ToString(CultureInfo.InvariantCulture));
            }
            if (ret && Device.AcquisitionMode == AcquisitionModeType.RECS)
            {
                ret = comm.Send(":TRIGger:source" + strChNo + "width " + ch.TriggerWin.ToString(CultureInfo.InvariantCulture));
            }
            return ret;
        }

        private static string ConvertProbeToParam(ProbeType probe)
        {
            // A positive enum value is sent as its number. AX1 and AX10 become "C1" and "C10", and
            // every other non-positive value becomes "C100".
            string retStr = "";
            if (probe > 0)
            {
                retStr = ((int)probe).ToString(); ;
            }
            else if (probe == ProbeType.AX1)
            {
                retStr = "C1";
            }
            else if (probe == ProbeType.AX10)
            {
                retStr = "C10";
            }
            else
            {
                retStr = "C100";
            }
            return retStr;
        }

        private static ProbeType ConvertParamToProbe(string param)
        {
            // A "C" prefix negates the number: "C10" gives -10 and "10" gives 10. An unparsable
            // string gives 0, and an empty string also gives 0.
            int retInt = 0;
            if (param.StartsWith("C"))
            {
                if (int.TryParse(param.Substring(1, param.Length - 1), out retInt))
                {
                    retInt *= -1;
                }
            }
            else
            {
                int.TryParse(param, out retInt);
            }
            return (ProbeType)retInt;
        }

        private bool CheckTriggerSettingReady()
        {
            // Returns true as soon as one channel has a non-OFF condition for the current logic
            // type, OR or AND; an empty channel list gives false.
            bool ret = false;
            for (int i = 0; i < Device.Channels.Count && (!ret); i++)
            {
                if (Device.LogicType == MultiLogicType.OR)
                {
                    ret = (Device.Channels[i].OrTrigger != OrTriggerType.OFF);
                }
                else
                {
                    ret = (Device.Channels[i].AndTrigger != AndTriggerType.OFF);
                }
            }
            return ret;
        }

        private bool GetDevStatusCode(out ushort statusCondCode)
        {
            statusCondCode = 0;

            // The reply is parsed as a ushort, so any reply outside 0 to 65535 makes the query
            // fail.
            return comm.QueryValue(":STATus:CONDition?", ushort.TryParse, ref statusCondCode);
        }

        private RangeType CalcRange(double div)
        {
            // The divisor is multiplied by 10000 and truncated: 0.5 gives 5000 and 0.00123 gives
            // 12.
            return (RangeType)((int)(div * 10000));
        }

        private double CalcDiv(RangeType range)
        {
            // The inverse of CalcRange: 5000 gives 0.5. Callers treat a result of 0 or less as
            // "send nothing".
            return (int)range / 10000.0;
        }

        private string MakeChNoParam(int chNo, int subChNo)
        {
            string ret = "";
            if (subChNo > 0)
            {
                ret = String.Format("{0},{1}", chNo, subChNo);
            }
            else
            {
                ret = chNo.ToString();
            }
            return ret;
        }

        private int CalcBWidth(string strBWidth)
        {
            // "FULL" maps to 0, "AUTO" to -1, and any other reply is an invariant number
            // multiplied by 1000 and truncated: "500" gives 500000 and "0.5" gives 500. A
            // non-numeric reply throws FormatException.
            int retBWidth = 0;
            if (strBWidth == "FULL")
            {
                retBWidth = 0;
            }
            else if (strBWidth == "AUTO")
            {
                retBWidth = -1;
            }
            else
            {
                retBWidth = (int)(Convert.ToDouble(strBWidth, CultureInfo.InvariantCulture) * 1000);
            }
            return retBWidth;
        }

        
        private string CMakeBWidth(int BWidth)
        {
            // 0 is sent as "FULL". 0xf4240 is 1000000 and 0x3b9aca00 is 1000000000. Below the
            // first, the value is divided by 1000 with "Hz" (500000 gives "500Hz"); up to the
            // second, by 1000000 with "kHz" (2000000 gives "2kHz"); otherwise by 1000000000 with
            // "MHz".
            string val = "FULL";
            if (BWidth == 0)
            {
                val = "FULL";
            }
            else
            {
                int value = BWidth;
                double num2 = 0.0;
                string str2 = "Hz";

                if (value < 0xf4240)
                {
                    num2 = ((double)value) / 1000.0;
                    str2 = "Hz";
                }
                else if ((value >= 0xf4240) && (value < 0x3b9aca00))
                {
                    num2 = value / 1000000.0;
                    str2 = "kHz";
                }
                else if (value >= 0x3b9aca00)
                {
                    num2 = value / 1000000000.0;
                    str2 = "MHz";
                }
                val = num2.ToString(CultureInfo.InvariantCulture) + str2;
            }
            return val;
        }
    }
}
