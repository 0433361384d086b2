/*
 * Drives one measuring instrument through a TMCTLComm session by sending text commands and parsing
 * the replies, and keeps a copy of the instrument's state in the Device object. Open creates the
 * session and reads the identity. ReceiveSetting fills Device and its channel list from queries,
 * and SendSetting writes them back through SendInitSetting and SendChSetting. ExecLatch,
 * GetLatchCount and GetRawData handle latch counts and block transfers, and the status methods
 * decode bits of the condition register. Most methods use the shared comm field and so need a
 * successful Open first; the LCD and calibration-list methods open a short-lived session of their
 * own when comm is null.
 */
namespace MelviRix.Osci
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using MelviRix.TMCTL;
    using static MelviRix.Osci.InvariantNumber;

    /// <summary>
    /// Holds one session in comm and the settings in Device. Every channel command starts with a
    /// prefix chosen by whether SubChNo is positive: ':channel3:' for a plain channel, or
    /// ':channel3:schannel1:' for a sub-channel.
    /// </summary>
    public class DL850Comm : IOsciDeviceComm
    {
        /// <summary>
        /// ReceiveSetting fills this and SendSetting sends it back. The constructor gives it
        /// defaults, and those stand until the first successful ReceiveSetting.
        /// </summary>
        public OsciDevice Device { get; set; }
        /// <summary>
        /// Null until Open and again after Close. Methods that test it return false when it is
        /// null; the rest call it directly and so must not run before Open.
        /// </summary>
        private TMCTLComm comm;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public DL850Comm()
        {
            this.comm = null;
            // SampleRate 100000, PreTrigger 10, OR logic and the RecordTime constant cast to long
            // are only starting values. Channels starts empty, so a SendSetting on a fresh object
            // sends only the global settings.
            this.Device = new OsciDevice();
            this.Device.SampleRate = 100000;        // 100kHz
            this.Device.RecordTime = (long)CommonDevParams.RecordTime850;
            this.Device.PreTrigger = 10;
            this.Device.LogicType = MultiLogicType.OR;
            this.Device.Channels = new List<OsciChannel>();
        }

        /// <summary>
        /// オープン
        /// </summary>
        /// <param name="host"></param>
        /// <returns></returns>
        public bool Open(string host)
        {
            // オープン
            comm = new TMCTLComm();

            // 機種確認
            bool bSucceeded = false;
            // A host ending in ':50010' takes the first branch: every colon becomes a comma, so
            // 'localhost:50010' turns into 'localhost,50010', and the second argument to Open is
            // 11 instead of 8. In both branches the predicate accepts three prefixes, but the two
            // longer ones begin with the shortest, so in effect only the shortest prefix is
            // tested.
            if (host.EndsWith(":50010"))
            {
                // DL850ローカルPCの場合はポートを分離する
                host = host.Replace(':', ',');
                bSucceeded = comm.Open(host, 11, (modelStr) =>
                            modelStr.StartsWith("DL850EV") || modelStr.StartsWith("DL850E") || modelStr.StartsWith("DL850"));
            }
            else
            {
                bSucceeded = comm.Open(host, 8, (modelStr) =>
                            modelStr.StartsWith("DL850EV") || modelStr.StartsWith("DL850E") || modelStr.StartsWith("DL850"));
            }
            // HEADERをOFF、VERBOSEをON
            if (bSucceeded)
            {
                // Header off and verbose on are set before any query. Later code compares replies
                // such as the module name directly with literals like 'NOMODULE', and that only
                // works when a reply holds the bare value.
                comm.Send("communicate:header off");
                comm.Send("communicate:verbose on");

                // ストップにして
                comm.Send(":STOP");
                                
                // 機種設定
                bSucceeded = comm.Send("*IDN?");
                if (bSucceeded)
                {
                    string strRcvData = "";
                    bSucceeded = comm.Receive(out strRcvData);
                    // The identity reply is split on commas once its newline is removed. Token 1
                    // becomes DevModel, token 2 SerialNo, and token 3 FirmVersion without its
                    // first character, so a fourth token 'X2.0' is stored as '2.0'. With fewer
                    // than four tokens the Device fields keep their old values. An empty fourth
                    // token makes Substring(1) throw ArgumentOutOfRangeException.
                    string[] sTokens = strRcvData.Replace("\n", "").Split(',');
                    if (sTokens.Length >= 4)
                    {
                        Device.DevModel = sTokens[1];
                        Device.SerialNo = sTokens[2];
                        Device.FirmVersion = sTokens[3].Substring(1);
                    }
                }
            }

            // True only when the session opened and both the identity Send and the Receive
            // succeeded. The header, verbose and STOP Sends do not affect the result.
            return bSucceeded;
        }

        /// <summary>
        /// 通信終了
        /// </summary>
        public void Close()
        {
            // A second call finds comm null and does nothing.
            if (comm != null)
            {
                // HEADERとVERBOSEの設定を戻しておく。
                comm.Send("communicate:header on");
                comm.Send("communicate:verbose on");

                comm.Close();
                // Clearing comm makes the null-checking methods return false. It also makes the
                // LCD and calibration-list methods open their own temporary sessions.
                comm = null;
            }
        }

        /// <summary>
        /// デバイスの時刻を取得する
        /// </summary>
        /// <returns></returns>
        public DateTime GetDeviceTime()
        {
            // Starts at the PC's local clock, so a failed Send or Receive returns the current
            // local time instead of an error. Date and time come from two separate query round
            // trips and are joined with a space.
            DateTime devTime = DateTime.Now;
            string strDate = "";
            string strTime = "";

            bool bSucceeded = comm.Send(":system:clock:date?");
            if (bSucceeded)
            {
                bSucceeded = comm.Receive(out strDate);
            }
            if (bSucceeded)
            {
                bSucceeded = comm.Send(":system:clock:time?");
            }
            if (bSucceeded)
            {
                bSucceeded = comm.Receive(out strTime);
            }
            if (bSucceeded)
            {
                // DateTime.TryParse sets its out argument to DateTime.MinValue when it fails. A
                // reply that the current culture cannot parse therefore yields MinValue, while a
                // communication failure yields DateTime.Now.
                DateTime.TryParse(TMCTLComm.ExtractString(strDate) + " " + TMCTLComm.ExtractString(strTime), out devTime);
            }
            return devTime;
        }

        /// <summary>
        /// デバイスのデータファイルを保存する
        /// </summary>
        /// <returns></returns>
        public bool SaveData()
        {
            // The *WAI in the same message makes the instrument finish the save before it handles
            // later commands. The return value only reports whether the message was sent.
            return comm.Send(":FILE:SAVE:binary;*WAI;");
        }

        /// <summary>
        /// 記録再開モードをHD設定
        /// </summary>
        /// <returns></returns>
        public bool SetRecordToHD()
        {
            // SendInitSetting sends the same setting as OFF, so a later SendInitSetting or
            // SendSetting undoes this.
            return comm.Send(":ACQuire:RTOut:MODE HD");
        }

        /// <summary>
        /// 指定されたリストに含まれるチャンネルを、波形表示、非表示にする
        /// （リスト以外のチャンネルは状態を変更しない）
        /// </summary>
        /// <param name="showCHannels"></param>
        /// <param name="hideCHannels"></param>
        /// <returns></returns>
        public bool ChannelsShowOrHide(List<OsciChannel> showCHannels, List<OsciChannel> hideCHannels)
        {
            // Each channel gets its prefix followed by 'DISPlay 1' or 'DISPlay 0'. All show
            // commands go out before any hide command, so a channel that appears in both lists
            // ends up hidden. The Send results do not change bSucceeded, so the method returns
            // true whenever both loops finish.
            bool bSucceeded = true;

            foreach (OsciChannel ch in showCHannels)
            {
                string strPrefix;
                if (ch.SubChNo > 0)
                {
                    strPrefix = string.Format(":channel{0}:schannel{1}:", ch.ChNo, ch.SubChNo);
                }
                else
                {
                    strPrefix = string.Format(":channel{0}:", ch.ChNo);
                }
                comm.Send(strPrefix + "DISPlay 1");
            }
            foreach (OsciChannel ch in hideCHannels)
            {
                string strPrefix;
                if (ch.SubChNo > 0)
                {
                    strPrefix = string.Format(":channel{0}:schannel{1}:", ch.ChNo, ch.SubChNo);
                }
                else
                {
                    strPrefix = string.Format(":channel{0}:", ch.ChNo);
                }
                comm.Send(strPrefix + "DISPlay 0");
            }

            return bSucceeded;
        }

        /// <summary>
        /// デバイスの設定をOsciChannelListに読み込む
        /// </summary>
        /// <returns></returns>
        public bool ReceiveSetting()
        {
            // Global settings are read in a fixed order. A failure in mode, record length or
            // sample rate sets bSucceeded to false and skips every later query, including the
            // channel scan. A failed trigger-position query leaves PreTrigger unchanged but does
            // not fail the method.
            bool bSucceeded = true;

            AcquisitionModeType acquisitionMode = AcquisitionModeType.FAST;
            // AcquisitionMode is read first because the per-channel readers check it. They query
            // trigger settings only when the mode is FAST.
            if (bSucceeded && comm.QueryValue(":acquire:mmode?", Enum.TryParse<AcquisitionModeType>, ref acquisitionMode))
            {
                Device.AcquisitionMode = acquisitionMode;
            }
            else
            {
                bSucceeded = false;
            }

            double recordTime = 1;
            if (bSucceeded && comm.QueryValue(":acquire:rlength?", ParseInvariant, ref recordTime))
            {
                // The reply is parsed as a double and the cast to long drops any fraction, so 0.9
                // would become 0.
                Device.RecordTime = (long)recordTime;
            }
            else
            {
                bSucceeded = false;
            }

            double sampleRate = 1;
            if (bSucceeded && comm.QueryValue(":timebase:srate?", ParseInvariant, ref sampleRate))
            {
                Device.SampleRate = (long)sampleRate;
            }
            else
            {
                bSucceeded = false;
            }

            double preTrigger = 10;
            if (bSucceeded && comm.QueryValue(":TRIGGER:POSITION?", ParseInvariant, ref preTrigger))
            {
                Device.PreTrigger = preTrigger;
            }

            // The list is cleared before the scan, so no channel from an earlier read is kept.
            // Slots 1 to 16 are queried in order. The first failing module query ends the scan and
            // makes the method return false.
            Device.Channels.Clear();
            for (int i = 1; i <= 16 && bSucceeded; i++)
            {
                string strMod = "";
                string strPre  = string.Format(":channel{0}:", i);
                bSucceeded = comm.QueryValue(strPre + "module?", out strMod);
                // A slot reporting 'NOMODULE' adds nothing. 'M720254' adds two entries with
                // SubChNo 1 and 2, 'M701275' goes through ReceiveM701275ChSetting, and every other
                // module goes through ReceiveSingleChSetting. If a reader fails, that channel is
                // left out, but the failure neither ends the scan nor changes the return value.
                if (bSucceeded && strMod != "NOMODULE")
                {
                    if (strMod == "M720254")
                    {
                        for (int ch = 1; ch <= 2; ch++)
                        {
                            OsciChannel channel = null;
                            if (ReceiveDualChSetting(i, ch, out channel))
                            {
                                Device.Channels.Add(channel);
                            }
                        }
                    }
                    else
                    {
                        OsciChannel channel = null;

                        if (strMod == "M701275")
                        {
                            // 周波数電圧ユニットの場合
                            if (ReceiveM701275ChSetting(i, out channel))
                            {
                                Device.Channels.Add(channel);
                            }
                        }
                        else
                        {
                            if (ReceiveSingleChSetting(i, out channel))
                            {
                                Device.Channels.Add(channel);
                            }
                        }
                    }
                }
            }

            return bSucceeded;
        }

        /// <summary>
        /// デバイスの設定をOsciChannelListに読み込む
        /// （引数allowedModelに記載されていない機種はNotAllowedChannelsにセットする）
        /// </summary>
        /// <returns></returns>
        public bool ReceiveSetting(string[] allowedModel)
        {
            // Runs the same global queries and the same slot scan as the parameterless overload,
            // but first matches each module name against allowedModel. This overload has no branch
            // for 'M701275', so an allowed module of that name is read with
            // ReceiveSingleChSetting.
            bool bSucceeded = true;

            AcquisitionModeType acquisitionMode = AcquisitionModeType.FAST;
            if (bSucceeded && comm.QueryValue(":acquire:mmode?", Enum.TryParse<AcquisitionModeType>, ref acquisitionMode))
            {
                Device.AcquisitionMode = acquisitionMode;
            }
            else
            {
                bSucceeded = false;
            }

            double recordTime = 1;
            if (bSucceeded && comm.QueryValue(":acquire:rlength?", ParseInvariant, ref recordTime))
            {
                Device.RecordTime = (long)recordTime;
            }
            else
            {
                bSucceeded = false;
            }

            double sampleRate = 1;
            if (bSucceeded && comm.QueryValue(":timebase:srate?", ParseInvariant, ref sampleRate))
            {
                Device.SampleRate = (long)sampleRate;
            }
            else
            {
                bSucceeded = false;
            }

            double preTrigger = 10;
            if (bSucceeded && comm.QueryValue(":TRIGGER:POSITION?", ParseInvariant, ref preTrigger))
            {
                Device.PreTrigger = preTrigger;
            }

            Device.Channels.Clear();
            for (int i = 1; i <= 16 && bSucceeded; i++)
            {
                string strMod = "";
                string strPre  = string.Format(":channel{0}:", i);
                bSucceeded = comm.QueryValue(strPre + "module?", out strMod);
                if (bSucceeded && strMod != "NOMODULE")
                {
                    // The match is exact and case-sensitive. An empty allowedModel array marks
                    // every fitted module as not allowed.
                    bool bAllowed = false;
                    foreach (string moduleName in allowedModel)
                    {
                        if (moduleName == strMod)
                        {
                            bAllowed = true;
                            break;
                        }
                    }

                    // DUALユニットの場合
                    if (strMod == "M720254")
                    {
                        if (bAllowed)
                        {
                            for (int ch = 1; ch <= 2; ch++)
                            {
                                OsciChannel channel = null;
                                if (ReceiveDualChSetting(i, ch, out channel))
                                {
                                    Device.Channels.Add(channel);
                                }
                            }
                        }
                        else
                        {
                            // A not-allowed entry carries only ChNo, SubChNo and Module; none of
                            // its settings are queried. This method appends to NotAllowedChannels
                            // and never clears it.
                            for (int ch = 1; ch <= 2; ch++)
                            {
                                // DUALはチャンネルごとにNotAllowedChannelsにセットする
                                OsciChannel channel = new OsciChannel();
                                channel.ChNo = i;
                                channel.SubChNo = ch;
                                channel.Module = strMod;
                                Device.NotAllowedChannels.Add(channel);
                            }
                        }
                    }
                    // その他の外付けユニットもしくは内蔵チャンネルの場合
                    else
                    {
                        // Trueだった場合はAllowedChannelsにセットする
                        if (bAllowed)
                        {
                            OsciChannel channel = null;
                            if (ReceiveSingleChSetting(i, out channel))
                            {
                                Device.Channels.Add(channel);
                            }
                        }
                        // False場合はNotAllowedChannelsにセットする
                        else
                        {
                            OsciChannel channel = new OsciChannel();
                            channel.ChNo = i;
                            channel.SubChNo = 0;
                            channel.Module = strMod;
                            Device.NotAllowedChannels.Add(channel);
                        }
                    }
                }
            }

            return bSucceeded;
        }

        /// <summary>
        /// 初期設定をデバイスに送る
        /// </summary>
        /// <returns></returns>
        public bool SendInitSetting()
        {
            // Drag波形出力が有効の場合は、自動取得が行われるとBusyとなり
            // 有効になっているGoNextトリガなど、別の機能を使わせない。
            // Drag波形出力は使用しないので、OFFにしておく。
            bool bSucceeded = comm.Send(":ACQuire:RTOut:MODE OFF ");

            // 取得モード
            if (bSucceeded)
            {
                // Enum member names are sent as they are, so the AcquisitionModeType names must
                // match the instrument's parameter words. ReceiveSetting reads them back with
                // Enum.TryParse.
                bSucceeded = comm.Send(":acquire:mmode " + Device.AcquisitionMode.ToString());
            }
            // キャリブレーション中に通信すると、取得の開始ができなくなる。
            // キャリブレーションをオフにして、取得できるようにしておく
            if (bSucceeded)
            {
                bSucceeded = comm.Send(":SYSTem:INPut:OGADjust OFF");
            }
            // 記録時間
            if (bSucceeded)
            {
                // Both long values go out as plain integers. The default SampleRate of 100000, for
                // example, gives ':timebase:srate 100000'.
                bSucceeded = comm.Send(":acquire:rlength " + Device.RecordTime.ToString());
            }
            // サンプリング
            if (bSucceeded)
            {
                bSucceeded = comm.Send(":timebase:srate " + Device.SampleRate.ToString());
            }
            // トリガー種別
            if (bSucceeded && (Device.AcquisitionMode == AcquisitionModeType.FAST))
            {
                // Trigger type and position are sent only in FAST mode; in any other mode the
                // instrument keeps what it has. The readers likewise skip trigger queries outside
                // FAST.
                bSucceeded = comm.Send(":TRIGger:TYPE " + Device.LogicType.ToString());
            }
            // トリガー位置（プリトリガー）
            if (bSucceeded && (Device.AcquisitionMode == AcquisitionModeType.FAST))
            {
                // One decimal place with a point as separator, so the default PreTrigger of 10 is
                // sent as '10.0'.
                bSucceeded = comm.Send(":TRIGGER:POSITION " + Device.PreTrigger.ToString("F1", CultureInfo.InvariantCulture));
            }

            // Returns false as soon as one Send fails, and none of the later settings are sent.
            return bSucceeded;
        }

        /// <summary>
        /// 記録条件をデバイスに送る
        /// </summary>
        /// <returns></returns>
        public bool SendSetting()
        {
            bool bSucceeded = false;

            // Global settings go first. Then each entry of Device.Channels is sent in list order
            // through SendChSetting. The loop stops at the first channel that fails, so the
            // channels after it are not updated on the instrument.
            bSucceeded = SendInitSetting();

            // チャンネルごとの設定
            for (int i = 0; i < Device.Channels.Count && bSucceeded; i++)
            {
                OsciChannel ch = Device.Channels[i];
                bSucceeded = SendChSetting(ch);
            }

            return bSucceeded;
        }

        /// <summary>
        /// テストコマンド送信
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="buf"></param>
        /// <returns></returns>
        public bool TestCommand(string cmd, out string buf)
        {
            // buf is cleared first, so it is empty when the Send fails. Every command sent here is
            // followed by a Receive; TestSendCommand sends without reading a reply.
            buf = "";
            bool bSucceeded = comm.Send(cmd);
            if (bSucceeded)
            {
                bSucceeded = comm.Receive(out buf);
            }

            return bSucceeded;
        }

        /// <summary>
        /// コマンド送信
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public bool TestSendCommand(string cmd)
        {
            return comm.Send(cmd);
        }

        /// <summary>
        /// 装置の状態を取得
        /// </summary>
        /// <param name="isAcq"></param>
        /// <param name="isRec"></param>
        /// <returns></returns>
        public bool GetDevStatus(out bool isAcq, out bool isRec)
        {
            isAcq = false;
            isRec = false;

            bool bSucceeded = false;
            ushort statusCode = 0;
            // Bit 0 (mask 1) gives isAcq and bit 1 (mask 2) gives isRec, so a status of 3 sets
            // both and 2 sets only isRec. If the query fails, both stay false and the method
            // returns false.
            if (GetDevStatusCode(out statusCode))
            {
                isAcq = ((ushort)(statusCode & 0x0001) == 0x0001);
                isRec = ((ushort)(statusCode & 0x0002) == 0x0002);
                bSucceeded = true;
            }

            return bSucceeded;
        }

        /// <summary>
        /// トリガー待機
        /// </summary>
        /// <param name="isReadDevSampleRate"></param>
        /// <returns></returns>
        public bool StartAcq(bool isReadDevSampleRate = true)
        {
            bool bSucceeded = false;

            // Returns false without sending anything when no session is open.
            if (comm != null)
            {
                bSucceeded = comm.Send(":STOP");

                if (bSucceeded)
                {
                    // STOPのコマンドをPCが送信してから実際に動作が完了するまでにタイムラグがあるため
                    // 直後の操作で変更不可のエラーが発生しないようDelayを挿入
                    System.Threading.Thread.Sleep(50);
                    // The instrument is switched to FREErun before STARt. Device.AcquisitionMode
                    // is not updated, so a later SendInitSetting restores the stored mode.
                    bSucceeded = comm.Send(":ACQuire:MMODE FREErun");
                    if (bSucceeded)
                    {
                        bSucceeded = comm.Send(":STARt");
                    }
                }
            }

            return bSucceeded;
        }

        /// <summary>
        /// Sends STOP, then polls the condition register until bits 0, 1 and 12 are all clear, and
        /// finally switches the acquisition mode to TRIGger.
        /// </summary>
        public bool StopAcq()
        {
            bool bSucceeded = (comm != null);
            if (bSucceeded)
            {
                bSucceeded = comm.Send(":STOP");
            }
            if (bSucceeded)
            {
                bool bFreeRunningBit = true;
                bool bHoldOffBit = true;
                bool bConditionContinuousion = true;
                int statusConditionInt = 0;
                // There are at most three polls with a 500 ms sleep after each one that does not
                // break, so the wait can reach about 1.5 s. If the bits are still set after the
                // third poll, the method carries on anyway. GetStatusCondition starts from 0, so a
                // failed query that leaves the value untouched looks like a stopped instrument and
                // ends the loop at once.
                for (int i = 0; i < 3; i++)
                {
                    statusConditionInt = GetStatusCondition();
                    bFreeRunningBit = GetConditionBit(statusConditionInt, 0);
                    bHoldOffBit = GetConditionBit(statusConditionInt, 1);
                    bConditionContinuousion = GetConditionBit(statusConditionInt, 12);

                    // 停止の状態になった
                    if (!bFreeRunningBit && !bConditionContinuousion && !bHoldOffBit)
                    {
                        break;
                    }

                    System.Threading.Thread.Sleep(500);
                }

                // Only the result of this Send is returned; the outcome of the polling loop does
                // not affect it.
                bSucceeded = comm.Send(":ACQuire:MMODE TRIGger");
            }

            return bSucceeded;
        }

        /// <summary>
        /// 記録開始の指示
        /// </summary>
        public bool StartRec()
        {
            // Returns false instead of throwing when no session is open. True only means the
            // command was sent.
            return (comm != null ? comm.Send(":MRECord:STARt") : false);
        }

        /// <summary>
        /// 記録停止の指示
        /// </summary>
        public bool StopRec()
        {
            return (comm != null ? comm.Send(":MRECord:STOP") : false);
        }

        /// <summary>
        /// 装置のLCD表示をオンにする
        /// </summary>
        /// <param name="host"></param>
        /// <returns></returns>
        public bool TurnLcdOn(string host)
        {
            // Reuses an open session. Otherwise it opens a temporary one with the second argument
            // 8 and closes it again whether or not it opened. The ':50010' conversion done in Open
            // is not applied here.
            if (comm != null)
            {
                return comm.Send(":SYSTem:LCD:MODE 1");
            }
            else
            {
                TMCTLComm com = new TMCTLComm();
                bool bSucceeded = com.Open(host, 8, (modelStr) =>
                    modelStr.StartsWith("DL850EV") || modelStr.StartsWith("DL850E") || modelStr.StartsWith("DL850"));
                if (bSucceeded)
                {
                    bSucceeded = com.Send(":SYSTem:LCD:MODE 1");
                }
                com.Close();
                return bSucceeded;
            }
        }

        /// <summary>
        /// 装置のLCD表示をオフにする
        /// </summary>
        /// <param name="host"></param>
        /// <returns></returns>
        public bool TurnLcdOff(string host)
        {
            // Works like TurnLcdOn, with mode 0 instead of 1.
            if (comm != null)
            {
                return comm.Send(":SYSTem:LCD:MODE 0");
            }
            else
            {
                TMCTLComm com = new TMCTLComm();
                bool bSucceeded = com.Open(host, 8, (modelStr) =>
                    modelStr.StartsWith("DL850EV") || modelStr.StartsWith("DL850E") || modelStr.StartsWith("DL850"));
                if (bSucceeded)
                {
                    bSucceeded = com.Send(":SYSTem:LCD:MODE 0");
                }
                com.Close();
                return bSucceeded;
            }
        }

        /// <summary>
        /// 収集開始時刻を取得
        /// </summary>
        /// <param name="startTime"></param>
        /// <returns></returns>
        public bool GetAcqStartTime(out DateTime startTime)
        {
            // startTime stays DateTime.MinValue unless the parser below accepts the reply.
            startTime = DateTime.MinValue;

            // ”yyyy,M,d,H,m,s,u”の形式
            return comm.QueryValue<DateTime>(":CONTrol:FREE:STIMe?", (string s, out DateTime result) =>
            {
                // An eighth field is dropped so that seven remain, and the seventh field is padded
                // so that the 'ffffff' pattern reads it as microseconds: '123' becomes '000123',
                // which is 0.000123 s. A reply with fewer than seven fields is passed on
                // unchanged, and TryParseExact rejects it. A seventh field longer than six digits
                // also fails. The null provider means the current culture's rules apply.
                var values = s.Split(',').ToList();
                if (values.Count == 8)
                {
                    // 要素が8個の時は最後の要素を取り除く
                    values.RemoveAt(values.Count - 1);
                }
                if (values.Count >= 7)
                {
                    // 6桁になるように先頭を「0」でパディングしておく
                    string tmp = values[6].PadLeft(6, '0');
                    values[6] = tmp;
                }
                return DateTime.TryParseExact(string.Join(",", values), "yyyy,M,d,H,m,s,ffffff", null,
                    System.Globalization.DateTimeStyles.None, out result);
            }, ref startTime);
        }

        /// <summary>
        /// Latchを実行し、収集の途中結果を参照可能とする
        /// </summary>
        /// <returns></returns>
        public bool ExecLatch()
        {
            // Only sends the latch. The count it reached is read afterwards with GetLatchCount.
            return comm.Send(":CONTrol:FREE:LATCh");
        }

        /// <summary>
        /// 記録ファイルのデータ点数を取得
        /// </summary>
        /// <returns></returns>
        public long GetFileDataNum()
        {
            return 0;
        }

        /// <summary>
        /// 最近のLatchで取得出来たデータ数を取得
        /// </summary>
        /// <param name="count"></param>
        /// <param name="reachEnd"></param>
        /// <returns></returns>
        public bool GetLatchCount(out long count, out bool reachEnd)
        {
            // count and reachEnd start at 0 and false. Only count is filled from the reply, which
            // is parsed with long.TryParse.
            count = 0;
            reachEnd = false;

            // 最近のLatchで取得出来たデータ数(=起動後0回目のLatchなしは0)
            return comm.QueryValue(":CONTrol:FREE:LCOunt?", long.TryParse, ref count);
        }

        /// <summary>
        /// データ取得
        /// </summary>
        /// <param name="chNo"></param>
        /// <param name="subChNo"></param>
        /// <param name="sampleRateRatio"></param>
        /// <param name="lastLatchCount"></param>
        /// <param name="latchCount"></param>
        /// <param name="data"></param>
        /// <param name="dataCount"></param>
        /// <returns></returns>
        public bool GetRawData(int chNo, int subChNo, int sampleRateRatio,
                                long lastLatchCount, long latchCount, ref byte[] data, ref long dataCount)
        {
            bool bSucceeded = false;

            string chNoParam = MakeChNoParam(chNo, subChNo);

            long bitFormat = 0;
            bSucceeded = comm.QueryValue(string.Format(":DATa:BITs? {0}", chNoParam), long.TryParse, ref bitFormat);
            // Data is fetched only when the channel reports 16 bits per point. For any other width
            // no transfer is attempted, and data and dataCount keep the values passed in.
            if (bSucceeded && (bitFormat == 16L))
            {
                // 最新取得点数 / サンプリングレート比（今回取得可能なデータ数）- 最新取得点数 / サンプリングレート比（前回取得済のデータ数）
                dataCount = latchCount / sampleRateRatio - lastLatchCount / sampleRateRatio;
                // Both counts are divided by the sample-rate ratio with integer division before
                // the subtraction. With lastLatchCount 400, latchCount 1000 and ratio 3, the start
                // index is 400/3 = 133 and dataCount is 333 - 133 = 200. A ratio of 0 throws
                // DivideByZeroException.
                bSucceeded = comm.Send(string.Format(":DATa:FRAW? {0}, {1}, {2}", lastLatchCount / sampleRateRatio, dataCount, chNoParam));
                if (bSucceeded)
                {
                    // ブロックデータの読込
                    bSucceeded = comm.ReceiveBlockData(out data, 1, 204800, false);
                }
            }

            return bSucceeded;
        }

        /// <summary>
        /// ユニットの設定モードに移行
        /// </summary>
        /// <returns></returns>
        public bool SetupMode()
        {
            return true;
        }

        /// <summary>
        /// ユニットのレンジを設定
        /// </summary>
        /// <param name="newRanges"></param>
        /// <returns></returns>
        public bool SetRange(List<OsciChannel> newRanges)
        {
            // Sends a vdiv for every channel whose range gives a positive div. The prefix rule is
            // the same as in SendChSetting, but without the FREQ prefixes used for 'M720281'. The
            // result is true only when at least one vdiv was sent and none failed, so an empty
            // list, or one with no positive range, returns false.
            bool bSucceeded = false;
            bool bFailed = false;
            foreach (var ch in newRanges)
            {
                string chPrefix = (ch.SubChNo > 0)
                    ? string.Format(":channel{0}:schannel{1}:", ch.ChNo, ch.SubChNo)
                    : string.Format(":channel{0}:", ch.ChNo);
                double dDiv = CalcDiv(ch.Range);
                if (0 < dDiv)
                {
                    // F3 with the invariant culture keeps a point as separator. A range of 500
                    // gives a div of 0.05 and the text 'vdiv 0.050'.
                    bSucceeded = comm.Send(chPrefix + "vdiv " + dDiv.ToString("F3", CultureInfo.InvariantCulture));
                    bFailed |= !bSucceeded;
                }
            }

            return bSucceeded && !bFailed;
        }

        /// <summary>
        /// ステータス状態の取得
        /// </summary>
        /// <returns></returns>
        public int GetStatusCondition()
        {
            // Starts at 0 and ignores the query result, so a caller cannot tell a failed query
            // from a register with no bits set.
            int statusConditionInt = 0;
            comm.QueryValue(":Status:condition?", int.TryParse, ref statusConditionInt);
            return statusConditionInt;
        }

        /// <summary>
        /// 機器が動作中かどうか判定
        /// </summary>
        /// <returns></returns>
        public bool IsRunning()
        {
            bool bRunning = false;

            int statusConditionInt = GetStatusCondition();

            // Both bit 12 (mask 4096) and bit 0 (mask 1) must be set. 4097 counts as running; 4096
            // or 1 alone does not.
            if (GetConditionBit(statusConditionInt, 12) && GetConditionBit(statusConditionInt, 0))
            {
                bRunning = true;
            }

            return bRunning;
        }

        /// <summary>
        /// 校正命令の送信
        /// </summary>
        /// <param name="calibComm"></param>
        /// <param name="chIndex"></param>
        /// <param name="func"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool SendChCmd(TMCTLComm calibComm, int chIndex, CalibProperty func, string value)
        {
            // Uses whichever session is passed in, so SendCmdList can hand it either comm or a
            // temporary session. chIndex is zero-based and becomes ':channel{chIndex+1}:'; this
            // method has no sub-channel form. An unknown func sends nothing and returns true.
            bool bSucceeded = true;

            string chPrefix = string.Format(":channel{0}:", chIndex + 1);
            if (func == CalibProperty.Range)
            {
                int iValue = 0;
                if (value.ToUpper().EndsWith("MV"))
                {
                    iValue = Convert.ToInt32(Convert.ToDouble(value.ToUpper().Replace("MV", ""), CultureInfo.InvariantCulture));
                }
                else
                {
                    iValue = Convert.ToInt32(Convert.ToDouble(value.ToUpper().Replace("V", ""), CultureInfo.InvariantCulture) * 1000);
                }
                RangeType range = (RangeType)iValue;
                double dDiv = CalcDiv(range);
                if (0 < dDiv)
                {
                    bSucceeded = calibComm.Send(chPrefix + "vdiv " + dDiv.ToString("F3", CultureInfo.InvariantCulture));
                }
            }
            else if (func == CalibProperty.ExtInputRange)
            {
                int iValue = 0;
                // The "EXT" prefix is removed first and the unit is tested on what remains. A
                // value shorter than two characters after that throws.
                string strRange = value.Replace("EXT", "");
                // Here case matters: only a lower-case 'm' in the second-to-last position marks
                // millivolts. '200mV' gives 200 and '5V' gives 5000. The number is parsed with
                // Convert.ToInt32, which throws on a decimal such as '0.5V'.
                if (strRange.Substring(strRange.Length - 2, 1) == "m")
                {
                    // mV単位
                    iValue = Convert.ToInt32(strRange.Substring(0, strRange.Length - 2));
                }
                else
                {
                    // 1V -> 1000mV
                    iValue = Convert.ToInt32(strRange.Substring(0, strRange.Length - 1)) * 1000;
                }
                RangeType range = (RangeType)iValue;
                double dDiv = CalcDiv(range);
                if (0 < dDiv)
                {
                    bSucceeded = calibComm.Send(chPrefix + "vdiv " + dDiv.ToString("F3", CultureInfo.InvariantCulture));
                }
            }
            else if (func == CalibProperty.ABMode)
            {
                // A ratio of exactly 1000 turns scaling off, and any other value turns on AXB. In
                // both cases AValue is then sent as 1000 divided by the ratio: 500 gives 2, 2000
                // gives 0.5 and 1000 gives 1. BValue is not sent.
                double dCnvRatio = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                if (dCnvRatio == 1000)
                {
                    bSucceeded = calibComm.Send(chPrefix + "LScale:MODE OFF");
                }
                else
                {
                    bSucceeded = calibComm.Send(chPrefix + "LScale:MODE AXB");
                }
                if (bSucceeded)
                {
                    bSucceeded = calibComm.Send(chPrefix + "LScale:AValue " + (1000 / dCnvRatio).ToString(CultureInfo.InvariantCulture));
                }
            }
            else if (func == CalibProperty.BWidth)
            {
                // The value is parsed as an integer and formatted by CMakeBWidth, so '0' sends
                // FULL.
                bSucceeded = calibComm.Send(chPrefix + "BWIDTH " + CMakeBWidth(Convert.ToInt32(value)));
            }

            return bSucceeded;
        }

        /// <summary>
        /// CalibChannelSetListに含まれる項目を個々に送信
        /// </summary>
        /// <param name="host"></param>
        /// <param name="cmdList"></param>
        /// <returns></returns>
        public bool SendCmdList(string host, List<CalibChannelSet> cmdList)
        {
            TMCTLComm tempComm = null;
            // Reuses the open session when there is one. Otherwise it opens a temporary session
            // with the second argument 8 and closes it at the end, even after a failed Open. After
            // the first failing entry the remaining entries are skipped. An empty list returns
            // true with an open session, or the Open result otherwise.
            bool bSucceeded = (comm != null);
            if (bSucceeded)
            {
                for(int i = 0; i < cmdList.Count; i++)
                {
                    if (bSucceeded)
                    {
                        bSucceeded = SendChCmd(comm, cmdList[i].ChIndex, cmdList[i].CmdType, cmdList[i].Value);
                    }
                }
            }
            else
            {
                tempComm = new TMCTLComm();
                bSucceeded = tempComm.Open(host, 8, (modelStr) =>
                    modelStr.StartsWith("DL850EV") || modelStr.StartsWith("DL850E") || modelStr.StartsWith("DL850"));
                if (bSucceeded)
                {
                    for(int i = 0; i < cmdList.Count; i++)
                    {
                        if (bSucceeded)
                        {
                            bSucceeded = SendChCmd(tempComm, cmdList[i].ChIndex, cmdList[i].CmdType, cmdList[i].Value);
                        }
                    }
                }

                tempComm.Close();
            }
            return bSucceeded;
        }

        /// <summary>
        /// 解析データの番号が必要な装置で使用
        /// </summary>
        /// <param name="dataNo"></param>
        public void SetAnalyzedDataNo(long dataNo)
        {
        }

        /// <summary>
        /// DL850単チャンネル
        /// デバイスの設定を単チャンネルのOsciChannelListに読み込む
        /// </summary>
        /// <returns></returns>
        private bool ReceiveSingleChSetting(int chNo, out OsciChannel ch)
        {
            // Fills one OsciChannel with SubChNo 0 from a chain of queries. From the module query
            // onward, the first failure skips all remaining queries and returns false, and the
            // later fields keep their defaults.
            ch = new OsciChannel();
            ch.ChNo = chNo;
            ch.SubChNo = 0;
            ch.ConType = 2;

            string strData = "";
            string strPre = string.Format(":channel{0}:", chNo);
            // The module query below overwrites bSucceeded, so a failed label query leaves ChLabel
            // unset without failing the method.
            bool bSucceeded = comm.QueryValue(strPre + "label?", out strData);
            if (bSucceeded)
            {
                ch.ChLabel = TMCTLComm.ExtractString(strData);
            }
            bSucceeded = comm.QueryValue(strPre + "module?", out strData);
            if (bSucceeded)
            {
                ch.Module = strData;
            }
            string strPre2 = strPre;
            string strPre3 = strPre;
            // For 'M720281', the scale and scaling queries use ':channelN:FREQ:' and the input
            // queries (coupling, probe, bandwidth) use ':channelN:FREQ:INPUt:'. Every other module
            // uses ':channelN:' for all three. SendChSetting applies the same rule, so the two
            // methods must change together.
            if (ch.Module == "M720281")
            {
                strPre2 = string.Format(":channel{0}:FREQ:", chNo);
                strPre3 = string.Format(":channel{0}:FREQ:INPUt:", chNo);
            }
            
            if (bSucceeded)
            {
                // The serial number is queried under ':SYSTem' with the channel prefix, for
                // example ':SYSTem:channel3:SNUMber?'. It is stored with all double quotes
                // removed.
                bSucceeded = comm.QueryValue(":SYSTem" + strPre + "SNUMber?", out strData);
                if (bSucceeded)
                {
                    ch.SerialNo = strData.Replace("\"", "");
                }
            }
            if (bSucceeded)
            {
                int visible = 1;
                bSucceeded = comm.QueryValue(strPre + "display?", int.TryParse, ref visible);
                if (bSucceeded)
                {
                    // Only a reply of exactly 1 counts as visible; any other number reads as
                    // hidden.
                    ch.Visible = (visible == 1 ? true : false);
                }
            }
            if (bSucceeded)
            {
                CouplingMode triggerCoupling = CouplingMode.DC;
                bSucceeded = comm.QueryValue(strPre3 + "coupling?", Enum.TryParse<CouplingMode>, ref triggerCoupling);
                if (bSucceeded)
                {
                    ch.Coupling = triggerCoupling;
                }
            }
            if (bSucceeded)
            {
                // The probe is read only for the five listed modules; for others Probe keeps its
                // default. SendChSetting's list also includes 'M720254', which
                // ReceiveDualChSetting reads instead.
                if ((ch.Module == "M701260")
                        || (ch.Module == "M701250")
                        || (ch.Module == "M720281")
                        || (ch.Module == "M720250")
                        || (ch.Module == "M701251"))
                {
                    bSucceeded = comm.QueryValue(strPre3 + "probe?", out strData);
                    if (bSucceeded)
                    {
                        ch.Probe = ConvertParamToProbe(strData);
                    }
                }
            }
            if (bSucceeded)
            {
                string strBWidth = "FULL";
                bSucceeded = comm.QueryValue(strPre3 + "BWIDTH?", out strBWidth);
                if (bSucceeded)
                {
                    // CalcBWidth maps 'FULL' to 0 and a numeric reply to a thousandfold integer.
                    // CMakeBWidth does the reverse when the value is sent.
                    ch.BWidth = CalcBWidth(strBWidth);
                }
            }
            if (bSucceeded)
            {
                double range = 1;
                bSucceeded = comm.QueryValue(strPre2 + "vdiv?", ParseInvariant, ref range);
                if (bSucceeded)
                {
                    // The volts-per-division reply is multiplied by 10000 to give a RangeType, so
                    // 0.05 becomes 500.
                    ch.Range = CalcRange(range);
                }
            }
            if (bSucceeded)
            {
                string strValue = "OFF";
                bSucceeded = comm.QueryValue(strPre2 + "LScale:MODE?", out strValue);
                if (bSucceeded)
                {
                    // Only the exact reply 'AXB' turns scaling on. A, B and Unit are read only in
                    // that case; otherwise they keep their defaults.
                    ch.ABModeOn = (strValue == "AXB" ? true : false);
                }
            }
            if (bSucceeded && ch.ABModeOn)
            {
                double dValue = 1;
                bSucceeded = comm.QueryValue(strPre2 + "LScale:AValue?", ParseInvariant, ref dValue);
                if (bSucceeded)
                {
                    ch.A = dValue;
                }
            }
            if (bSucceeded && ch.ABModeOn)
            {
                double dValue = 1;
                bSucceeded = comm.QueryValue(strPre2 + "LScale:BValue?", ParseInvariant, ref dValue);
                if (bSucceeded)
                {
                    ch.B = dValue;
                }
            }
            if (bSucceeded)
            {
                if (ch.ABModeOn)
                {
                    string strValue = "";
                    bSucceeded = comm.QueryValue(strPre2 + "LScale:Unit?", out strValue);
                    // The reply is a quoted string, and its first and last characters are
                    // stripped, so "mV" in quotes gives mV. A reply of two characters or fewer,
                    // such as an empty quoted string, leaves Unit unchanged.
                    if (bSucceeded && strValue.Length > 2)
                    {
                        ch.Unit = strValue.Substring(1, strValue.Length - 2);
                    }
                }
                else if (ch.Module == "M720281")
                {
                    // 周波数、電圧なら
                    string strValue = "";
                    // Without scaling, an 'M720281' channel still reads its unit, using the plain
                    // ':channelN:' prefix rather than the FREQ one.
                    bSucceeded = comm.QueryValue(strPre + "Unit?", out strValue);
                    if (bSucceeded && strValue.Length > 2)
                    {
                        ch.Unit = strValue.Substring(1, strValue.Length - 2);
                    }
                }
            }
            if (bSucceeded)
            {
                double monGain = 1;
                // Monitor gain and offset take the channel number inside the command word, for
                // example ':MONITOR:GAIN:CHANNEL3?'.
                bSucceeded = comm.QueryValue(string.Format(":MONITOR:GAIN:CHANNEL{0}?", chNo), ParseInvariant, ref monGain);
                if (bSucceeded)
                {
                    ch.Scale = monGain;
                }
            }
            if (bSucceeded)
            {
                double monOffset = 0;
                bSucceeded = comm.QueryValue(string.Format(":MONITOR:OFFSET:CHANNEL{0}?", chNo), ParseInvariant, ref monOffset);
                if (bSucceeded)
                {                    
                    ch.Offset = monOffset;
                }
            }

            if (bSucceeded && (Device.AcquisitionMode == AcquisitionModeType.FAST))
            {
                MultiLogicType multiLogicType = MultiLogicType.OR;
                // The trigger type is global, but it is read again for every channel and written
                // to Device.LogicType. Every read uses the same query, so the last channel read
                // sets the value.
                bSucceeded = comm.QueryValue(":TRIGger:TYPE?", Enum.TryParse<MultiLogicType>, ref multiLogicType);
                if (bSucceeded)
                {
                    Device.LogicType = multiLogicType;
                }
            }
            if (bSucceeded && (Device.AcquisitionMode == AcquisitionModeType.FAST))
            {
                OrTriggerType orTrigger = OrTriggerType.Disable;
                // Trigger queries put the channel prefix after the trigger node, for example
                // ':TRIGGER:OR:channel3:condition?'. The reply must match an OrTriggerType member
                // name for Enum.TryParse to accept it.
                bSucceeded = comm.QueryValue(":TRIGGER:OR" + strPre + "condition?", Enum.TryParse<OrTriggerType>, ref orTrigger);
                if (bSucceeded)
                {
                    ch.OrTrigger = orTrigger;
                }
            }
            if (bSucceeded && (Device.AcquisitionMode == AcquisitionModeType.FAST))
            {
                AndTriggerType andTrigger = AndTriggerType.Disable;
                bSucceeded = comm.QueryValue(":TRIGGER:AND" + strPre + "condition?", Enum.TryParse<AndTriggerType>, ref andTrigger);
                if (bSucceeded)
                {
                    ch.AndTrigger = andTrigger;
                }
            }
            if (bSucceeded && (Device.AcquisitionMode == AcquisitionModeType.FAST))
            {
                double triggerLevel = 0;
                bSucceeded = comm.QueryValue(":TRIGger:source" + strPre + "level?", ParseInvariant, ref triggerLevel);
                if (bSucceeded)
                {
                    ch.TriggerLevel = triggerLevel;
                }
            }
            if (bSucceeded && (Device.AcquisitionMode == AcquisitionModeType.FAST))
            {
                double triggerWin = 0;
                bSucceeded = comm.QueryValue(":TRIGger:source" + strPre + "width?", ParseInvariant, ref triggerWin);
                if (bSucceeded)
                {
                    ch.TriggerWin = triggerWin;
                }
            }

            if (bSucceeded)
            {
                int srRatio = 1;
                // The ratio is queried by channel number with the 'MAIN' argument and stored as
                // SampleRateRatio.
                bSucceeded = comm.QueryValue(string.Format(":DATa:CHANnel{0}:SRRatio? MAIN", chNo), int.TryParse, ref srRatio);
                if (bSucceeded)
                {
                    ch.SampleRateRatio = srRatio;
                }
            }

            return bSucceeded;
        }

        /// <summary>
        /// DL850Zデュアルチャンネル
        /// デバイスの設定をデュアルチャンネルのOsciChannelListに読み込む
        /// </summary>
        /// <returns></returns>
        private bool ReceiveDualChSetting(int mainChNo, int subChNo, out OsciChannel ch)
        {
            // Reads one sub-channel of a two-input module. Module is queried with the main channel
            // prefix and every other setting with ':channelN:schannelM:'; a failed module query
            // skips everything else. Unlike the single-channel reader, it does not query the
            // serial number, does not set ConType and uses no FREQ prefixes.
            ch = new OsciChannel();
            ch.ChNo = mainChNo;
            ch.SubChNo = subChNo;

            string strData = "";
            string strPre = string.Format(":channel{0}:", mainChNo);
            string strPre2 = string.Format(":channel{0}:schannel{1}:", mainChNo, subChNo);
            bool bSucceeded = comm.QueryValue(strPre + "module?", out strData);
            if (bSucceeded)
            {
                ch.Module = strData;
            }

            if (bSucceeded)
            {
                bSucceeded = comm.QueryValue(strPre2 + "label?", out strData);
                if (bSucceeded)
                {
                    ch.ChLabel = TMCTLComm.ExtractString(strData);
                }
                if (bSucceeded)
                {
                    int visible = 1;
                    bSucceeded = comm.QueryValue(strPre2 + "display?", int.TryParse, ref visible);
                    if (bSucceeded)
                    {
                        ch.Visible = (visible == 1 ? true : false);
                    }
                }
                if (bSucceeded)
                {
                    CouplingMode triggerCoupling = CouplingMode.DC;
                    bSucceeded = comm.QueryValue(strPre2 + "coupling?", Enum.TryParse < CouplingMode>, ref triggerCoupling);
                    if (bSucceeded)
                    {
                        ch.Coupling = triggerCoupling;
                    }
                }
                if (bSucceeded)
                {
                    // The probe is read only when the module is 'M720254', the only module that
                    // ReceiveSetting sends to this method.
                    if (ch.Module == "M720254")
                    {
                        bSucceeded = comm.QueryValue(strPre2 + "probe?", out strData);
                        if (bSucceeded)
                        {
                            ch.Probe = ConvertParamToProbe(strData);
                        }
                    }
                }
                if (bSucceeded)
                {
                    string strBWidth = "FULL";
                    bSucceeded = comm.QueryValue(strPre2 + "BWIDTH?", out strBWidth);
                    if (bSucceeded)
                    {
                        ch.BWidth = CalcBWidth(strBWidth);
                    }
                }
                if (bSucceeded)
                {
                    double range = 1;
                    bSucceeded = comm.QueryValue(strPre2 + "vdiv?", ParseInvariant, ref range);
                    if (bSucceeded)
                    {
                        ch.Range = CalcRange(range);
                    }
                }
                if (bSucceeded)
                {
                    string strValue = "OFF";
                    bSucceeded = comm.QueryValue(strPre2 + "LScale:MODE?", out strValue);
                    if (bSucceeded)
                    {
                        ch.ABModeOn = (strValue == "AXB" ? true : false);
                    }
                }
                if (bSucceeded && ch.ABModeOn)
                {
                    double dValue = 1;
                    bSucceeded = comm.QueryValue(strPre2 + "LScale:AValue?", ParseInvariant, ref dValue);
                    if (bSucceeded)
                    {
                        ch.A = dValue;
                    }
                }
                if (bSucceeded && ch.ABModeOn)
                {
                    double dValue = 1;
                    bSucceeded = comm.QueryValue(strPre2 + "LScale:BValue?", ParseInvariant, ref dValue);
                    if (bSucceeded)
                    {
                        ch.B = dValue;
                    }
                }
                if (bSucceeded && ch.ABModeOn)
                {
                    string strValue = "";
                    bSucceeded = comm.QueryValue(strPre2 + "LScale:Unit?", out strValue);
                    if (bSucceeded && strValue.Length > 2)
                    {
                        ch.Unit = strValue.Substring(1, strValue.Length - 2);
                    }
                }
                if (bSucceeded)
                {
                    double monGain = 1;
                    // For sub-channels, monitor gain and offset add ':SCHANNELM' to the command
                    // word, for example ':MONITOR:GAIN:CHANNEL3:SCHANNEL2?'.
                    bSucceeded = comm.QueryValue(string.Format(":MONITOR:GAIN:CHANNEL{0}:SCHANNEL{1}?", mainChNo, subChNo), ParseInvariant, ref monGain);
                    if (bSucceeded)
                    {
                        ch.Scale = monGain;
                    }
                }
                if (bSucceeded)
                {
                    double monOffset = 0;
                    bSucceeded = comm.QueryValue(string.Format(":MONITOR:OFFSET:CHANNEL{0}:SCHANNEL{1}?", mainChNo, subChNo), ParseInvariant, ref monOffset);
                    if (bSucceeded)
                    {
                        ch.Offset = monOffset;
                    }
                }

                if (bSucceeded && (Device.AcquisitionMode == AcquisitionModeType.FAST))
                {
                    MultiLogicType multiLogicType = MultiLogicType.OR;
                    bSucceeded = comm.QueryValue(":TRIGger:TYPE?", Enum.TryParse < MultiLogicType>, ref multiLogicType);
                    if (bSucceeded)
                    {
                        Device.LogicType = multiLogicType;
                    }
                }
                if (bSucceeded && (Device.AcquisitionMode == AcquisitionModeType.FAST))
                {
                    OrTriggerType orTrigger = OrTriggerType.Disable;
                    // Trigger queries here use the sub-channel prefix, for example
                    // ':TRIGGER:OR:channel3:schannel2:condition?'.
                    bSucceeded = comm.QueryValue(":TRIGGER:OR" + strPre2 + "condition?", Enum.TryParse<OrTriggerType>, ref orTrigger);
                    if (bSucceeded)
                    {
                        ch.OrTrigger = orTrigger;
                    }
                }
                if (bSucceeded && (Device.AcquisitionMode == AcquisitionModeType.FAST))
                {
                    AndTriggerType andTrigger = AndTriggerType.Disable;
                    bSucceeded = comm.QueryValue(":TRIGGER:AND" + strPre2 + "condition?", Enum.TryParse < AndTriggerType>, ref andTrigger);
                    if (bSucceeded)
                    {
                        ch.AndTrigger = andTrigger;
                    }
                }
                if (bSucceeded && (Device.AcquisitionMode == AcquisitionModeType.FAST))
                {
                    double triggerLevel = 0;
                    bSucceeded = comm.QueryValue(":TRIGger:source" + strPre2 + "level?", ParseInvariant, ref triggerLevel);
                    if (bSucceeded)
                    {
                        ch.TriggerLevel = triggerLevel;
                    }
                }
                if (bSucceeded && (Device.AcquisitionMode == AcquisitionModeType.FAST))
                {
                    double triggerWin = 0;
                    bSucceeded = comm.QueryValue(":TRIGger:source" + strPre2 + "width?", ParseInvariant, ref triggerWin);
                    if (bSucceeded)
                    {
                        ch.TriggerWin = triggerWin;
                    }
                }

                if (bSucceeded)
                {
                    int srRatio = 1;
                    // The ratio is read by main channel number only, so both sub-channels of one
                    // module get the same value.
                    bSucceeded = comm.QueryValue(string.Format(":DATa:CHANnel{0}:SRRatio? MAIN", mainChNo), int.TryParse, ref srRatio);
                    if (bSucceeded)
                    {
                        ch.SampleRateRatio = srRatio;
                    }
                }
            }

            return bSucceeded;
        }

        /// <summary>
        /// 周波数電圧ユニットから送られる設定値を読み取る
        /// </summary>
        /// <param name="chNo"></param>
        /// <param name="ch"></param>
        /// <returns></returns>
        private bool ReceiveM701275ChSetting(int chNo, out OsciChannel ch)
        {
            // Reads a reduced set: label, module, display, coupling, and monitor gain and offset.
            // Range, bandwidth, probe, scaling, trigger settings and sample-rate ratio are not
            // queried and keep their OsciChannel defaults. SendChSetting later sends those
            // defaults for this channel.
            ch = new OsciChannel();
            ch.ChNo = chNo;
            ch.SubChNo = 0;

            string strData = "";
            string strPre = string.Format(":channel{0}:", chNo);
            
            bool bSucceeded = comm.QueryValue(strPre + "label?", out strData);
            if (bSucceeded)
            {
                ch.ChLabel = TMCTLComm.ExtractString(strData);
            }
            bSucceeded = comm.QueryValue(strPre + "module?", out strData);
            if (bSucceeded)
            {
                ch.Module = strData;
            }
            if (bSucceeded)
            {
                int visible = 1;
                bSucceeded = comm.QueryValue(strPre + "display?", int.TryParse, ref visible);
                if (bSucceeded)
                {
                    ch.Visible = (visible == 1 ? true : false);
                }
            }
            if (bSucceeded)
            {
                CouplingMode triggerCoupling = CouplingMode.DC;
                bSucceeded = comm.QueryValue(strPre + "coupling?", Enum.TryParse<CouplingMode>, ref triggerCoupling);
                if (bSucceeded)
                {
                    ch.Coupling = triggerCoupling;
                }
            }
            if (bSucceeded)
            {
                double monGain = 1;
                bSucceeded = comm.QueryValue(string.Format(":MONITOR:GAIN:CHANNEL{0}?", chNo), ParseInvariant, ref monGain);
                if (bSucceeded)
                {
                    ch.Scale = monGain;
                }
            }
            if (bSucceeded)
            {
                double monOffset = 0;
                bSucceeded = comm.QueryValue(string.Format(":MONITOR:OFFSET:CHANNEL{0}?", chNo), ParseInvariant, ref monOffset);
                if (bSucceeded)
                {                    
                    ch.Offset = monOffset;
                }
            }

            return bSucceeded;
        }

        /// <summary>
        /// Writes one OsciChannel back as a chain of commands and stops at the first failed Send.
        /// Prefixes follow the same rule as ReceiveSingleChSetting, including the FREQ forms for
        /// the scale and input commands of 'M720281'. Trigger commands are sent only in FAST mode
        /// and always use the base prefix.
        /// </summary>
        private bool SendChSetting(OsciChannel ch)
        {
            string strPre;
            if (ch.SubChNo > 0)
            {
                strPre = string.Format(":channel{0}:schannel{1}:", ch.ChNo, ch.SubChNo);
            }
            else
            {
                strPre = string.Format(":channel{0}:", ch.ChNo);
            }
            string strPre2 = strPre;
            string strPre3 = strPre;
            if (ch.Module == "M720281")
            {
                strPre2 = string.Format(":channel{0}:FREQ:", ch.ChNo);
                strPre3 = string.Format(":channel{0}:FREQ:INPUt:", ch.ChNo);
            }

            bool bSucceeded = true;

            if (bSucceeded)
            {
                // MakeParamString formats the label as a command parameter; the unit further down
                // is quoted by hand instead.
                bSucceeded = comm.Send(strPre + "label " + TMCTLComm.MakeParamString(ch.ChLabel));
            }
            if (bSucceeded)
            {
                int visible = (ch.Visible ? 1 : 0);
                bSucceeded = comm.Send(strPre + "display " + visible);
            }
            if (bSucceeded)
            {
                // Coupling is sent as its enum member name, the same text that the readers parse
                // back with Enum.TryParse.
                bSucceeded = comm.Send(strPre3 + "coupling " + ch.Coupling);
            }
            if (bSucceeded)
            {
                bSucceeded = comm.Send(strPre3 + "BWIDTH " + CMakeBWidth(ch.BWidth));
            }
            if (bSucceeded)
            {
                if ((ch.Module == "M720254")
                        || (ch.Module == "M701260")
                        || (ch.Module == "M701250")
                        || (ch.Module == "M720281")
                        || (ch.Module == "M720250")
                        || (ch.Module == "M701251") )
                {
                    string strProbe = ConvertProbeToParam(ch.Probe);
                    bSucceeded = comm.Send(strPre3 + "probe " + strProbe);
                }
            }
            if (bSucceeded)
            {
                // A zoom of 0.5 is sent to every channel before its vdiv. No reader in this class
                // reads it back.
                bSucceeded = comm.Send(strPre2 + "zoom 0.5");
            }
            if (bSucceeded)
            {
                // A non-positive range gives a div of 0 or less, and then no vdiv is sent and the
                // instrument keeps its scale. A range of 2000 sends 'vdiv 0.200'.
                double dDiv = CalcDiv(ch.Range);
                if (0 < dDiv)
                {
                    bSucceeded = comm.Send(strPre2 + "vdiv " + dDiv.ToString("F3", CultureInfo.InvariantCulture));
                }
            }
            if (bSucceeded)
            {
                if (ch.ABModeOn)
                {
                    // The scaling mode is always sent, so clearing ABModeOn also turns scaling off
                    // on the instrument. A, B and Unit are sent only while scaling is on, with A
                    // and B given to three decimals.
                    bSucceeded = comm.Send(strPre2 + "LScale:MODE AXB");
                }
                else
                {
                    bSucceeded = comm.Send(strPre2 + "LScale:MODE OFF");
                }
            }
            if (bSucceeded && ch.ABModeOn)
            {
                bSucceeded = comm.Send(strPre2 + "LScale:AValue " + ch.A.ToString("F3", CultureInfo.InvariantCulture));
            }
            if (bSucceeded && ch.ABModeOn)
            {
                bSucceeded = comm.Send(strPre2 + "LScale:BValue " + ch.B.ToString("F3", CultureInfo.InvariantCulture));
            }
            if (bSucceeded && ch.ABModeOn)
            {
                bSucceeded = comm.Send(strPre2 + "LScale:Unit " + "\"" + ch.Unit + "\"");
            }

            if (bSucceeded && (Device.AcquisitionMode == AcquisitionModeType.FAST))
            {
                // Enum member names become the parameters, for example
                // ':TRIGGER:OR:channel3:condition ' followed by the OrTrigger name. Level and
                // width use the invariant culture, so the decimal separator is a point.
                bSucceeded = comm.Send(":TRIGGER:OR" + strPre + "condition " + ch.OrTrigger);
            }
            if (bSucceeded && (Device.AcquisitionMode == AcquisitionModeType.FAST))
            {
                bSucceeded = comm.Send(":TRIGGER:AND" + strPre + "condition " + ch.AndTrigger);
            }
            if (bSucceeded && (Device.AcquisitionMode == AcquisitionModeType.FAST))
            {
                bSucceeded = comm.Send(":TRIGger:source" + strPre + "level " + ch.TriggerLevel.ToString(CultureInfo.InvariantCulture));
            }
            if (bSucceeded && (Device.AcquisitionMode == AcquisitionModeType.FAST))
            {
                bSucceeded = comm.Send(":TRIGger:source" + strPre + "width " + ch.TriggerWin.ToString(CultureInfo.InvariantCulture));
            }

            return bSucceeded;
        }

        /// <summary>
        /// OsciChannel.Probeの値をコマンドパラメータ文字列へ変換する。
        /// </summary>
        /// <param name="probe"></param>
        /// <returns></returns>
        private static string ConvertProbeToParam(ProbeType probe)
        {
            // Positive values are multipliers sent as the number, so 10 gives '10'. Zero and
            // negative values are current-probe settings: the two named members map to 'C1' and
            // 'C10', and every other non-positive value, including 0, falls through to 'C100'.
            string strProbe = "";

            if (probe > 0)
            {
                // 使用倍率
                strProbe = ((int)probe).ToString();
            }
            else if (probe == ProbeType.AQ1670)
            {
                // 電流デジタイザAQ1670
                strProbe = "C1";
            }
            else if (probe == ProbeType.AQ1670_10x)
            {
                // 電流デジタイザAQ1670
                strProbe = "C10";
            }
            else
            {
                // 電流デジタイザAQ1670
                strProbe = "C100";
            }
            
            return strProbe;
        }

        /// <summary>
        /// コマンドパラメータ文字列をOsciChannel.Probeの値へ変換する。
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        private static ProbeType ConvertParamToProbe(string param)
        {
            // A reply starting with 'C' gives the negated number, so 'C10' gives -10; a plain
            // number passes through, so '10' gives 10. Anything that does not parse, including a
            // bare 'C', gives 0, because int.TryParse sets its out argument to 0 on failure. The
            // cast does not check that the result is a defined ProbeType member.
            int iProbe = 0;

            if (param.StartsWith("C"))
            {
                // 電流デジタイザは負数倍率
                if (int.TryParse(param.Substring(1, param.Length - 1), out iProbe))
                {
                    iProbe *= -1;
                }
            }
            else
            {
                int.TryParse(param, out iProbe);
            }

            return (ProbeType)iProbe;
        }

        /// <summary>
        /// トリガー設定が有効かどうか、デバイスの状態を利用してチェックする
        /// </summary>
        /// <returns></returns>
        private bool CheckTriggerSettingReady()
        {
            bool bEnableTrigger = false;
            for (int i = 0; (i < Device.Channels.Count && !bEnableTrigger); i++)
            {
                if (Device.LogicType == MultiLogicType.OR)
                {
                    bEnableTrigger = (Device.Channels[i].OrTrigger != OrTriggerType.Disable);
                }
                else
                {
                    bEnableTrigger = (Device.Channels[i].AndTrigger != AndTriggerType.Disable);
                }
            }
            return bEnableTrigger;
        }

        /// <summary>
        /// 装置の状態を取得
        /// </summary>
        /// <param name="statusCondCode"></param>
        /// <returns></returns>
        private bool GetDevStatusCode(out ushort statusCondCode)
        {
            statusCondCode = 0;

            // Reads the same register as GetStatusCondition, but as an unsigned 16-bit value and
            // with the query result passed back. A reply above 65535 fails to parse.
            return comm.QueryValue<ushort>(":STATus:CONDition?", ushort.TryParse, ref statusCondCode);
        }

        /// <summary>
        /// DL850 電圧範囲設定値を求める
        /// </summary>
        /// <param name="div"></param>
        /// <returns></returns>
        private RangeType CalcRange(double div)
        {
            // The cast truncates toward zero rather than rounding; 0.05 gives 500.
            return (RangeType)(int)(div * 10000.0);
        }

        /// <summary>
        /// DL850 div設定値を求める
        /// </summary>
        /// <param name="range"></param>
        /// <returns></returns>
        private double CalcDiv(RangeType range)
        {
            // The inverse of CalcRange: 500 gives 0.05 and 2000 gives 0.2. A RangeType of 0 or
            // less gives a non-positive div, and callers take that as the signal to skip the vdiv
            // command.
            return (((int)range) / 10000.0);
        }

        /// <summary>
        /// コマンドのチャンネル番号部分を生成する
        /// </summary>
        /// <param name="chNo"></param>
        /// <param name="subChNo"></param>
        /// <returns></returns>
        private string MakeChNoParam(int chNo, int subChNo)
        {
            string strChNo = "";
            // (3, 2) gives '3,2' and (5, 0) gives '5'. A negative sub-channel is treated like 0.
            if (subChNo > 0)
            {
                strChNo = string.Format("{0},{1}", chNo, subChNo);
            }
            else
            {
                strChNo = chNo.ToString();
            }
            return strChNo;
        }

        /// <summary>
        /// 周波数帯域制限パラメータ変換(DL850Z)
        /// </summary>
        /// <param name="strBWidth"></param>
        /// <returns></returns>
        private int CalcBWidth(string strBWidth)
        {
            int bw = 0;
            if (strBWidth == "FULL")
            {
                bw = 0;
            }
            else
            {
                bw = (int)(Convert.ToDouble(strBWidth, CultureInfo.InvariantCulture) * 1000);
            }
            return bw;
        }

        /// <summary>
        /// 周波数帯域制限パラメータ生成(DL850Z)
        /// </summary>
        /// <param name="BWidth"></param>
        /// <returns></returns>
        private string CMakeBWidth(int BWidth)
        {
            string strBW = "FULL";
            // 0 is reserved for FULL, matching CalcBWidth. The unit is chosen by thresholds at one
            // million and one thousand million. The scaled number is printed with only the digits
            // it needs, so 1500000 gives '1.5kHz'.
            if (BWidth == 0)
            {
                strBW = "FULL";
            }
            else
            {
                int iBW = BWidth;
                double dBW = 0;
                string sUnit = "Hz";
                // The stored value is a thousandth of a hertz unit, so 500000 gives "500Hz",
                // 40000000 gives "40kHz" and 2000000000 gives "2MHz". The formatting uses the
                // invariant culture, so the decimal separator is always a point.
                if (iBW < 1000 * 1000)
                {
                    dBW = iBW / 1000.0;
                    sUnit = "Hz";
                }
                else if ((iBW >= 1000 * 1000) && (iBW < 1000*1000*1000))
                {
                    dBW = iBW / (1000.0 * 1000.0);
                    sUnit = "kHz";
                }
                else if (iBW >= 1000 * 1000 * 1000)
                {
                    dBW = iBW / (1000.0 * 1000.0 * 1000.0);
                    sUnit = "MHz";
                }
                strBW = dBW.ToString(CultureInfo.InvariantCulture) + sUnit;
            }
            return strBW;
        }

        /// <summary>
        /// 状態コードの指定ビットを取得
        /// </summary>
        /// <param name="condition"></param>
        /// <param name="i"></param>
        /// <returns></returns>
        private bool GetConditionBit(int condition, int i)
        {
            // Builds the mask as 2 to the power i, so i = 12 gives 4096. The bit counts only when
            // it is set: condition 4098 with i = 1 gives true, and condition 1 with i = 12 gives
            // false.
            int bit = (int)Math.Pow(2, i);
            if ((condition & bit) == bit)
            {
                return true;
            }
            return false;
        }
    }
}
