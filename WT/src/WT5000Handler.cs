/*
 * Drives a power analyzer over an IComm link with text commands, extending WTHandler with
 * harmonic, flicker, measure-mode and motor-range handling. OnConnected or ReadBasicInfo queries
 * the option list and module slots into G7OptionOn and moduleTypes. AppendExtChannels then builds
 * the extra channels from that state and records their starting numbers in fields. ReadData uses
 * those numbers as dictionary keys when parsing binary replies, so the modules found earlier must
 * still match the channel layout. Harmonic and flicker reads happen only when the G7 option is
 * present and the interval is above 20 ms. Commands in the 9500 and 9600 ranges are built and
 * checked here, and all others by the base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MelviRix.Data.Core;

namespace MelviRix.Driver
{
    public class WT5000Handler : WTHandler
    {
        /// <summary>
        /// Set by ReadOption when the *OPT? reply lists G7; every harmonic and flicker step in this
        /// class checks it.
        /// </summary>
        protected bool G7OptionOn = false;
        /// <summary>
        /// True when the configured interval is 20 ms or less, so 20 gives true and 50 gives false;
        /// in that case measure mode is never queried and no harmonic or flicker work is done.
        /// </summary>
        protected bool highSpeed = false;
        /// <summary>
        /// Written by ReadData through an out parameter, so a failed mode query resets it to
        /// Normal; in high-speed mode it is never read and stays Normal.
        /// </summary>
        protected MeasureModes measMode = MeasureModes.Normal;

        /// <summary>
        /// Number of module slots tracked; ReadModuleInfo ignores reply entries beyond it.
        /// </summary>
        protected const int maxModuleNum = 7;

        protected string queryByteOrderMsg = ":NUMERIC:BYTEORDER?";

        /// <summary>
        /// Harmonic orders per quantity; it sizes the ORD setting and the per-module channel loops,
        /// and is also the step between motor command groups in MakeMotorCommand.
        /// </summary>
        protected const int harmonicOrder = 100;
        /// <summary>
        /// Slot type strings in slot order, with index 0 for module 1; entries stay null until
        /// ReadModuleInfo fills them, and IsModuleValid treats null as not valid.
        /// </summary>
        protected string[] moduleTypes = new string[maxModuleNum];
        /// <summary>
        /// Channel numbers recorded by AppendExtChannels; 0 means the channel was never appended,
        /// which ParseData and ReadData check before writing.
        /// </summary>
        protected int timeDiffChNo = 0;
        protected int measModeChNo = 0;
        /// <summary>
        /// First harmonic channel, always one past measModeChNo; ReadData passes it to
        /// ParseBinaryData as the starting channel for the list reply.
        /// </summary>
        protected int harmonicChStartNo = 0;
        /// <summary>
        /// Taken right after the data query is sent; ParseData compares the device timestamp with
        /// this moment.
        /// </summary>
        protected DateTime sendQueryDataCmdTime = DateTime.MinValue;

        /// <summary>
        /// Values per flicker module; PrepareReadFlickData selects this many items per module and
        /// ParseFlickData consumes this many.
        /// </summary>
        protected const int flickChNumPerModule = 8;
        /// <summary>
        /// The list query returns the harmonic items set up in OnConnected, and the flicker query
        /// returns the items chosen by PrepareReadFlickData.
        /// </summary>
        protected const string sendQueryListMessage = ":NUMeric:List:VALue?";
        protected const string sendQueryFlickMessage = ":NUMeric:FLICker:FUNCtion:VALue?";
        /// <summary>
        /// Used both by ReadFlickState and as the read-back query for the flicker control commands
        /// built in MakeCommand.
        /// </summary>
        protected const string sendQueryFlickState = ":FLICKER:STATE?";
        /// <summary>
        /// Per-slot flag set in OnConnected when the device answers 1 to the flicker element query
        /// for that slot; only flagged slots get flicker items and values.
        /// </summary>
        protected bool[] flickModuleNos = new bool[maxModuleNum];
        protected int flickStateChNo = 0;
        protected int flickCounterChNo = 0;
        protected int flickChStartNo = 0;
        /// <summary>
        /// Last flicker count seen by ReadData; a different count from the device re-selects the
        /// flicker items, and MakeCommand sets it back to 0 for flicker control commands.
        /// </summary>
        protected int flickCurrentCount = 0;
        protected const string cmdMeasMode = ":Measure:Mode";

        public WT5000Handler(IComm comm, WTSetting setting) : base(comm, setting)
        {
            // Motor templates take the motor number as {0}; the RANGE forms switch auto-ranging
            // off before the range value that MakeMotorCommand appends.
            SPEed_RANGE = ":MOTor{0}:SPEed:AUTO 0;:MOTor{0}:SPEed:RANge";
            SPEed_QRANGE = ":MOTor{0}:SPEed:RANge?";
            SPEed_AUTO = ":MOTor{0}:SPEed:AUTO";
            TORQue_RANGE = ":MOTor{0}:TORQue:AUTO 0;:MOTor{0}:TORQue:RANge";
            TORQue_QRANGE = ":MOTor{0}:TORQue:RANge?";
            TORQue_AUTO = ":MOTor{0}:TORQue:AUTO";
            UPDate_RATE = ":UPDate:RATE";
            highSpeed = (setting.IntervalMS <= 20);
        }

        /// <summary>
        /// Sets up data output on connect in a fixed order: format, item count, setting items, two
        /// timestamp items, remote mode, byte order, then option and module queries. With G7 and no
        /// high-speed mode it also sets up the harmonic list and the flicker items. Each later step
        /// runs only while every earlier checked step succeeded, and the return value reflects the
        /// first failure.
        /// </summary>
        protected override bool OnConnected()
        {
            bool result = SendOneLine(comm, sendSetMessageFormat);
            // NOTE: WT5000 - 유선 인터페이스 연결시 가끔 최초 명령이 정상적으로 처리되지 않고 Time-Out 되어
            // Time-out 이후 명령이 처리되는 경우가 있다.
            // 이를 방지하기 위해 임시 Wait 추가.
            Thread.Sleep(100);

            // Two slots beyond the configured items carry the device timestamp: with 5 items the
            // count is 7, items 1 to 5 come from the settings, item 6 is TSTime and item 7
            // TSSubsec. ParseData reads them as the last 8 bytes of each data reply.
            int itemCount = this.setting.ItemList.Count + 2;
            if (result)
            {
                string cmd = string.Format(sendSetNumberMessage, itemCount);
                result = SendOneLine(comm, cmd);
            }
            // NOTE: WT5000 - 유선 연결시 가끔 최초 명령이 정상적으로 처리되지 않음으로 임시 Wait 추가.
            Thread.Sleep(100);
            for (int i = 0; i < this.setting.ItemList.Count && result; i++)
            {
                var item = this.setting.ItemList[i];
                string cmd = sendSetItemsMessage;
                // The item number comes from item.Index, not from the loop position, so the
                // settings decide where each value lands.
                cmd += item.Index + " ";
                cmd += item.Command;

                result = SendOneLine(comm, cmd);
            }
            string cmdTime = sendSetItemsMessage + (itemCount - 1) + " TSTime";
            string cmdSubSec = sendSetItemsMessage + itemCount + " TSSubsec";
            if (result)
            {
                result = SendOneLine(comm, cmdTime);
            }
            if (result)
            {
                result = SendOneLine(comm, cmdSubSec);
            }
            if (result)
            {
                SendOneLine(comm, Remote_On);
            }
            // Any reply not beginning with MSBF selects LSB_First; ParseFlickData reads
            // cmdByteOrder to order the bytes of each value.
            if (result)
            {
                string respStr = "";
                result = SendAndRecvOneLine(comm, queryByteOrderMsg, out respStr);
                if (respStr.StartsWith("MSBF"))
                {
                    this.cmdByteOrder = WTCmdByteOrders.MSB_First;
                }
                else
                {
                    this.cmdByteOrder = WTCmdByteOrders.LSB_First;
                }
            }

            // The G7 block below depends on G7OptionOn and moduleTypes, so these two queries must
            // come first.
            if (result)
            {
                result = ReadOption();
            }
            if (result)
            {
                result = ReadModuleInfo();
            }
            
            // Harm & Flicker Option이 보유하고 있고, 고속도 모드가 아닌 경우 아래 명령어들을 수행.
            // 고속도 모드에서는 Harmonic & Flick 데이터 추출은 불가능.
            if (result && this.G7OptionOn && !this.highSpeed)
            {
                // Harmonic Module Setting //////////////
                int validModuleNum = CalcValidModuleNum();
                // module 개수의 2배 + row data (element, order)
                string cmd = string.Format(":NUMeric:LIST:NUMber {0};ORD {1};SEL ALL;", validModuleNum*2, harmonicOrder);
                // NUMBER is two per valid module, one for U and one for I, so 3 valid modules give
                // 6; orders run up to harmonicOrder and all are selected.
                result = SendOneLine(comm, cmd);
                int itemNo = 1;
                for (int i = 0; i < moduleTypes.Length && result; i++)
                {
                    if (!IsModuleValid(moduleTypes[i])) continue;

                    int modulNo = i + 1;
                    // C# evaluates arguments left to right, so the two increments give consecutive
                    // item numbers: valid slots 1 and 3 send ITEM1 U,1;ITEM2 I,1 and then ITEM3
                    // U,3;ITEM4 I,3.
                    cmd = string.Format(":NUMeric:LIST:ITEM{0} U,{1};ITEM{2} I,{1}", itemNo++, modulNo, itemNo++);
                    result = SendOneLine(comm, cmd);
                }

                // Flicker Module Setting ////////////
                for (int i = 0; i < moduleTypes.Length && result; i++)
                {
                    // Each flag is cleared before the query, so a slot that is invalid or answers
                    // anything but 1 stays unflagged; if a query fails the loop stops and later
                    // slots keep their previous flags.
                    flickModuleNos[i] = false;
                    if (IsModuleValid(moduleTypes[i]))
                    {
                        int modulNo = i + 1;
                        cmd = string.Format(":FLICKER:ELEMENT{0}?", modulNo);
                        string respStr = "";
                        result = SendAndRecvOneLine(comm, cmd, out respStr);
                        if (result && respStr.Trim().ToUpper() == "1")
                        {
                            flickModuleNos[i] = true;
                        }
                    }
                }
                // Starts with the counter-less item form and a stored count of 0, so the first
                // nonzero count seen in ReadData switches to counter-specific items.
                PrepareReadFlickData(0);
                flickCurrentCount = 0;
            }
            return result;
        }

        /// <summary>
        /// Splits a motor code into motor number and sub-code using harmonicOrder as the step: 8215
        /// gives motorNo 2, commandGroup 8200 and code 15. A sub-code equal to mSpeedStart or
        /// mTorqueStart turns auto-range on, and one strictly between a start and its end sets a
        /// fixed range from mCodeTable. Speed commands are built only for motors 1 and 3, and a
        /// code that matches no case leaves both strings empty.
        /// </summary>
        protected override void MakeMotorCommand(WTCmdParam cmd)
        {
            cmd.commandString = "";
            cmd.queriesResultCommand = "";
            int motorNo = ((cmd.commandValue - 8000) / harmonicOrder);
            cmd.commandGroup = 8000 + motorNo * harmonicOrder;
            int code = ((cmd.commandValue - 8000) % harmonicOrder);
            if (code == mSpeedStart)
            {
                if (motorNo == 1 || motorNo == 3)
                {
                    cmd.commandString = string.Format(SPEed_AUTO, motorNo);
                    cmd.commandString += " 1";
                    cmd.queriesResultCommand = string.Format(SPEed_AUTO, motorNo);
                    cmd.queriesResultCommand += "?";
                    return;
                }
            }
            if (code == mTorqueStart)
            {
                cmd.commandString = string.Format(TORQue_AUTO, motorNo);
                cmd.commandString += " 1";
                cmd.queriesResultCommand = string.Format(TORQue_AUTO, motorNo);
                cmd.queriesResultCommand += "?";
                return;
            }
            if (code > mSpeedStart && code < mSpeedEnd)
            {
                if (motorNo == 1 || motorNo == 3)
                {
                    // For speed the sub-code itself indexes mCodeTable.
                    cmd.codeIndex = code;
                    cmd.commandString = string.Format(SPEed_RANGE, motorNo, motorNo);
                    cmd.commandString += mCodeTable[cmd.codeIndex].strSetValue;
                    cmd.queriesResultCommand = string.Format(SPEed_QRANGE, motorNo);
                    return;
                }
            }
            if (code > mTorqueStart && code < mTorqueEnd)
            {
                // Torque ranges get a group ten above the motor group, and only the last digit of
                // the sub-code picks the table entry, so code 23 uses mCodeTable[3].
                cmd.commandGroup += 10;
                int codeIndex = (code % 10);
                cmd.commandString = string.Format(TORQue_RANGE, motorNo, motorNo);
                cmd.commandString += mCodeTable[codeIndex].strSetValue;
                cmd.queriesResultCommand = string.Format(TORQue_QRANGE, motorNo);
            }
        }

        /// <summary>
        /// Refreshes option and module state after the base info, so later channel building sees
        /// current values; each step runs only if the previous one succeeded.
        /// </summary>
        public override bool ReadBasicInfo(out string serialNo, out TimeSpan interval, out bool fifoMode)
        {
            bool result = base.ReadBasicInfo(out serialNo, out interval, out fifoMode);
            if (result)
            {
                result = ReadOption();
            }
            if (result)
            {
                result = ReadModuleInfo();
            }
            return result;
        }

        /// <summary>
        /// Appends a TimeDiff channel after the base channels even when the base call fails. With
        /// G7 and no high-speed mode it then adds a MeasureMode channel, harmonic channels and
        /// flicker channels. New numbers are Count + 1, so the list is expected to be numbered 1 to
        /// Count, and the return value is the base result only.
        /// </summary>
        public override bool AppendExtChannels(IComm comm, List<ChannelInfo> channels)
        {
            bool res = base.AppendExtChannels(comm, channels);
            ChannelInfo chTimeDiff = new ChannelInfo()
            {
                no = channels.Count + 1,
                tagNo = "TimeDiff",
                tagComment = "TimeDiff",
                decimalPoint = 0,
                min = 0,
                max = 100000,
                unit = "ms",
                type = 4
            };
            channels.Add(chTimeDiff);
            // Stored so ParseData can write the time difference; it stays 0 if this method never
            // runs.
            this.timeDiffChNo = chTimeDiff.no;

            // Harmonic Mode Setting
            if (res && G7OptionOn && !highSpeed)
            {
                ChannelInfo chMeasMode = new ChannelInfo()
                {
                    no = channels.Count + 1,
                    tagNo = "MeasureMode",
                    tagComment = "MeasureMode",
                    decimalPoint = 0,
                    min = 0,
                    max = 2,
                    unit = "",
                    type = 4
                };
                channels.Add(chMeasMode);
                this.measModeChNo = chMeasMode.no;

                this.harmonicChStartNo = this.measModeChNo + 1;
                for (int i = 0; i < moduleTypes.Length; i++)
                {
                    if (!IsModuleValid(moduleTypes[i])) continue;

                    ChannelInfo chHUTotal = new ChannelInfo()
                    {
                        no = channels.Count + 1,
                        tagNo = string.Format("H{0}:U_Total", i + 1),
                        tagComment = string.Format("H_E{0}:U_Total", i + 1),
                        decimalPoint = 3,
                        min = 0,
                        max = 1000,
                        unit = "V",
                        type = 4
                    };
                    channels.Add(chHUTotal);
                    ChannelInfo chHUDC = new ChannelInfo()
                    {
                        no = channels.Count + 1,
                        tagNo = string.Format("H{0}:U_DC", i + 1),
                        tagComment = string.Format("H_E{0}:U_DC", i + 1),
                        decimalPoint = 3,
                        min = 0,
                        max = 1000,
                        unit = "V",
                        type = 4
                    };
                    channels.Add(chHUDC);
                    for (int j = 0; j < harmonicOrder; j++)
                    {
                        ChannelInfo chHU = new ChannelInfo()
                        {
                            no = channels.Count + 1,
                            tagNo = string.Format("H{0}:U_{1}", i + 1, j + 1),
                            tagComment = string.Format("H_E{0}:U_{1}", i + 1, j + 1),
                            decimalPoint = 3,
                            min = 0,
                            max = 1000,
                            unit = "V",
                            type = 4
                        };
                        channels.Add(chHU);
                    }
                    ChannelInfo chHITotal = new ChannelInfo()
                    {
                        no = channels.Count + 1,
                        tagNo = string.Format("H{0}:I_Total", i + 1),
                        tagComment = string.Format("H_E{0}:I_Total", i + 1),
                        decimalPoint = 3,
                        min = 0,
                        max = 400,
                        unit = "A",
                        type = 4
                    };
                    channels.Add(chHITotal);
                    ChannelInfo chHIDC = new ChannelInfo()
                    {
                        no = channels.Count + 1,
                        tagNo = string.Format("H{0}:I_DC", i + 1),
                        tagComment = string.Format("H_E{0}:I_DC", i + 1),
                        decimalPoint = 3,
                        min = 0,
                        max = 400,
                        unit = "A",
                        type = 4
                    };
                    channels.Add(chHIDC);
                    for (int j = 0; j < harmonicOrder; j++)
                    {
                        ChannelInfo chHI = new ChannelInfo()
                        {
                            no = channels.Count + 1,
                            tagNo = string.Format("H{0}:I_{1}", i + 1, j + 1),
                            tagComment = string.Format("H_E{0}:I_{1}", i + 1, j + 1),
                            decimalPoint = 3,
                            min = 0,
                            max = 400,
                            unit = "A",
                            type = 4
                        };
                        channels.Add(chHI);
                    }
                }
                // A single state and count pair, tagged with 1, serves all modules; ReadData fills
                // them from queries that name no element.
                ChannelInfo chFlickState = new ChannelInfo()
                {
                    no = channels.Count + 1,
                    tagNo = string.Format("F{0}:State", 1),
                    tagComment = string.Format("F_E{0}:State", 1),
                    decimalPoint = 0,
                    min = 0,
                    max = 4,
                    unit = "",
                    type = 4
                };
                channels.Add(chFlickState);
                this.flickStateChNo = chFlickState.no;

                ChannelInfo chFlickCounter = new ChannelInfo()
                {
                    no = channels.Count + 1,
                    tagNo = string.Format("F{0}:Count", 1),
                    tagComment = string.Format("F_E{0}:Count", 1),
                    decimalPoint = 0,
                    min = 0,
                    max = 100,
                    unit = "",
                    type = 4
                };
                channels.Add(chFlickCounter);
                this.flickCounterChNo = chFlickCounter.no;

                // Flicker channels start after the count channel; ParseFlickData places the n-th
                // valid module at flickChStartNo + n * 8, so these eight per-module channels must
                // keep this order.
                this.flickChStartNo = flickCounterChNo + 1;
                // Channels are only added for valid modules, and ParseFlickData offsets by the
                // module's position among valid modules.
                for (int i = 0; i < moduleTypes.Length; i++)
                {
                    if (!IsModuleValid(moduleTypes[i])) continue;

                    ChannelInfo chFTime = new ChannelInfo()
                    {
                        no = channels.Count + 1,
                        tagNo = string.Format("F{0}:Time", i+1),
                        tagComment = string.Format("F_E{0}:Time", i + 1),
                        decimalPoint = 0,
                        min = 0,
                        max = 10000,
                        unit = "s",
                        type = 4
                    };
                    channels.Add(chFTime);

                    ChannelInfo chFUN = new ChannelInfo()
                    {
                        no = channels.Count + 1,
                        tagNo = string.Format("F{0}:UN", i+1),
                        tagComment = string.Format("F_E{0}:UN", i + 1),
                        decimalPoint = 4,
                        min = 0,
                        max = 1000,
                        unit = "V",
                        type = 4
                    };
                    channels.Add(chFUN);

                    ChannelInfo chFFU = new ChannelInfo()
                    {
                        no = channels.Count + 1,
                        tagNo = string.Format("F{0}:FU", i+1),
                        tagComment = string.Format("F_E{0}:FU", i + 1),
                        decimalPoint = 4,
                        min = 0,
                        max = 100,
                        unit = "Hz",
                        type = 4
                    };
                    channels.Add(chFFU);

                    ChannelInfo chFDc = new ChannelInfo()
                    {
                        no = channels.Count + 1,
                        tagNo = string.Format("F{0}:Dc", i+1),
                        tagComment = string.Format("F_E{0}:Dc", i + 1),
                        decimalPoint = 4,
                        min = 0,
                        max = 5,
                        unit = "%",
                        type = 4
                    };
                    channels.Add(chFDc);

                    ChannelInfo chFDmax = new ChannelInfo()
                    {
                        no = channels.Count + 1,
                        tagNo = string.Format("F{0}:Dmax", i+1),
                        tagComment = string.Format("F_E{0}:Dmax", i + 1),
                        decimalPoint = 4,
                        min = 0,
                        max = 5,
                        unit = "%",
                        type = 4
                    };
                    channels.Add(chFDmax);

                    ChannelInfo chFTmax = new ChannelInfo()
                    {
                        no = channels.Count + 1,
                        tagNo = string.Format("F{0}:Tmax", i+1),
                        tagComment = string.Format("F_E{0}:Tmax", i + 1),
                        decimalPoint = 4,
                        min = 0,
                        max = 5,
                        unit = "ms",
                        type = 4
                    };
                    channels.Add(chFTmax);

                    ChannelInfo chFPst = new ChannelInfo()
                    {
                        no = channels.Count + 1,
                        tagNo = string.Format("F{0}:Pst", i+1),
                        tagComment = string.Format("F_E{0}:Pst", i + 1),
                        decimalPoint = 4,
                        min = 0,
                        max = 5,
                        unit = "",
                        type = 4
                    };
                    channels.Add(chFPst);

                    ChannelInfo chFPlt = new ChannelInfo()
                    {
                        no = channels.Count + 1,
                        tagNo = string.Format("F{0}:Plt", i+1),
                        tagComment = string.Format("F_E{0}:Plt", i + 1),
                        decimalPoint = 4,
                        min = 0,
                        max = 5,
                        unit = "",
                        type = 4
                    };
                    channels.Add(chFPlt);
                }
            }
            return res;
        }


        /// <summary>
        /// Reads one cycle; dataTime is the call time and configChanged is always false. A pending
        /// command's result is checked first, and if cmdParam is then still a group 9500 command,
        /// no measurement data is read. Normal or IECHarm mode reads the numeric block and, with
        /// G7, the harmonic list; Flicker mode reads state, count and flicker values instead. It
        /// returns false on the first failed exchange, with dataDict holding what was parsed up to
        /// then.
        /// </summary>
        public override bool ReadData(out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged)
        {
            dataTime = DateTime.Now;
            dataDict = new Dictionary<int, List<double>>();
            configChanged = false;
            bool result = true;

            if (this.cmdParam != null)
            {
                result = ReadCommandResult();
            }

            if (result)
            {
                if (this.cmdParam == null || cmdParam.commandGroup != 9500)
                {
                    // Harmonic & Flicker 옵션 보유 여부에 따라 Read하는 데이터가 다르다.
                    // Case1) Harmonic & Flicker Option를 소유하지 않은 경우
                    // : 일반 측정 데이터만 Read

                    // Case2) Harmonic & Flicker Option를 소유한 경우

                    // 2-1) Harmonic Measurment Mode인 경우
                    // : 일반 측정 데이터 & Harmonic 데이터만 Read

                    // 2-2) Flicker Measurment Mode인 경우
                    // : Flicker 데이터만 Read
                    if (!highSpeed)
                    {
                        // Reads straight into measMode, so a failed query sets it to Normal and
                        // also ends this cycle.
                        result = ReadMeasureMode(out this.measMode);

                        if (result && this.measModeChNo > 0)
                        {
                            dataDict.Add(this.measModeChNo, new List<double>() { (int)this.measMode });
                        }
                    }

                    if (result)
                    {
                        // In high-speed mode measMode is never read and stays Normal, so only the
                        // numeric block is read.
                        if ((int)this.measMode == 0 || this.measMode == MeasureModes.IECHarm)
                        {
                            // Read 일반 데이터
                            result = SendOneLine(comm, sendQueryDataMessage);
                            // Recorded after sending and before receiving; ParseData compares the
                            // device timestamp with this moment.
                            sendQueryDataCmdTime = DateTime.Now;
                            if (result)
                            {
                                int recvDataSize = 0;
                                result = RecvBlockData(comm, dataBuffer, ref recvDataSize);
                                if (result && recvDataSize > 0)
                                {
                                    ParseData(dataBuffer, recvDataSize, dataDict);
                                }
                            }

                            // Read Harmonic Data

                            if (result && G7OptionOn && !highSpeed)
                            {
                                result = SendOneLine(comm, sendQueryListMessage);
                                if (result)
                                {
                                    int recvDataSize = 0;
                                    result = RecvBlockData(comm, dataBuffer, ref recvDataSize);
                                    if (result && recvDataSize > 0)
                                    {
                                        // The list reply reuses dataBuffer after the numeric block
                                        // has already been parsed into dataDict.
                                        ParseBinaryData(dataBuffer, recvDataSize, harmonicChStartNo, dataDict);
                                    }
                                }
                            }
                        }
                        else if(G7OptionOn && !highSpeed)
                        {
                            // Read Flicker State
                            FlickStates fs = FlickStates.RESet;
                            result = ReadFlickState(out fs);
                            if (result)
                            {
                                dataDict.Add(flickStateChNo, new List<double>() { (int)fs });
                            }

                            // Read Count
                            string respStr = "";
                            if (result)
                            {
                                result = SendAndRecvOneLine(comm, ":NUMeric:FLICker:COUNt?", out respStr);
                            }
                            int counter = 0;
                            // If the count query fails or the reply is not an integer, counter
                            // stays 0 and no count is stored; a nonzero stored count is then
                            // switched back to the counter-less items below.
                            if (result && int.TryParse(respStr, out counter))
                            {
                                dataDict.Add(flickCounterChNo, new List<double>() { counter });
                            }

                            bool flickDataUpdated = false;
                            // A new count, such as 3 after 2, re-selects the flicker items with
                            // counter 3 before the read.
                            if (counter != flickCurrentCount)
                            {
                                flickCurrentCount = counter;
                                flickDataUpdated = true;
                            }
                            if (flickDataUpdated)
                            {
                                PrepareReadFlickData(flickCurrentCount);
                            }

                            // Read Flicker Data
                            if (result)
                            {
                                result = SendOneLine(comm, sendQueryFlickMessage);
                            }
                            if (result)
                            {
                                int recvDataSize = 0;
                                result = RecvBlockData(comm, dataBuffer, ref recvDataSize);
                                if (result && recvDataSize > 0)
                                {
                                    ParseFlickData(dataBuffer, recvDataSize, flickChStartNo, dataDict);
                                }
                            }
                            // Unless the state is complete, the items return to the counter-less
                            // form after reading, and later cycles at the same count keep that
                            // form until the count changes.
                            if (flickDataUpdated && fs != FlickStates.COMPlete)
                            {
                                PrepareReadFlickData(0);
                            }

                            // ParseData normally writes these two keys but is not called in
                            // Flicker mode, so they are added here.
                            dataDict.Add(setting.ItemList.Count + 1, new List<double>() { 0 });
                            dataDict.Add(setting.ItemList.Count + 2, new List<double>() { (int)this.cmdResult });
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The last 8 bytes hold the TSTime and TSSubsec items set up in OnConnected, so only the
        /// bytes before them are parsed into channels from 1. Those two values are read as seconds
        /// and nanoseconds, and TimeDiff stays NaN when either one is NaN.
        /// </summary>
        protected override void ParseData(byte[] buffer, int bufferSize, Dictionary<int, List<double>> datas)
        {
            ParseBinaryData(buffer, bufferSize-8, 1, datas);
            // Fixed values for the two extra item slots: 0 and the current command result.
            datas.Add(setting.ItemList.Count + 1, new List<double>() { 0 });
            datas.Add(setting.ItemList.Count + 2, new List<double>() { (int)this.cmdResult });
            double sec = ParseUInt32Data(buffer, bufferSize - 8, 0);
            double nsec = ParseUInt32Data(buffer, bufferSize - 4, uint.MaxValue);
            if (timeDiffChNo > 0)
            {
                double timeDiff = double.NaN;
                DateTime devUtcTime = DateTime.MinValue;
                if (!double.IsNaN(sec) && !double.IsNaN(nsec))
                {
                    timeDiff = CalcTimeDiff(sec, nsec, sendQueryDataCmdTime, out devUtcTime);
                }
                datas.Add(timeDiffChNo, new List<double>(){timeDiff});
            }
        }

        /// <summary>
        /// Builds the device time from Unix seconds plus nanoseconds at one tick per 100 ns, then
        /// returns PC UTC minus device time in rounded milliseconds. For example, sec 1,000,000,000
        /// with nsec 500,000,000 adds 5,000,000 ticks (0.5 s). A PC time 20 ms later returns 20,
        /// and a PC clock behind the device gives a negative value.
        /// </summary>
        protected static int CalcTimeDiff(double devUtcTime, double devUtcNanoSeconds, DateTime pcTime, out DateTime devTime)
        {
            DateTime utc1sec = new DateTime(1970, 1, 1);
            devTime = utc1sec.AddSeconds(devUtcTime).AddTicks((long)(devUtcNanoSeconds / 100));
            return (int)Math.Round((pcTime.ToUniversalTime() - devTime).TotalMilliseconds);
        }

        /// <summary>
        /// Codes 9500 to 9599 change the measure mode and codes 9600 to 9699 control flicker; each
        /// sets the command, a query that reads back the result, and a group. Only 9500 to 9502 and
        /// 9600 to 9602 fill these, so other codes in those ranges keep empty strings and group 0.
        /// All other codes go to the base class.
        /// </summary>
        public override WTCmdParam MakeCommand(int commandValue)
        {
            WTCmdParam cmd = new WTCmdParam();
            cmd.commandValue = commandValue;
            // Make Command
            if (commandValue >= 9500 && commandValue < 9600)
            {
                // Mode changes get an executeTime six seconds ahead, while flicker control below
                // gets one second.
                cmd.executeTime = DateTime.Now.AddSeconds(6);
                switch (cmd.commandValue)
                {
                    case 9500:                        
                        cmd.commandString = ":Measure:Mode NORM";
                        cmd.queriesResultCommand = cmdMeasMode;
                        cmd.queriesResultCommand += "?";
                        cmd.commandGroup = 9500;
                        break;
                    case 9501:                        
                        cmd.commandString = ":Measure:Mode IECH";
                        cmd.queriesResultCommand = cmdMeasMode;
                        cmd.queriesResultCommand += "?";
                        cmd.commandGroup = 9500;
                        break;
                    case 9502:
                        cmd.commandString = ":Measure:Mode FLIC";
                        cmd.queriesResultCommand = cmdMeasMode;
                        cmd.queriesResultCommand += "?";
                        cmd.commandGroup = 9500;
                        break;
                }
            }
            else if (commandValue >= 9600 && commandValue < 9700)
            {
                cmd.executeTime = DateTime.Now.AddSeconds(1);
                // Clearing the stored count makes the next Flicker-mode read treat any nonzero
                // device count as new and re-select items.
                this.flickCurrentCount = 0;
                switch (cmd.commandValue)
                {
                    case 9600:
                        cmd.commandString = ":FLICKER:RESET";
                        cmd.queriesResultCommand = sendQueryFlickState;
                        cmd.commandGroup = 9600;
                        break;
                    case 9601:
                        cmd.commandString = ":FLICKER:INITIALIZE";
                        cmd.queriesResultCommand = sendQueryFlickState;
                        cmd.commandGroup = 9600;
                        break;
                    case 9602:
                        cmd.commandString = ":FLICKER:START";
                        cmd.queriesResultCommand = sendQueryFlickState;
                        cmd.commandGroup = 9600;
                        break;
                }
            }
            else
            {
                cmd = base.MakeCommand(commandValue);
            }
            return cmd;
        }

       
        /// <summary>
        /// Maps the read-back text in strSettedVal, trimmed and upper-cased, to a result, accepting
        /// both short and long reply forms. Flicker replies map READY to FLIC_INITIALIZE and
        /// COMPLETE to FLIC_START. Unmatched text gives SET_ERR, and codes outside both ranges go
        /// to the base class.
        /// </summary>
        public override WTCmdResults ParseCommandResult(WTCmdParam cmd)
        {
            WTCmdResults retResult = WTCmdResults.SET_ERR;
            if (cmd.commandValue >= 9500 && cmd.commandValue < 9600)
            {
                string readCmd = cmd.strSettedVal.Trim().ToUpper();
                if (readCmd == "NORM" || readCmd == "NORMAL")
                {
                    retResult = WTCmdResults.MEAS_NORMAL;
                }
                else if (readCmd == "IECH" || readCmd == "IECHARM")
                {
                    retResult = WTCmdResults.MEAS_IECHARM;
                }
                if (readCmd == "FLIC" || readCmd == "FLICKER")
                {
                    retResult = WTCmdResults.MEAS_FLICKER;
                }
            }
            else if (cmd.commandValue >= 9600 && cmd.commandValue < 9700)
            {
                string readCmd = cmd.strSettedVal.Trim().ToUpper();
                if (readCmd == "RES" || readCmd == "RESET")
                {
                    retResult = WTCmdResults.FLIC_RESET;
                }
                else if (readCmd == "INIT" || readCmd == "INITIALIZE")
                {
                    retResult = WTCmdResults.FLIC_INITIALIZE;
                }
                else if (readCmd == "READ" || readCmd == "READY")
                {
                    retResult = WTCmdResults.FLIC_INITIALIZE;
                }
                else if (readCmd == "STAR" || readCmd == "START")
                {
                    retResult = WTCmdResults.FLIC_START;
                }
                else if (readCmd == "COMP" || readCmd == "COMPLETE")
                {
                    retResult = WTCmdResults.FLIC_START;
                }
            }
            else
            {
                retResult = base.ParseCommandResult(cmd);
            }
            return retResult;
        }

        /// <summary>
        /// Cast to int and stored as channel values 0 to 2, matching the MeasureMode channel range;
        /// ReadData tests value 0 as Normal.
        /// </summary>
        protected enum MeasureModes
        {
            Normal,
            IECHarm,
            Flicker
        }

        /// <summary>
        /// Decodes the reply as 4-byte floats, reversing each word's bytes when cmdByteOrder is
        /// MSB_First, and ignores a tail shorter than 4 bytes. Two fixed bit patterns become NaN
        /// and double.MaxValue, and every other word becomes its float value. Values are then
        /// handed out eight at a time to flagged modules in slot order.
        /// </summary>
        protected void ParseFlickData(byte[] buffer, int bufferSize, int startChNo, Dictionary<int, List<double>> datas)
        {
            List<double> flickDatas = new List<double>();

            byte[] bytes = new byte[4];
            for (int i = 0; i < (bufferSize / 4); i++)
            {
                if (this.cmdByteOrder == WTCmdByteOrders.MSB_First)
                {
                    for (int j = 0; j < 4; j++)
                    {
                        bytes[3 - j] = buffer[i * 4 + j];
                    }
                }
                else
                {
                    for (int j = 0; j < 4; j++)
                    {
                        bytes[j] = buffer[i * 4 + j];
                    }
                }

                float fVal = BitConverter.ToSingle(bytes, 0);
                int ifVal = BitConverter.ToInt32(bytes, 0);

                double val = 0;
                if (ifVal == 0x7E951BEE)
                {
                    val = double.NaN;
                }
                else if (ifVal == 0x7E94F56A)
                {
                    val = double.MaxValue;
                }
                else
                {
                    val = fVal;
                }

                flickDatas.Add(val);
            }

            int cnt = 0;
            for (int i = 0; i < flickModuleNos.Length; i++)
            {
                if (flickModuleNos[i])
                {
                    // The offset counts valid modules before this slot, matching
                    // AppendExtChannels: with slots 1 to 3 valid and only slot 3 flagged, slot 3
                    // starts at startChNo + 16 and takes values 0 to 7.
                    int chNo = startChNo + moduleTypes.Take(i).Count(m => IsModuleValid(m)) * flickChNumPerModule;
                    for (int j = 0; j < flickChNumPerModule; j++)
                    {
                        // A short reply leaves the remaining channels without entries rather than
                        // failing.
                        if (cnt < flickDatas.Count)
                        {
                            datas.Add(chNo + j, new List<double>(){flickDatas[cnt++]});
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Splits the *OPT? reply on commas after trimming CR and LF only, so "G6,G7" sets
        /// G7OptionOn but "G6, G7" does not; on a failed query the flag keeps its value.
        /// </summary>
        protected bool ReadOption()
        {
            string respMsg = "";
            bool result = SendAndRecvOneLine(this.comm, "*OPT?", out respMsg);
            if (result)
            {
                respMsg = respMsg.Trim(new char[] { '\r', '\n' });
                string[] options = respMsg.Split(new char[] { ',' });
                this.G7OptionOn = options.Contains("G7");
            }
            return result;
        }

        /// <summary>
        /// Stores up to seven trimmed entries by position; extra entries are dropped, and slots
        /// past a shorter reply keep their earlier values.
        /// </summary>
        protected bool ReadModuleInfo()
        {
            string respMsg = "";
            bool result = SendAndRecvOneLine(this.comm, ":INPUT:MODULE?", out respMsg);
            if (result)
            {
                respMsg = respMsg.Trim(new char[] { '\r', '\n' });
                string[] modules = respMsg.Split(new char[] { ',' });
                for (int i = 0; i < modules.Length && i < this.moduleTypes.Length; i++)
                {
                    this.moduleTypes[i] = modules[i].Trim();
                }
            }
            return result;
        }

        /// <summary>
        /// Any reply other than the normal and IECH forms, including an empty one, counts as
        /// Flicker; a failed query leaves mode Normal.
        /// </summary>
        protected bool ReadMeasureMode(out MeasureModes mode)
        {
            mode = MeasureModes.Normal;
            string respMsg = "";
            bool result = SendAndRecvOneLine(this.comm, ":Measure:Mode?", out respMsg);
            if (result)
            {
                respMsg = respMsg.Trim(new char[] { '\r', '\n' }).ToUpper();
                if (respMsg == "NORM" || respMsg == "NORMAL")
                {
                    mode = MeasureModes.Normal;
                }
                else if (respMsg == "IECH" || respMsg == "IECHARM")
                {
                    mode = MeasureModes.IECHarm;
                }
                else
                {
                    mode = MeasureModes.Flicker;
                }
            }
            return result;
        }

        /// <summary>
        /// The order gives the values 0 to 4 written to the flicker state channel, whose range is 0
        /// to 4.
        /// </summary>
        protected enum FlickStates
        {
            RESet,
            INITialize,
            READy,
            STARt,
            COMPlete
        }

        /// <summary>
        /// An unrecognised reply or a failed query leaves the state at RESet.
        /// </summary>
        protected bool ReadFlickState(out FlickStates state)
        {
            state = FlickStates.RESet;
            string respMsg = "";
            bool result = SendAndRecvOneLine(this.comm, sendQueryFlickState, out respMsg);
            if (result)
            {
                respMsg = respMsg.Trim(new char[] { '\r', '\n' }).ToUpper();
                if (respMsg == "RES" || respMsg == "RESET")
                {
                    state = FlickStates.RESet;
                }
                else if (respMsg == "INIT" || respMsg == "INITIALIZE")
                {
                    state = FlickStates.INITialize;
                }
                else if (respMsg == "READ" || respMsg == "READY")
                {
                    state = FlickStates.READy;
                }
                else if (respMsg == "STAR" || respMsg == "START")
                {
                    state = FlickStates.STARt;
                }
                else if (respMsg == "COMP" || respMsg == "COMPLETE")
                {
                    state = FlickStates.COMPlete;
                }
            }
            return result;
        }

        /// <summary>
        /// Sends the item count and then eight item commands per flagged module, adding the counter
        /// argument only when counter is above 0. With flagged slots 1 and 2 and counter 3 it sends
        /// NUMBER 16, ITEM1 TIME,1,3 through ITEM8 PLT,1,3, then ITEM9 TIME,2,3 through ITEM16
        /// PLT,2,3. The item order must match the eight per-module channels built in
        /// AppendExtChannels. With no flagged module nothing is sent and it returns true; otherwise
        /// it stops at the first failed send.
        /// </summary>
        protected bool PrepareReadFlickData(int counter)
        {
            Console.WriteLine("PrepareReadFlickData, counter:{0}, time:{1}", counter, DateTime.Now.ToLongTimeString());
            
            bool result = true;
            int itemNum = 1;
            List<string> cmds = new List<string>();
            for (int i = 0; i < flickModuleNos.Length; i++)
            {
                if (flickModuleNos[i])
                {
                    int module_no = i + 1;


                    if (counter > 0)
                    {
                        cmds.Add(string.Format(":NUM:FLIC:FUNC:ITEM{0} TIME,{1},{2}", itemNum++, module_no, counter));
                        cmds.Add(string.Format(":NUM:FLIC:FUNC:ITEM{0} UN,{1},{2}", itemNum++, module_no, counter));
                        cmds.Add(string.Format(":NUM:FLIC:FUNC:ITEM{0} FU,{1},{2}", itemNum++, module_no, counter));
                        cmds.Add(string.Format(":NUM:FLIC:FUNC:ITEM{0} DC,{1},{2}", itemNum++, module_no, counter));
                        cmds.Add(string.Format(":NUM:FLIC:FUNC:ITEM{0} DMAX,{1},{2}", itemNum++, module_no, counter));
                        cmds.Add(string.Format(":NUM:FLIC:FUNC:ITEM{0} TMAX,{1},{2}", itemNum++, module_no, counter));
                        cmds.Add(string.Format(":NUM:FLIC:FUNC:ITEM{0} PST,{1},{2}", itemNum++, module_no, counter));
                        cmds.Add(string.Format(":NUM:FLIC:FUNC:ITEM{0} PLT,{1},{2}", itemNum++, module_no, counter));
                    }
                    else
                    {
                        cmds.Add(string.Format(":NUM:FLIC:FUNC:ITEM{0} TIME,{1}", itemNum++, module_no));
                        cmds.Add(string.Format(":NUM:FLIC:FUNC:ITEM{0} UN,{1}", itemNum++, module_no));
                        cmds.Add(string.Format(":NUM:FLIC:FUNC:ITEM{0} FU,{1}", itemNum++, module_no));
                        cmds.Add(string.Format(":NUM:FLIC:FUNC:ITEM{0} DC,{1}", itemNum++, module_no));
                        cmds.Add(string.Format(":NUM:FLIC:FUNC:ITEM{0} DMAX,{1}", itemNum++, module_no));
                        cmds.Add(string.Format(":NUM:FLIC:FUNC:ITEM{0} TMAX,{1}", itemNum++, module_no));
                        cmds.Add(string.Format(":NUM:FLIC:FUNC:ITEM{0} PST,{1}", itemNum++, module_no));
                        cmds.Add(string.Format(":NUM:FLIC:FUNC:ITEM{0} PLT,{1}", itemNum++, module_no));
                    }
                }
            }

            if (result && cmds.Count > 0)
            {
                result = SendOneLine(this.comm, string.Format(":NUMERIC:FLICKER:FUNCTION:NUMBER {0}", cmds.Count));
                for (int i = 0; i < cmds.Count && result; i++)
                {
                    result = SendOneLine(this.comm, cmds[i]);
                }
            }

            return result;
        }

        /// <summary>
        /// Counts slots whose type passes IsModuleValid; this sets the harmonic list size in
        /// OnConnected.
        /// </summary>
        protected int CalcValidModuleNum()
        {
            return moduleTypes.Where(m => IsModuleValid(m)).Count();
        }

        /// <summary>
        /// Only type strings starting with 76 count as valid; null and empty strings do not.
        /// </summary>
        protected static bool IsModuleValid(string moduleType)
        {
            return moduleType != null && moduleType.StartsWith("76");
        }
    }
}
