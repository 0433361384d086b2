/*
 * Drives a power-measurement instrument over an IComm transport with SCPI-style text commands, and
 * turns its replies into channel values and command outcomes. Connect checks the *IDN? reply and
 * runs OnConnected, which sets the numeric output format, the item list and remote mode, then
 * stops, resets and starts integration. Each ReadData call first verifies any command that
 * WriteData left in cmdParam, then queries numeric values and decodes the binary block into a
 * dictionary keyed by channel number. WriteData maps a numeric code to a command string and a
 * read-back query through MakeCommand. ParseCommandResult later compares the device's answer with
 * the code tables, and the outcome is kept in cmdResult and reported as an extra channel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using MelviRix.Log;
using MelviRix.Data.Core;

namespace MelviRix.Driver {
    public class WTHandler
    {

        /// <summary>
        /// Caps how much of a received block RecvBlockData copies into dataBuffer.
        /// </summary>
        protected const int dataBufferSize = 1024 * 100; // 100 kilobytes

        /// <summary>
        /// Templates whose {0} is the element number. MakePowerCommand appends a value text such as
        /// " 15V" from eCodeTable to the range forms, and " 1" or "?" to the voltage auto form.
        /// </summary>
        protected string U_Range      = ":VOLTage:RANGE:ELEMent{0}";
        protected string U_Auto       = ":VOLTAGE:AUTO:ELEMent{0}";
        protected string I_Range      = ":CURRent:RANGE:ELEMent{0}";
        protected string I_Auto       = ":CURRent:AUTO:ELEMent{0}";
        /// <summary>
        /// Two commands joined by ';': the first selects the current input terminal of element {0},
        /// the second sets current auto with {1} filling its argument.
        /// </summary>
        protected string I_EXTSensor  = ":INP:CURR:TERM:ELEM{0} SENS;:CURRent:AUTO:ELEMent{0} {1}";
        protected string I_DIRect     = ":INP:CURR:TERM:ELEM{0} DIR;:CURRent:AUTO:ELEMent{0} {1}";
        /// <summary>
        /// Asks for the terminal and the auto state together; ParsePowerCommandResult expects a
        /// reply beginning with DIR or SENS and reads the part after the ';'.
        /// </summary>
        protected string I_QAuto      = ":INP:CURR:TERM:ELEM{0}?;:CURRent:AUTO:ELEMent{0}?";
        /// <summary>
        /// Setting a fixed speed or torque range first turns auto off, then the range text from
        /// mCodeTable (such as " 5V") is appended; the separate query strings read the range back
        /// for verification.
        /// </summary>
        protected string SPEed_RANGE  = ":MOTor:SPEed:AUTO 0;:MOTor:SPEed:RANge";
        protected string SPEed_QRANGE = ":MOTor:SPEed:RANge?";
        protected string SPEed_AUTO   = ":MOTor:SPEed:AUTO";
        protected string TORQue_RANGE = ":MOTor:TORQue:AUTO 0;:MOTor:TORQue:RANge";
        protected string TORQue_QRANGE= ":MOTor:TORQue:RANge?";
        protected string TORQue_AUTO  = ":MOTor:TORQue:AUTO";
        /// <summary>
        /// Integration controls: OnConnected sends stop, reset and start, and MakeCommand pairs
        /// each with INTEG_STATe, whose reply ParseCommandResult compares with RES, STAR and STOP.
        /// </summary>
        protected string INTEG_STAR   = ":INTEGrate:STARt";
        protected string INTEG_STOP   = ":INTEGrate:STOP";
        protected string INTEG_RESet  = ":INTEGrate:RESet";
        protected string INTEG_STATe  = ":INTEGrate:STATe?";
        /// <summary>
        /// Toggles that MakeCommand completes with " 0" or " 1" to set and with "?" to read back;
        /// UPDate_RATE is used the same way but with a time text from uCodeTable appended.
        /// </summary>
        protected string WT_NULL      = ":NULL";
        protected string LOCK_HOLD    = ":HOLD";
        protected string LOCK_TLOCk   = ":SYSTem:TLOCk";
        protected string HARMONIC_STATE = "HARMONICS:STATE";
        protected string UPDate_RATE  = ":RATE";


        /// <summary>
        /// Remote mode is switched on at the end of OnConnected and off again by OnDisconnected.
        /// </summary>
        protected string Remote_On  = ":COMMunicate:REMote 1";
        protected string Remote_Off = ":COMMunicate:REMote 0";

        /// <summary>
        /// OnConnected fills {0} with the number of configured items, then sends
        /// sendSetItemsMessage once per item with its index and command appended.
        /// </summary>
        protected string sendSetNumberMessage = ":NUMeric:NUMber {0}";
        protected string sendSetItemsMessage  = ":NUMeric:ITEM";
        /// <summary>
        /// Asks for float numeric output, which ParseBinaryData decodes four bytes per value, and
        /// turns headers and verbose forms off for replies that the parse methods compare as bare
        /// values like "1".
        /// </summary>
        protected string sendSetMessageFormat = ":NUMERIC:FORMAT FLOAT;:COMMunicate:HEADer 0;:COMMunicate:VERBose 0";
        protected string sendQueryCFMessage   = ":CFACtor?";
        protected string sendSetCFMessage     = ":CFACtor 3";
        /// <summary>
        /// Polled by ReadData; its reply is read as an SCPI block by RecvBlockData.
        /// </summary>
        protected string sendQueryDataMessage = ":NUMeric:VALue?";

        protected int eCodeTableLength = 51;
        /// <summary>
        /// Bounds into eCodeTable: each start is the AUTO code and each end is exclusive, so fixed
        /// voltage codes are 1 to 12, direct current codes 21 to 34 and external sensor codes 41 to
        /// 48.
        /// </summary>
        protected int uRangeStart = 0, uRangeEnd = 13;
        protected int iRangeStart = 20, iRangeEnd = 35;
        protected int eiRangeStart = 40, eiRangeEnd = 49;
        protected int mSpeedStart = 0;//speed code: 0~5. 6~9:null.
        //torque code: 10~15. 16~19:null.


        protected int mCodeTableLength = 6;
        /// <summary>
        /// Exclusive end of the speed codes; fixed speed codes 1 to 5 index mCodeTable directly.
        /// </summary>
        protected int mSpeedEnd = 6;

        /// <summary>
        /// Torque codes 11 to 15 reuse mCodeTable through commandType % 10, and MakeMotorCommand
        /// adds 10 to their commandGroup, so a torque result such as 8114 stays apart from a speed
        /// result such as 8104.
        /// </summary>
        protected int mTorqueStart = 10;
        protected int mTorqueEnd = 16;

        /// <summary>
        /// Upper bound passed to GetCodeIndexByValue for update-rate replies; it equals the entry
        /// count of uCodeTable, so that search covers every entry.
        /// </summary>
        protected int uCodeTableLength = 9;

        /// <summary>
        /// Transport used by every send and receive; for SyncTMComm and SyncTMCommProxy the send
        /// helpers add no newline.
        /// </summary>
        protected IComm comm;
        /// <summary>
        /// Supplies ItemList, whose count sets the number of numeric items requested, the number of
        /// values decoded and the keys of the two extra channels.
        /// </summary>
        protected WTSetting setting;
        /// <summary>
        /// Outcome of the most recent command verification; it stays until the next verification
        /// and ParseData reports it on channel ItemList.Count + 2.
        /// </summary>
        protected WTCmdResults cmdResult;
        /// <summary>
        /// When its integer value is 0, each four-byte value from the device is reversed before
        /// BitConverter reads it; any other value copies the bytes in order.
        /// </summary>
        protected WTCmdByteOrders cmdByteOrder;

        /// <summary>
        /// Range table indexed by code: each entry's position equals its code, so commandType 5
        /// reads entry 5 (15 V). Empty entries pad the gaps so the current block starts at 20 and
        /// the external sensor block at 40. The float is compared with parsed replies and the text
        /// is appended to range commands.
        /// </summary>
        protected WTCmdItem[] eCodeTable =
            new WTCmdItem[]{
                //knowied by U0(V).
                new WTCmdItem(0, 0.00f, "AUTO"),
                new WTCmdItem(1, 1.50f, " 1.5V"),
                new WTCmdItem(2, 3.00f, " 3V"),
                new WTCmdItem(3, 6.00f, " 6V"),
                new WTCmdItem(4, 10.00f, " 10V"),
                new WTCmdItem(5, 15.00f, " 15V"),
                new WTCmdItem(6, 30.00f, " 30V"),
                new WTCmdItem(7, 60.00f, " 60V"),
                new WTCmdItem(8, 100.00f, " 100V"),
                new WTCmdItem(9, 150.00f, " 150V"),
                new WTCmdItem(10, 300.00f, " 300V"),
                new WTCmdItem(11, 600.00f, " 600V"),
                new WTCmdItem(12, 1000.00f, " 1000V"),
                new WTCmdItem(13, 0.00f, ""),
                new WTCmdItem(14, 0.00f, ""),
                new WTCmdItem(15, 0.00f, ""),
                new WTCmdItem(16, 0.00f, ""),
                new WTCmdItem(17, 0.00f, ""),
                new WTCmdItem(18, 0.00f, ""),
                new WTCmdItem(19, 0.00f, ""),
                new WTCmdItem(20, 0.00f, "AUTO"),//knowied by I0(A).
                new WTCmdItem(21, 0.005f, " 5mA"),
                new WTCmdItem(22, 0.01f, " 10mA"),
                new WTCmdItem(23, 0.02f, " 20mA"),
                new WTCmdItem(24, 0.05f, " 50mA"),
                new WTCmdItem(25, 0.1f, " 0.1A"),
                new WTCmdItem(26, 0.2f, " 0.2A"),
                new WTCmdItem(27, 0.5f, " 0.5A"),
                new WTCmdItem(28, 1.00f, " 1A"),
                new WTCmdItem(29, 2.00f, " 2A"),
                new WTCmdItem(30, 5.00f, " 5A"),
                new WTCmdItem(31, 10.00f, " 10A"),
                new WTCmdItem(32, 20.00f, " 20A"),
                new WTCmdItem(33, 30.00f, " 30A"),
                new WTCmdItem(34, 50.00f, " 50A"),
                new WTCmdItem(35, 0.00f, ""),
                new WTCmdItem(36, 0.00f, ""),
                new WTCmdItem(37, 0.00f, ""),
                new WTCmdItem(38, 0.00f, ""),
                new WTCmdItem(39, 0.00f, ""),
                new WTCmdItem(40, 0.00f, "AUTO"),//Knowied by External sensor
                new WTCmdItem(41, 0.05f, " 50mV"),
                new WTCmdItem(42, 0.1f, " 0.1V"),
                new WTCmdItem(43, 0.2f, " 0.2V"),
                new WTCmdItem(44, 0.5f, " 0.5V"),
                new WTCmdItem(45, 1f, " 1V"),
                new WTCmdItem(46, 2f, " 2V"),
                new WTCmdItem(47, 5f, " 5V"),
                new WTCmdItem(48, 10f, " 10V"),
                new WTCmdItem(49, 0.00f, ""),
                new WTCmdItem(50, 0.00f, ""),
            };
        /// <summary>
        /// Shared by speed and torque ranges: codes 1 to 5 index it directly for speed and through
        /// % 10 for torque. Entry 0 is AUTO with value 0, which GetCodeIndexByValue cannot match
        /// because it skips a zero reply.
        /// </summary>
        protected WTCmdItem[] mCodeTable =
            new WTCmdItem[]{
                new WTCmdItem(0, 0.00f, "AUTO"),//knowied by speed.
                new WTCmdItem(1, 1, " 1V"),
                new WTCmdItem(2, 2, " 2V"),
                new WTCmdItem(3, 5, " 5V"),
                new WTCmdItem(4, 10, " 10V"),
                new WTCmdItem(5, 20, " 20V"),
            };
        /// <summary>
        /// Update-rate table whose codes start at 1 while positions start at 0, so
        /// MakeOtherFloatCommand indexes it with commandValue - UPDDT_0 - 1; the float, in seconds,
        /// is compared with the parsed reply of the rate query.
        /// </summary>
        protected WTCmdItem[] uCodeTable =
            new WTCmdItem[]{
                new WTCmdItem(1, 0.05f, " 50ms"),
                new WTCmdItem(2, 0.1f, " 100ms"),
                new WTCmdItem(3, 0.2f, " 200ms"),
                new WTCmdItem(4, 0.5f, " 500ms"),
                new WTCmdItem(5, 1f, " 1s"),
                new WTCmdItem(6, 2f, " 2s"),
                new WTCmdItem(7, 5f, " 5s"),
                new WTCmdItem(8, 10f, " 10s"),
                new WTCmdItem(9, 20f, " 20s"),
            };

        //Protocol...
        protected byte[] dataBuffer = new byte[dataBufferSize];
        protected byte[] serialPortDataBuffer = new byte[dataBufferSize];
        /// <summary>
        /// Command sent by WriteData and still waiting for verification; null means nothing is
        /// pending, and ReadCommandResult clears it after one check.
        /// </summary>
        protected WTCmdParam cmdParam = null;

        /// <summary>
        /// Stores the transport and settings only; nothing is sent until Connect.
        /// </summary>
        public WTHandler(IComm comm, WTSetting setting)
        {
            this.comm = comm;
            this.setting = setting;
        }
        //----------------------------------------------
        public bool Connect()
        {
            // Opens the transport, identifies the device, and runs OnConnected only for a
            // recognised identity; any failure after a successful open calls comm.Close before
            // returning false.
            bool result = comm.Open();
            if (result)
            {
                string idn = "";
                result = SendAndRecvOneLine(comm, "*IDN?", out idn);
                if (result)
                {
                    // The identity reply is a comma-separated list; "A,B,C,D" splits into four
                    // fields, the first being the maker name checked below.
                    string[] idns = idn.Split(',');
                    // At least three fields are required and the first must equal one of three
                    // accepted maker names exactly, with case and spacing as written.
                    if (idns.Length > 2 && (idns[0] == "YOKOGAWA" || idns[0] == "ZHIYUAN Electronics" || idns[0] == "Zhiyuan Instruments"))
                    {
                        result = OnConnected();
                        if (!result)
                        {
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to connect device in WTCommImpl.Connect(), due to setup failed!");
                        }
                    }
                    else
                    {
                        result = false;
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, String.Format("Failed to connect device in WTCommImpl.Connect(), due to unsupported device:{0}!", idn));
                    }
                }
                // Reached when the *IDN? exchange failed and also when the identity or setup was
                // rejected, so each of those paths ends by closing the transport.
                if (!result)
                {
                    comm.Close();
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to connect device in WTCommImpl.Connect(), due to *IDN? command failed!");
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to connect device in WTCommImpl.Connect() due to open failed!");
            }
            return result;
        }

        /// <summary>
        /// Sends remote-off through OnDisconnected and closes the transport; the send result is
        /// ignored and the method returns true in every case.
        /// </summary>
        public bool Disconnect()
        {
            OnDisconnected();
            comm.Close();
            return true;
        }

        /// <summary>
        /// Reports the serial number from the identity reply plus fixed defaults of one second and
        /// no FIFO mode; the return value reflects only the *IDN? exchange.
        /// </summary>
        public virtual bool ReadBasicInfo(out string serialNo, out TimeSpan interval, out bool fifoMode)
        {
            serialNo = "";
            interval = new TimeSpan(0, 0, 1);
            fifoMode = false;
            string idn = "";
            bool result = SendAndRecvOneLine(comm, "*IDN?", out idn);
            if (result)
            {
                string[] idns = idn.Split(',');
                // The serial number is the third field, taken only when the reply splits into more
                // than three fields; otherwise serialNo stays empty.
                if (idns.Length > 3)
                {
                    serialNo = idns[2];
                }
            }
            return result;
        }

        /// <summary>
        /// This version adds no channels and succeeds.
        /// </summary>
        public virtual bool AppendExtChannels(IComm comm, List<ChannelInfo> channels)
        {
            return true;
        }

        /// <summary>
        /// One polling cycle: it verifies a pending command if its time has come, then queries
        /// numeric values and decodes them. dataTime is the local time at the start of the call and
        /// configChanged stays false. If verification or the query fails, the later steps are
        /// skipped and false is returned with an empty dictionary.
        /// </summary>
        public virtual bool ReadData(out DateTime dataTime,
            out Dictionary<int, List<double>> dataDict, out bool configChanged)
        {
            dataTime = DateTime.Now;
            dataDict = new Dictionary<int, List<double>>();
            configChanged = false;
            bool result = true;
            if (cmdParam != null)
            {
                // A failed verification exchange makes this cycle return false without polling
                // data.
                result = ReadCommandResult();
            }
            if (result)
            {
                result = SendOneLine(comm, sendQueryDataMessage);
            }
            if (result)
            {
                int bufferSize = 0;
                // A failed or empty block leaves dataDict empty; a non-empty block is decoded into
                // channels 1..ItemList.Count plus the two extra channels.
                result = RecvBlockData(comm, dataBuffer, ref bufferSize);
                if (result && bufferSize > 0)
                {
                    ParseData(dataBuffer, bufferSize, dataDict);
                }
            }
            return result;
        }

        /// <summary>
        /// Turns a numeric code into a device command and sends it; the command becomes the pending
        /// cmdParam only after a successful send, replacing any earlier one not yet verified.
        /// Returns 1 on success and 0 on failure.
        /// </summary>
        public int WriteData(double value)
        {
            // The double is truncated toward zero, so 2005.9 becomes code 2005.
            WTCmdParam cmd = MakeCommand((int)value);
            bool result = SendOneLine(comm, cmd.commandString);
            if (result)
            {
                cmdParam = cmd;
            }
            return result ? 1 : 0;
        }

        /// <summary>
        /// Sends a raw command and returns its single-line reply, with the same newline and CR LF
        /// handling as the internal helpers.
        /// </summary>
        public bool ExecuteAndRecv(string command, out string recvMessage)
        {
            return SendAndRecvOneLine(comm, command, out recvMessage);
        }

        /// <summary>
        /// Sends a raw command without reading any reply.
        /// </summary>
        public bool ExecuteOnDevice(string command)
        {
            return SendOneLine(comm, command);
        }

        /// <summary>
        /// Prepares the device after identification: output format, item count, each item, then
        /// remote mode and an integration restart. Each step before remote mode runs only if the
        /// previous send succeeded; the remote and integration sends are not checked, so their
        /// failure does not change the result.
        /// </summary>
        protected virtual bool OnConnected()
        {
            bool result = SendOneLine(comm, sendSetMessageFormat);
            Thread.Sleep(100);
            if (result)
            {
                string sendmsg = String.Format(sendSetNumberMessage, setting.ItemList.Count);
                result = SendOneLine(comm, sendmsg);
            }
            Thread.Sleep(100);
            // Stops at the first failed send, leaving later items unset and result false.
            for (int i = 0; i < setting.ItemList.Count && result; i++)
            {
                WTFuncItem item = setting.ItemList[i];
                // Builds for example ":NUMeric:ITEM3 P,1" for an item with Index 3 and Command
                // "P,1"; the index follows the keyword with no space.
                String sendmsg = sendSetItemsMessage;
                sendmsg += item.Index;
                sendmsg += " ";
                sendmsg += item.Command;
                result = SendOneLine(comm, sendmsg);
            }
            if (result)
            {
                SendOneLine(comm, Remote_On);
                SendOneLine(comm, INTEG_STOP);
                Thread.Sleep(100);
                SendOneLine(comm, INTEG_RESet);
                Thread.Sleep(100);
                SendOneLine(comm, INTEG_STAR);
            }
            return result;
        }

        /// <summary>
        /// Returns the send result, which Disconnect ignores.
        /// </summary>
        protected virtual bool OnDisconnected()
        {
            return SendOneLine(comm, Remote_Off);
        }


        /// <summary>
        /// Decodes consecutive four-byte floats into single-value lists keyed from startChNo
        /// upward. The count is the smaller of bufferSize / 4 and the item count, so trailing bytes
        /// short of four and values beyond the configured items are dropped; 10 bytes with 5 items
        /// yield 2 values.
        /// </summary>
        protected virtual void ParseBinaryData(byte[] buffer, int bufferSize, int startChNo, Dictionary<int, List<double>> datas)
        {
            byte[] v = new byte[4];
            for (int i = 0; (i < (bufferSize / 4)) && (i < setting.ItemList.Count); ++i)
            {
                // With order 0 the bytes are reversed: 41 20 00 00 becomes 00 00 20 41, which
                // BitConverter on a little-endian machine reads as 10.0f.
                if ((int)cmdByteOrder == 0)
                {
                    for (int j = 0; j < 4; ++j)
                    {
                        v[3 - j] = buffer[(i * 4) + j];
                    }
                }
                else
                {
                    for (int j = 0; j < 4; ++j)
                    {
                        v[j] = buffer[(i * 4) + j];
                    }
                }
                float fValue = BitConverter.ToSingle(v, 0);
                // The same four bytes are also read as an integer so the two sentinel patterns
                // below are matched bit for bit rather than by float value.
                int lValue = BitConverter.ToInt32(v, 0);
                double dataValue = 0.0;
                // The first pattern becomes Double.NaN and the second Double.MaxValue; any other
                // pattern keeps its float value widened to double.
                if (lValue == 0x7E951BEE) //NaN
                {
                    dataValue = Double.NaN;
                }
                else if (lValue == 0x7E94F56A) //+Inf
                {
                    dataValue = Double.MaxValue;
                }
                else
                {
                    dataValue = fValue;
                }
                // Dictionary.Add throws on a repeated key, so the caller must pass a dictionary
                // without these keys; ReadData creates a fresh one each cycle.
                datas.Add(i + startChNo, new List<double> { dataValue });
            }
        }

        /// <summary>
        /// Reads one unsigned 32-bit value at index with the same byte-order rule as
        /// ParseBinaryData, mapping the given NaNValue pattern to Double.NaN and returning any
        /// other value as a double.
        /// </summary>
        protected double ParseUInt32Data(byte[] buffer, int index, uint NaNValue)
        {
            byte[] v = new byte[4];
            if ((int)cmdByteOrder == 0)
            {
                for (int i = 0; i < 4; ++i)
                {
                    v[3 - i] = buffer[index + i];
                }
            }
            else
            {
                for (int i = 0; i < 4; ++i)
                {
                    v[i] = buffer[index + i];
                }
            }
            uint uValue = BitConverter.ToUInt32(v, 0);
            double dataValue = 0.0;
            if (uValue != NaNValue)
            {
                dataValue = uValue;
            }
            else
            {
                dataValue = Double.NaN;
            }
            return dataValue;
        }

        /// <summary>
        /// Channels 1..N carry the decoded items, N+1 a constant 0.0 and N+2 the integer value of
        /// cmdResult, where N is ItemList.Count; 4 items give keys 1 to 6, with keys missing for
        /// any values a short block lacks.
        /// </summary>
        protected virtual void ParseData(byte[] buffer, int bufferSize, Dictionary<int, List<double>> datas)
        {
            ParseBinaryData(buffer, bufferSize, 1, datas);
            datas.Add(setting.ItemList.Count + 1, new List<double> { 0.0 });
            datas.Add(setting.ItemList.Count + 2, new List<double> { (int)cmdResult });
        }

        /// <summary>
        /// Checks the pending command once its executeTime has passed: sends its query, stores the
        /// reply in strSettedVal and parses it into cmdResult. A failed query or any exception from
        /// parsing sets SET_ERR. Before executeTime nothing is sent and true is returned.
        /// </summary>
        protected virtual bool ReadCommandResult()
        {
            bool result = true;
            if (cmdParam != null && cmdParam.executeTime < DateTime.Now)
            {
                result = SendAndRecvOneLine(comm, cmdParam.queriesResultCommand, out cmdParam.strSettedVal);
                if (result)
                {
                    try
                    {
                        cmdResult = ParseCommandResult(cmdParam);
                    }
                    catch (Exception)
                    {
                        cmdResult = WTCmdResults.SET_ERR;
                    }
                }
                else
                {
                    cmdResult = WTCmdResults.SET_ERR;
                }
                // Cleared whether the check succeeded or not, so each command is verified once.
                cmdParam = null;
            }
            return result;
        }

        /// <summary>
        /// Maps a code to a command string, its read-back query and a commandGroup used later to
        /// encode results. Codes 1000 to 7999 are element settings, 8100 to 8499 motor settings,
        /// and the rest are matched against named WTCmdResults values or handled as update-rate
        /// codes.
        /// </summary>
        public virtual WTCmdParam MakeCommand(int commandValue)
        {
            WTCmdParam param = new WTCmdParam();
            param.commandValue = commandValue;
            if (commandValue < 8000 && commandValue >= 1000)
            {
                MakePowerCommand(param);
            }
            else if (commandValue < 8500 && commandValue >= 8100)
            {
                MakeMotorCommand(param);
            }
            else
            {
                switch (param.commandValue)
                {
                    // The three integration codes share INTEG_RESet as commandGroup and the state
                    // query, since ParseCommandResult works out from the reply which state is in
                    // effect.
                    case (int)WTCmdResults.INTEG_RESet:
                        param.commandString = INTEG_RESet;
                        param.queriesResultCommand = INTEG_STATe;
                        param.commandGroup = (int)WTCmdResults.INTEG_RESet;
                        break;
                    case (int)WTCmdResults.INTEG_START:
                        param.commandString = INTEG_STAR;
                        param.queriesResultCommand = INTEG_STATe;
                        param.commandGroup = (int)WTCmdResults.INTEG_RESet;
                        break;
                    case (int)WTCmdResults.INTEG_STOP:
                        param.commandString = INTEG_STOP;
                        param.queriesResultCommand = INTEG_STATe;
                        param.commandGroup = (int)WTCmdResults.INTEG_RESet;
                        break;
                    // For each on/off pair both members use the OFF value as commandGroup;
                    // ParseCommandResult relies on this to return the OFF group + 1 or the OFF
                    // group itself when the device disagrees.
                    case (int)WTCmdResults.WT_NULL_OFF:
                        param.commandString = WT_NULL;
                        param.commandString += " 0";
                        param.queriesResultCommand = WT_NULL;
                        param.queriesResultCommand += "?";
                        param.commandGroup = (int)WTCmdResults.WT_NULL_OFF;
                        break;
                    case (int)WTCmdResults.WT_NULL_ON:
                        param.commandString = WT_NULL;
                        param.commandString += " 1";
                        param.queriesResultCommand = WT_NULL;
                        param.queriesResultCommand += "?";
                        param.commandGroup = (int)WTCmdResults.WT_NULL_OFF;
                        break;
                    case (int)WTCmdResults.LOCK_HOLD_OFF:
                        param.commandString = LOCK_HOLD;
                        param.commandString += " 0";
                        param.queriesResultCommand = LOCK_HOLD;
                        param.queriesResultCommand += "?";
                        param.commandGroup = (int)WTCmdResults.LOCK_HOLD_OFF;
                        break;
                    case (int)WTCmdResults.LOCK_HOLD_ON:
                        param.commandString = LOCK_HOLD;
                        param.commandString += " 1";
                        param.queriesResultCommand = LOCK_HOLD;
                        param.queriesResultCommand += "?";
                        param.commandGroup = (int)WTCmdResults.LOCK_HOLD_OFF;
                        break;
                    case (int)WTCmdResults.LOCK_TLOCK_OFF:
                        param.commandString = LOCK_TLOCk;
                        param.commandString += " 0";
                        param.queriesResultCommand = LOCK_TLOCk;
                        param.queriesResultCommand += "?";
                        param.commandGroup = (int)WTCmdResults.LOCK_TLOCK_OFF;
                        break;
                    case (int)WTCmdResults.LOCK_TLOCK_ON:
                        param.commandString = LOCK_TLOCk;
                        param.commandString += " 1";
                        param.queriesResultCommand = LOCK_TLOCk;
                        param.queriesResultCommand += "?";
                        param.commandGroup = (int)WTCmdResults.LOCK_TLOCK_OFF;
                        break;
                    case (int)WTCmdResults.HARMONIC_STATE_OFF:
                        param.commandString = HARMONIC_STATE;
                        param.commandString += " 0";
                        param.queriesResultCommand = HARMONIC_STATE;
                        param.queriesResultCommand += "?";
                        param.commandGroup = (int)WTCmdResults.HARMONIC_STATE_OFF;
                        break;
                    case (int)WTCmdResults.HARMONIC_STATE_ON:
                        param.commandString = HARMONIC_STATE;
                        param.commandString += " 1";
                        param.queriesResultCommand = HARMONIC_STATE;
                        param.queriesResultCommand += "?";
                        param.commandGroup = (int)WTCmdResults.HARMONIC_STATE_OFF;
                        break;
                    // Codes outside the update-rate range leave both strings empty here.
                    default:
                        MakeOtherFloatCommand(param);
                        break;
                }
            }
            return param;
        }

        /// <summary>
        /// Turns the reply in strSettedVal into an outcome: SET_OK when the device took the
        /// requested setting, otherwise a code for the state it reports, or SET_ERR by default.
        /// Routing is by commandValue: below 8000 to the power parser, below 9000 to the motor
        /// parser, the rest through the switch.
        /// </summary>
        public virtual WTCmdResults ParseCommandResult(WTCmdParam cmd)
        {
            WTCmdResults cmdRet = WTCmdResults.SET_ERR;
            if (cmd.commandValue < 8000)
            {
                cmdRet = ParsePowerCommandResult(cmd);
            }
            else if (cmd.commandValue < 9000)
            {
                cmdRet = ParseMoterCommandResult(cmd);
            }
            else
            {
                switch (cmd.commandValue)
                {
                    // For integration, a reply of RES, STAR or STOP is SET_OK when it matches the
                    // command and otherwise names the state found; any other reply keeps SET_ERR.
                    case (int)WTCmdResults.INTEG_RESet:
                        if (cmd.strSettedVal == "RES")
                        {
                            cmdRet = WTCmdResults.SET_OK;
                        }
                        else if (cmd.strSettedVal == "STAR")
                        {
                            cmdRet = WTCmdResults.INTEG_START;
                        }
                        else if (cmd.strSettedVal == "STOP")
                        {
                            cmdRet = WTCmdResults.INTEG_STOP;
                        }
                        break;
                    case (int)WTCmdResults.INTEG_START:
                        if (cmd.strSettedVal == "STAR")
                        {
                            cmdRet = WTCmdResults.SET_OK;
                        }
                        else if (cmd.strSettedVal == "RES")
                        {
                            cmdRet = WTCmdResults.INTEG_RESet;
                        }
                        else if (cmd.strSettedVal == "STOP")
                        {
                            cmdRet = WTCmdResults.INTEG_STOP;
                        }
                        break;
                    case (int)WTCmdResults.INTEG_STOP:
                        if (cmd.strSettedVal == "STOP")
                        {
                            cmdRet = WTCmdResults.SET_OK;
                        }
                        else if (cmd.strSettedVal == "RES")
                        {
                            cmdRet = WTCmdResults.INTEG_RESet;
                        }
                        else if (cmd.strSettedVal == "STAR")
                        {
                            cmdRet = WTCmdResults.INTEG_START;
                        }
                        break;
                    case (int)WTCmdResults.WT_NULL_OFF:
                    case (int)WTCmdResults.LOCK_HOLD_OFF:
                    case (int)WTCmdResults.LOCK_TLOCK_OFF:
                    case (int)WTCmdResults.HARMONIC_STATE_OFF:
                        {
                            if (cmd.strSettedVal == "0")
                            {
                                cmdRet = WTCmdResults.SET_OK;
                            }
                            else
                            {
                                // A reply other than "0" yields the group value plus one.
                                cmdRet = (WTCmdResults)(cmd.commandGroup + 1);
                            }
                            break;
                        }
                    case (int)WTCmdResults.WT_NULL_ON:
                    case (int)WTCmdResults.LOCK_HOLD_ON:
                    case (int)WTCmdResults.LOCK_TLOCK_ON:
                    case (int)WTCmdResults.HARMONIC_STATE_ON:
                        {
                            if (cmd.strSettedVal == "1")
                            {
                                cmdRet = WTCmdResults.SET_OK;
                            }
                            else
                            {
                                // A reply other than "1" yields the group value, which is the OFF
                                // member set in MakeCommand.
                                cmdRet = (WTCmdResults)cmd.commandGroup;
                            }
                            break;
                        }
                    default:
                        // Only update-rate codes are parsed here; other codes reaching the default
                        // stay SET_ERR.
                        if (cmd.commandValue > (int)WTCmdResults.UPDDT_0 && cmd.commandValue <= (int)WTCmdResults.UPDDT_9)
                        {
                            // float.Parse throws on a reply that is not a number.
                            float fValue = float.Parse(cmd.strSettedVal, CultureInfo.InvariantCulture);
                            if (fValue == this.uCodeTable[cmd.codeIndex].fSetValue)
                            {
                                cmdRet = WTCmdResults.SET_OK;
                            }
                            else
                            {
                                // A different reply is looked up among all uCodeTable entries; for
                                // the 1 s code UPDDT_0 + 5, a reply of 0.5 matches the entry with
                                // code 4 and returns UPDDT_0 + 4.
                                cmdRet = GetCodeIndexByValue(uCodeTable, cmd.commandGroup, fValue, 0, uCodeTableLength);
                            }
                        }
                        break;
                }
            }
            return cmdRet;
        }

        /// <summary>
        /// Splits a code into element and type: the thousands digit is the element and the
        /// remainder selects an eCodeTable entry. Types 0, 20 and 40 switch auto on, types inside
        /// the fixed-range bounds set that range, and any other remainder leaves both strings
        /// empty.
        /// </summary>
        protected virtual void MakePowerCommand(WTCmdParam cmd)
        {
            cmd.commandString = "";
            cmd.queriesResultCommand = "";
            // For 2005: element 2, commandGroup 2000, type and codeIndex 5, giving
            // ":VOLTage:RANGE:ELEMent2 15V" and the query ":VOLTage:RANGE:ELEMent2?".
            int ElementIndex = cmd.commandValue / 1000;
            cmd.commandGroup = ElementIndex * 1000;
            int commandType = cmd.commandValue % 1000;
            cmd.commandType = commandType;
            cmd.codeIndex = commandType;
            if (cmd.commandType == this.uRangeStart)
            {
                cmd.commandString = String.Format(this.U_Auto, ElementIndex);
                cmd.commandString += " 1";
                cmd.queriesResultCommand = String.Format(this.U_Auto, ElementIndex);
                cmd.queriesResultCommand += "?";
            }
            else if (cmd.commandType == this.iRangeStart)
            {
                // Direct input with current auto; the combined query returns terminal and auto
                // state, which ParsePowerCommandResult checks for DIR.
                cmd.commandString = String.Format(this.I_DIRect, ElementIndex, ElementIndex, 1);
                cmd.queriesResultCommand = String.Format(this.I_QAuto, ElementIndex, ElementIndex);
            }
            else if (cmd.commandType == this.eiRangeStart)
            {
                // External sensor input with current auto; the same combined query is checked for
                // SENS.
                cmd.commandString = String.Format(this.I_EXTSensor, ElementIndex, ElementIndex, 1);
                cmd.queriesResultCommand = String.Format(this.I_QAuto, ElementIndex, ElementIndex);
            }
            else if (cmd.commandType > this.uRangeStart && cmd.commandType < this.uRangeEnd)
            {
                cmd.commandString = String.Format(this.U_Range, ElementIndex);
                cmd.commandString += this.eCodeTable[commandType].strSetValue;
                cmd.queriesResultCommand = String.Format(this.U_Range, ElementIndex);
                cmd.queriesResultCommand += "?";
            }
            else if (cmd.commandType > this.iRangeStart && cmd.commandType < this.iRangeEnd)
            {
                // Direct current ranges, for example 2027 sends ":CURRent:RANGE:ELEMent2 0.5A".
                cmd.commandString = String.Format(this.I_Range, ElementIndex);
                cmd.commandString += this.eCodeTable[commandType].strSetValue;
                cmd.queriesResultCommand = String.Format(this.I_Range, ElementIndex);
                cmd.queriesResultCommand += "?";
            }
            else if (cmd.commandType > this.eiRangeStart && cmd.commandType < this.eiRangeEnd)
            {
                // External sensor ranges use the same current range command, with the voltage
                // texts from entries 41 to 48.
                cmd.commandString = String.Format(this.I_Range, ElementIndex);
                cmd.commandString += this.eCodeTable[commandType].strSetValue;
                cmd.queriesResultCommand = String.Format(this.I_Range, ElementIndex);
                cmd.queriesResultCommand += "?";
            }
        }
        /// <summary>
        /// Motor codes are offsets from 8100: 0 turns speed auto on, 10 torque auto, 1 to 5 set a
        /// speed range and 11 to 15 a torque range. commandGroup is 8100 for speed and 8110 for
        /// torque, and other offsets leave both strings empty.
        /// </summary>
        protected virtual void MakeMotorCommand(WTCmdParam cmd)
        {
            cmd.commandString = "";
            cmd.queriesResultCommand = "";
            cmd.commandGroup = 8100;
            int commandType = cmd.commandValue - 8100;
            cmd.commandType = commandType;
            if (cmd.commandType == this.mSpeedStart)
            {
                cmd.commandString = this.SPEed_AUTO;
                cmd.commandString += " 1";
                cmd.queriesResultCommand = this.SPEed_AUTO;
                cmd.queriesResultCommand += "?";
            }
            else if (cmd.commandType == this.mTorqueStart)
            {
                cmd.commandString = this.TORQue_AUTO;
                cmd.commandString += " 1";
                cmd.queriesResultCommand = this.TORQue_AUTO;
                cmd.queriesResultCommand += "?";
            }
            else if (cmd.commandType > this.mSpeedStart && cmd.commandType < this.mSpeedEnd)
            {
                // For 8103: type and codeIndex 3, sending ":MOTor:SPEed:AUTO 0;:MOTor:SPEed:RANge
                // 5V".
                cmd.codeIndex = commandType;
                cmd.commandString = this.SPEed_RANGE;
                cmd.commandString += this.mCodeTable[cmd.codeIndex].strSetValue;
                cmd.queriesResultCommand = this.SPEed_QRANGE;
            }
            else if (cmd.commandType > this.mTorqueStart && cmd.commandType < this.mTorqueEnd)
            {
                // For 8113: commandGroup 8110 and codeIndex 3, sending ":MOTor:TORQue:AUTO
                // 0;:MOTor:TORQue:RANge 5V".
                cmd.commandGroup += 10;
                cmd.codeIndex = commandType % 10;
                cmd.commandString = this.TORQue_RANGE;
                cmd.commandString += this.mCodeTable[cmd.codeIndex].strSetValue;
                cmd.queriesResultCommand = this.TORQue_QRANGE;
            }
        }
        /// <summary>
        /// Treats codes above UPDDT_0 up to UPDDT_9 as update rates; UPDDT_0 + 5 gives codeIndex 4
        /// and the command ":RATE 1s". commandGroup is UPDDT_0 for every code reaching here,
        /// matched or not.
        /// </summary>
        protected virtual void MakeOtherFloatCommand(WTCmdParam cmd)
        {
            cmd.commandString = "";
            cmd.queriesResultCommand = "";
            cmd.commandGroup = (int)WTCmdResults.UPDDT_0;
            cmd.commandType = 0;
            if (cmd.commandValue > (int)WTCmdResults.UPDDT_0 && cmd.commandValue <= (int)WTCmdResults.UPDDT_9)
            {
                cmd.codeIndex = cmd.commandValue - (int)WTCmdResults.UPDDT_0 - 1;
                cmd.commandString = this.UPDate_RATE;
                cmd.commandString += this.uCodeTable[cmd.codeIndex].strSetValue;
                cmd.queriesResultCommand = this.UPDate_RATE;
                cmd.queriesResultCommand += "?";
            }
        }

        //--------------------------------------------
        protected virtual WTCmdResults ParsePowerCommandResult(WTCmdParam cmd)
        {
            // Checks power replies by codeIndex, which equals the type remainder: 0, 20 and 40
            // expect the auto state, and the fixed ranges parse the reported value. A mismatch in
            // a fixed range returns the element group plus the code whose table value equals the
            // reply, or 0 cast to WTCmdResults if none does.
            WTCmdResults cmdRet = WTCmdResults.SET_ERR;
            if (cmd.codeIndex == 0)
            {
                if (cmd.strSettedVal == "1")
                {
                    cmdRet = WTCmdResults.SET_OK;
                }
                else
                {
                    cmdRet = WTCmdResults.SET_AUTO_NG;
                }
            }
            else if (cmd.codeIndex == 20)
            {
                if (cmd.strSettedVal.StartsWith("DIR"))//this.I_DIRect
                {
                    // IndexOf returns -1 when the reply has no ';', and Substring(0) then takes
                    // the whole reply, so a bare "DIR" is compared whole and does not equal "1".
                    int starti = cmd.strSettedVal.IndexOf(';');
                    string strVaild = cmd.strSettedVal.Substring(starti + 1);
                    if (strVaild == "1")
                    {
                        cmdRet = WTCmdResults.SET_OK;
                    }
                    else
                    {
                        cmdRet = WTCmdResults.SET_AUTO_NG;
                    }
                }
                else
                {
                    cmdRet = WTCmdResults.SET_AUTO_NG;
                }
            }
            else if (cmd.codeIndex == 40)
            {
                if (cmd.strSettedVal.StartsWith("SENS"))//this.I_EXTSensor
                {
                    int starti = cmd.strSettedVal.IndexOf(';');
                    string strVaild = cmd.strSettedVal.Substring(starti + 1);
                    if (strVaild == "1")
                    {
                        cmdRet = WTCmdResults.SET_OK;
                    }
                    else
                    {
                        cmdRet = WTCmdResults.SET_AUTO_NG;
                    }
                }
                else
                {
                    cmdRet = WTCmdResults.SET_AUTO_NG;
                }
            }
            else if (cmd.commandType > this.uRangeStart && cmd.commandType < this.uRangeEnd)
            {
                // Code 2005 expects 15; a reply of 30 finds entry 6 and returns 2006.
                float dValue = float.Parse(cmd.strSettedVal, CultureInfo.InvariantCulture);
                if (dValue == this.eCodeTable[cmd.codeIndex].fSetValue)
                {
                    cmdRet = WTCmdResults.SET_OK;
                }
                else
                {
                    cmdRet = GetCodeIndexByValue(eCodeTable, cmd.commandGroup, dValue, this.uRangeStart, this.uRangeEnd);
                }
            }
            else if (cmd.commandType > this.iRangeStart && cmd.commandType < this.iRangeEnd)
            {
                if (cmd.strSettedVal.StartsWith("EXT"))//this.I_EXTSensor
                {
                    // Text after the first comma is parsed; a reply without a comma is parsed
                    // whole, by the same -1 + 1 step.
                    float dValue = float.Parse(cmd.strSettedVal.Substring(cmd.strSettedVal.IndexOf(',') + 1), CultureInfo.InvariantCulture);
                    if (dValue == this.eCodeTable[cmd.codeIndex].fSetValue)
                    {
                        cmdRet = WTCmdResults.SET_OK;
                    }
                    else
                    {
                        cmdRet = GetCodeIndexByValue(eCodeTable, cmd.commandGroup, dValue, this.iRangeStart, this.iRangeEnd);
                    }
                }
                else//this.I_DIRect
                {
                    // As above, a reply with no comma gives starti -1 and the whole reply is
                    // parsed.
                    int starti = cmd.strSettedVal.IndexOf(',');
                    string strVaild = cmd.strSettedVal.Substring(starti + 1);
                    float dValue = float.Parse(strVaild, CultureInfo.InvariantCulture);
                    if (dValue == this.eCodeTable[cmd.codeIndex].fSetValue)
                    {
                        cmdRet = WTCmdResults.SET_OK;
                    }
                    else
                    {
                        cmdRet = GetCodeIndexByValue(eCodeTable, cmd.commandGroup, dValue, this.iRangeStart, this.iRangeEnd);
                    }
                }
            }
            else if (cmd.commandType > this.eiRangeStart && cmd.commandType < this.eiRangeEnd)
            {
                if (cmd.strSettedVal.StartsWith("EXT"))//this.I_EXTSensor
                {
                    int starti = cmd.strSettedVal.IndexOf(',');
                    string strVaild = cmd.strSettedVal.Substring(starti + 1);

                    float dValue = float.Parse(strVaild, CultureInfo.InvariantCulture);
                    if (dValue == this.eCodeTable[cmd.codeIndex].fSetValue)
                    {
                        cmdRet = WTCmdResults.SET_OK;
                    }
                    else
                    {
                        cmdRet = GetCodeIndexByValue(eCodeTable, cmd.commandGroup, dValue, this.eiRangeStart, this.eiRangeEnd);
                    }
                }
                else//this.I_DIRect
                {
                    float dValue = float.Parse(cmd.strSettedVal, CultureInfo.InvariantCulture);
                    cmdRet = GetCodeIndexByValue(eCodeTable, cmd.commandGroup, dValue, this.iRangeStart, this.iRangeEnd);
                }
            }
            return cmdRet;
        }
        /// <summary>
        /// Auto commands expect "1"; fixed ranges parse the reply and compare with mCodeTable. A
        /// mismatching speed reply is searched in positions 0 to 5 with group 8100; torque uses the
        /// same positions by shifting its bounds down by 10 and group 8110, so 8113 answered with
        /// 10 returns 8114.
        /// </summary>
        protected virtual WTCmdResults ParseMoterCommandResult(WTCmdParam cmd)
        {
            WTCmdResults cmdRet = WTCmdResults.SET_ERR;
            if (cmd.commandType == this.mSpeedStart || cmd.commandType == this.mTorqueStart)
            {
                if (cmd.strSettedVal == "1")
                {
                    cmdRet = WTCmdResults.SET_OK;
                }
                else
                {
                    cmdRet = WTCmdResults.SET_AUTO_NG;
                }
            }
            else if (cmd.commandType > this.mSpeedStart && cmd.commandType < this.mSpeedEnd)
            {
                float dValue = float.Parse(cmd.strSettedVal, CultureInfo.InvariantCulture);
                if (dValue == this.mCodeTable[cmd.codeIndex].fSetValue)
                {
                    cmdRet = WTCmdResults.SET_OK;
                }
                else
                {
                    cmdRet = GetCodeIndexByValue(mCodeTable, cmd.commandGroup, dValue, this.mSpeedStart, this.mSpeedEnd);
                }
            }
            else if (cmd.commandType > this.mTorqueStart && cmd.commandType < this.mTorqueEnd)
            {
                float dValue = float.Parse(cmd.strSettedVal, CultureInfo.InvariantCulture);
                if (dValue == this.mCodeTable[cmd.codeIndex].fSetValue)
                {
                    cmdRet = WTCmdResults.SET_OK;
                }
                else
                {
                    cmdRet = GetCodeIndexByValue(mCodeTable, cmd.commandGroup, dValue, (this.mTorqueStart - 10), (this.mTorqueEnd - 10));
                }
            }
            else
            {
                cmdRet = WTCmdResults.SET_ERR;
            }
            return cmdRet;
        }
        /// <summary>
        /// Returns commandGroup plus the code of the first entry in positions starti to endi - 1
        /// whose value equals val exactly; no match or a zero val gives 0 cast to WTCmdResults.
        /// Skipping zero keeps AUTO entries, whose value is 0, from matching.
        /// </summary>
        protected virtual WTCmdResults GetCodeIndexByValue(WTCmdItem[] codeTable, int commandGroup, float val, int starti, int endi)
        {
            int msgCode = 0;
            // A non-positive end means the whole table except its last entry; a start past the
            // table restarts at 0.
            if (endi <= 0)
            {
                endi = codeTable.Length - 1;
            }
            if (starti >= codeTable.Length)
            {
                starti = 0;
            }
            if (val != 0.0)
            {
                for (int i = starti; i < endi; ++i)
                {
                    if (codeTable[i].fSetValue == val)
                    {
                        msgCode = commandGroup + codeTable[i].lSetCode;
                        break;
                    }
                }
            }
            return (WTCmdResults)msgCode;
        }
        /// <summary>
        /// Sends one command and reads one line of reply. Transports other than the two SyncTM
        /// types get a newline appended; those two receive the command unchanged. On failure the
        /// command and any partial reply are logged and false is returned.
        /// </summary>
        protected bool SendAndRecvOneLine(IComm comm, string command, out string response)
        {
            response = "";
            if (!(comm is SyncTMComm) && !(comm is SyncTMCommProxy))
            {
                command += '\n';
            }
            bool result = comm.SendString(command);
            if (result)
            {
                // The reply is read up to CR LF; the parsers compare it without them.
                result = comm.RecvString(out response, new byte[] { 0x0D, 0x0A }, null);
                response = response.TrimEnd('\r', '\n');
            }
            if (!result)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    String.Format("SendAndRecvOneLine failed. cmd:{0}, response:{1}, result:{2}", command, response, result));
            }
            return result;
        }

        /// <summary>
        /// Same framing as SendAndRecvOneLine, without reading a reply.
        /// </summary>
        protected bool SendOneLine(IComm comm, string command)
        {
            if (!(comm is SyncTMComm) && !(comm is SyncTMCommProxy))
            {
                command += '\n';
            }
            bool result = comm.SendString(command);
            if (!result)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    String.Format("SendOneLine failed. cmd:{0}, result:{1}", command, result));
            }
            return result;
        }

        /// <summary>
        /// Receives one SCPI block and copies it into blockData, truncated to the buffer length; a
        /// 150000-byte block copied into the 102400-byte dataBuffer keeps its first 102400 bytes. A
        /// failed receive or a null block sets blockSize to 0 and logs.
        /// </summary>
        protected bool RecvBlockData(IComm comm, byte[] blockData, ref int blockSize)
        {
            byte[] data = null;
            bool result = comm.ReceiveSCPIBlock(ref data, 0, 2048);
            if (result && data != null)
            {
                blockSize = data.Length > blockData.Length ? blockData.Length : data.Length;
                Array.Copy(data, blockData, blockSize);
            }
            else
            {
                blockSize = 0;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    String.Format("RecvBlockData falied. result:{0}, blockSize:{1}", result, blockSize));
            }
            return result;
        }
    }
}
