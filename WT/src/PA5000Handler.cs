/*
 * Drives a measuring instrument over text commands, extending WTHandler with a measurement-mode
 * channel, per-module harmonic lists and flicker results. OnConnected declares the numeric items
 * and reads which input slots hold modules. When G5OptionOn is set and polling is not highSpeed,
 * it also sets up the harmonic list and the flicker function items. AppendExtChannels lays out
 * channels from the same moduleTypes and harmonicOrder, so those values must be in place for the
 * layout to match what ReadData parses. Each ReadData call first collects any pending command
 * result, then reads the display mode and fetches either the normal and harmonic binary blocks or
 * the flicker state, counter and function block. MakeCommand and ParseCommandResult add
 * display-mode commands (9500 range) and flicker-control commands (9600 range) and pass every
 * other value to the base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MelviRix.Data.Core;
using MelviRix.Driver;


namespace MelviRix.Driver {
	public class PA5000Handler : WTHandler {

		/// <summary>
		/// Sizes moduleTypes and flickModuleNos; entries of the module reply beyond seven are
		/// ignored by ReadModuleInfo.
		/// </summary>
		protected const int maxModuleNum = 7;

		/// <summary>
		/// Eight flicker values per module: Time, UN, FU, Dc, Dmax, Tmax, Pst, Plt, in the same
		/// order in PrepareReadFlickData, AppendExtChannels and ParseFlickData.
		/// </summary>
		protected const int flickChNumPerModule = 8;

		/// <summary>
		/// Binary block query whose values ReadData parses into channels starting at
		/// harmonicChStartNo.
		/// </summary>
		protected const string sendQueryListMessage = ":NUMeric:List:VALue?";

		/// <summary>
		/// Binary block query returning the flicker items that PrepareReadFlickData last
		/// configured.
		/// </summary>
		protected const string sendQueryFlickMessage = ":NUMeric:FLICker:FUNCtion:VALue?";

		/// <summary>
		/// Used both by ReadFlickState and as the result query of every 9600-range command.
		/// </summary>
		protected const string sendQueryFlickState = ":FLICKER:STATE?";
		/// <summary>
		/// 测量模式   select the measurement mode 
		/// </summary>
		/// <remarks>
		/// <para>IECHarm：谐波        </para>
		/// <para>FLICker：闪烁         </para>
		/// <para>NORMal：通常         </para>
		/// </remarks>
		protected const string cmdMeasMode = ":DISPLAY:Mode";

		/// <summary>
		/// True when the poll interval is 20 ms or less; it turns off mode reading, harmonic lists
		/// and flicker handling.
		/// </summary>
		protected bool highSpeed;

		/// <summary>
		/// One trimmed module identifier per input slot from :INPUT:MODULE?; a null or empty slot
		/// means no module there.
		/// </summary>
		protected string[] moduleTypes = new string[maxModuleNum];

		/// <summary>
		/// Set in OnConnected for each valid slot whose :FLICKER:ELEMENTn? reply is exactly "1";
		/// only these slots get flicker items and parsed values.
		/// </summary>
		protected bool[] flickModuleNos = new bool[maxModuleNum];

		protected DateTime sendQueryDataCmdTime = DateTime.MinValue;

		/// <summary>
		/// Stays Normal when highSpeed, because ReadMeasureMode is then skipped, so ReadData always
		/// takes the normal data path.
		/// </summary>
		protected MeasureModes measMode;

		/// <summary>
		/// Zero until AppendExtChannels adds the MeasureMode channel; ReadData reports the mode
		/// only when this is above zero.
		/// </summary>
		protected int measModeChNo;

		/// <summary>
		/// Harmonic channels are numbered from here, contiguously across valid modules.
		/// </summary>
		protected const int harmonicChStartNo = 1001;

		/// <summary>
		/// Gates every harmonic and flicker feature; nothing in this class sets it to false.
		/// </summary>
		protected bool G5OptionOn = true;

		protected int harmonicOrder = 100;

		/// <summary>
		/// Flicker channels: state at 9001, counter at 9002, per-module blocks from 9003.
		/// </summary>
		protected const int flickStartNo = 9001;

		protected int flickStateChNo;

		protected int flickCounterChNo;

		protected int flickChStartNo;

		/// <summary>
		/// Last flicker counter seen; reset to 0 on connect and by any 9600-range command so the
		/// next nonzero counter is treated as a change.
		/// </summary>
		protected int flickCurrentCount = 0;


		/// <summary>
		/// The numeric value of a mode is what the MeasureMode channel reports, hence its range 0
		/// to 2.
		/// </summary>
		protected enum MeasureModes {
			Normal = 0,
			IECHarm,
			Flicker,
		}

		/// <summary>
		/// The numeric value of a state is what the flicker state channel reports, hence its range
		/// 0 to 4.
		/// </summary>
		protected enum FlickStates {
			RESet = 0,
			INITialize,
			READy,
			STARt,
			COMPlete,
		}

		/// <summary>
		/// Motor templates take the element number as {0}; the RANGE templates switch auto off
		/// before setting the range.
		/// </summary>
		public PA5000Handler(IComm comm, WTSetting setting) : base(comm, setting) { 
			
			SPEed_RANGE = ":MOTor{0}:SPEed:AUTO 0;:MOTor{0}:SPEed:RANge";			
			SPEed_QRANGE = ":MOTor{0}:SPEed:RANge?";
			SPEed_AUTO =":MOTor{0}:SPEed:AUTO";

			TORQue_RANGE = ":MOTor{0}:TORQue:AUTO 0;:MOTor{0}:TORQue:RANge";
			TORQue_QRANGE = ":MOTor{0}:TORQue:RANge?";
			TORQue_AUTO = ":MOTor{0}:TORQue:AUTO";

			UPDate_RATE = ":UPDate:RATE";


			// 默认interval毫秒等于或小于20的为highSpeed
			highSpeed = (setting.IntervalMS <= 20);
			// The excess is removed from the caller's setting object itself, e.g. 300 items become
			// 255 via RemoveRange(255, 45).
			if (setting.ItemList.Count > 255) {
				setting.ItemList.RemoveRange(255, setting.ItemList.Count - 255);
			}
		}

		/// <summary>
		/// Each send runs only while every earlier one succeeded, so the first failure skips the
		/// rest and is returned; the result of Remote_On does not change b.
		/// </summary>
		protected override bool OnConnected() {
			bool b = SendOneLine(comm, sendSetMessageFormat);
			Thread.Sleep(100);
			// The item count is declared before the items themselves are sent.
			int th = setting.ItemList.Count;

			if (b) {
				string sendMsg = String.Format(sendSetNumberMessage, th);
				b = SendOneLine(comm, sendMsg);
			}
			Thread.Sleep(100);

			for (int i = 0; i < setting.ItemList.Count && b; i++) {
				WTFuncItem item = setting.ItemList[i];
				string itemFormat = sendSetItemsMessage;
				// Each item line is the item prefix, the item index, a space, then the item
				// command.
				itemFormat += item.Index + " ";
				itemFormat += item.Command;
				b = SendOneLine(comm, itemFormat);
			}

			if (b) {
				SendOneLine(comm, Remote_On);
			}

			// 2012-09-10 add check if WT5000 has G5 option
			if (b) {
				b = ReadOption();
			}

			if (b) {
				b = ReadModuleInfo();
			}

			// Harmonic and flicker setup is skipped entirely in high-speed polling or without the
			// option.
			if (b && G5OptionOn && !highSpeed) {
				int moduleNum = CalcValidModuleNum();
				// Two list items per module share a total of 220 orders, with integer division: 2
				// modules give 220 / 4 = 55, 3 modules give 220 / 6 = 36.
				harmonicOrder = 220 / (moduleNum * 2);

				string msg = string.Format(":NUMeric:LIST:NUMber {0};ORD {1};SEL ALL;", moduleNum * 2, harmonicOrder);
				b = SendOneLine(comm, msg);

				// Item numbers run contiguously over valid modules only, e.g. modules in slots 1
				// and 3 get ITEM1/ITEM2 and ITEM3/ITEM4.
				int numIndex = 1;
				for (int i = 0; i < moduleTypes.Length && b; i++) {
					if (IsModuleValid(moduleTypes[i])) {
						int eNo = i + 1;
						// Arguments are evaluated left to right, so the first numIndex++ yields
						// the U item number and the second yields the next number for I.
						msg = string.Format(":NUMeric:LIST:ITEM{0} U,{1};ITEM{2} I,{1}",
							numIndex++, eNo, numIndex++);
						b = SendOneLine(comm, msg);
					}
				}

				// query flick parameter setting
				for (int i = 0; i < moduleTypes.Length && b; i++) {
					// Cleared before querying, so a slot whose module is gone or whose flicker is
					// off is not left flagged from an earlier connect.
					flickModuleNos[i] = false;
					if (IsModuleValid(moduleTypes[i])) {
						int eNo = i + 1;
						
						msg = string.Format(":FLICKER:ELEMENT{0}?", eNo);
						string r = "";
						b = SendAndRecvOneLine(comm, msg, out r);
						// Only an exact "1" after trimming, case aside, enables flicker for the
						// module.
						if (b && r.Trim().ToUpper() == "1") {
							flickModuleNos[i] = true;
						}
					}
				}
				// Configures the counter-less flicker items and restarts counter tracking; its own
				// success is not checked.
				PrepareReadFlickData(0);
				flickCurrentCount = 0;
			}
			return b;
		}


		/// <summary>
		/// Decodes commandValue as 8000 + element * 100 + value, sets commandGroup to 8000 +
		/// element * 100, and fills the command and its result query. If no case matches, both
		/// strings stay empty.
		/// </summary>
		protected override void MakeMotorCommand(WTCmdParam cmd) {
			cmd.commandString = "";
			cmd.queriesResultCommand = "";
			// for WT5000
			// 	group :	S1 G.S23, T1
			int element = (cmd.commandValue - 8000) / 100;
			cmd.commandGroup = 8000 + element * 100;
			int value = (cmd.commandValue - 8000) % 100;

			if (value == mSpeedStart) {
				// Speed commands apply only to elements 1 and 3; for other elements the value
				// falls through to the torque checks.
				if (element == 1 || element == 3) {
					cmd.commandString = string.Format(SPEed_AUTO, element);
					cmd.commandString += " 1";
					cmd.queriesResultCommand = string.Format(SPEed_AUTO, element);
					cmd.queriesResultCommand += "?";
					return;
				}
			}

			if (value == mTorqueStart) {
				cmd.commandString = string.Format(TORQue_AUTO, element);
				cmd.commandString += " 1";
				cmd.queriesResultCommand = string.Format(TORQue_AUTO, element);
				cmd.queriesResultCommand += "?";
				return;
			}

			if (value > mSpeedStart && value < mSpeedEnd) {
				if (element == 1 || element == 3) {
					// For speed the value itself is the index into mCodeTable.
					cmd.codeIndex = value;
					// The template uses {0} twice, so both MOTor numbers come from the first
					// argument.
					cmd.commandString = String.Format(SPEed_RANGE, element, element);
					cmd.commandString += mCodeTable[cmd.codeIndex].strSetValue;
					cmd.queriesResultCommand = String.Format(SPEed_QRANGE, element);
					return;
				}
			}

			if (value > mTorqueStart && value < mTorqueEnd) {
				// Torque ranges get their own group, 10 above torque auto, and take the code index
				// from the value's last digit, e.g. 23 gives index 3.
				cmd.commandGroup += 10;
				int idx = (value % 10);
				cmd.commandString = String.Format(TORQue_RANGE, element, element);
				cmd.commandString += mCodeTable[idx].strSetValue;
				cmd.queriesResultCommand = String.Format(TORQue_QRANGE, element);
				return;
			}
		}

		/// <summary>
		/// 2012-11-26 override 读出基本信息
		/// </summary>
		/// <param name="serialNo"></param>
		/// <param name="interval"></param>
		/// <param name="fifoMode"></param>
		/// <returns></returns>
		public override bool ReadBasicInfo(out string serialNo, out TimeSpan interval, out bool fifoMode) {
			// After the base info, the option and module types are read as well, so moduleTypes is
			// filled on this path too.
			bool b = base.ReadBasicInfo(out serialNo, out interval, out fifoMode);
			if (b) {
				b = ReadOption();
			}

			if (b) {
				b = ReadModuleInfo();
			}

			return b;
		}

		public override bool AppendExtChannels(IComm comm, List<ChannelInfo> channels) {
			// Extra channels are added only after the base channels succeed and only with the
			// option outside high-speed polling.
			bool b = base.AppendExtChannels(comm, channels);

			//2012-09-25 add for G5 Option
			if (b && G5OptionOn && !highSpeed) {
				// Numbered right after the existing channels, unlike the harmonic and flicker
				// blocks, which use fixed starting numbers.
				ChannelInfo chModeInfo = new ChannelInfo() {
					no = channels.Count + 1,
					tagNo = "MeasureMode",
					tagComment = "MeasureMode",
					decimalPoint = 0,
					min = 0,
					max = 2,
					unit = "",
					type = 4,
				};
				channels.Add(chModeInfo);
				measModeChNo = chModeInfo.no;

				int eNo = harmonicChStartNo;

				// Each valid module gets 2 * (harmonicOrder + 2) channels: U_Total, U_DC,
				// U_1..U_n, then I_Total, I_DC, I_1..I_n. With 55 orders, module one takes
				// 1001..1114 and the next valid module 1115..1228.
				for (int k = 0; k < moduleTypes.Length; k++) {
					if (IsModuleValid(moduleTypes[k])) {
						ChannelInfo chInfo = new ChannelInfo() {
							no = eNo++,
							tagNo = string.Format("H{0}:U_Total", k + 1),
							tagComment = string.Format("H_E{0}:U_Total", k + 1),
							decimalPoint = 3,
							min = 0,
							max = 1000,
							unit = "V",
							type = 4,
						};
						channels.Add(chInfo);

						chInfo = new ChannelInfo() {
							no = eNo++,
							tagNo = string.Format("H{0}:U_DC", k + 1),
							tagComment = string.Format("H_E{0}:U_DC", k + 1),
							decimalPoint = 3,
							min = 0,
							max = 1000,
							unit = "V",
							type = 4,
						};
						channels.Add(chInfo);

						for (int n = 0; n < harmonicOrder; n++) {
							chInfo = new ChannelInfo() {
								no = eNo++,
								tagNo = string.Format("H{0}:U_{1}", k + 1, n + 1),
								tagComment = string.Format("H_E{0}:U_{1}", k + 1, n + 1),
								decimalPoint = 3,
								min = 0,
								max = 1000,
								unit = "V",
								type = 4,
							};
							channels.Add(chInfo);
						}

						chInfo = new ChannelInfo() {
							no = eNo++,
							tagNo = string.Format("H{0}:I_Total", k + 1),
							tagComment = string.Format("H_E{0}:I_Total", k + 1),
							decimalPoint = 3,
							min = 0,
							max = 400,
							unit = "A",
							type = 4,
						};
						channels.Add(chInfo);

						chInfo = new ChannelInfo() {
							no = eNo++,
							tagNo = string.Format("H{0}:I_DC", k + 1),
							tagComment = string.Format("H_E{0}:I_DC", k + 1),
							decimalPoint = 3,
							min = 0,
							max = 400,
							unit = "A",
							type = 4,
						};
						channels.Add(chInfo);

						for (int n = 0; n < harmonicOrder; n++) {
							chInfo = new ChannelInfo() {
								no = eNo++,
								tagNo = string.Format("H{0}:I_{1}", k + 1, n + 1),
								tagComment = string.Format("H_E{0}:I_{1}", k + 1, n + 1),
								decimalPoint = 3,
								min = 0,
								max = 400,
								unit = "A",
								type = 4,
							};
							channels.Add(chInfo);
						}
					}
				}

				// add flick channels
				eNo = flickStartNo;
				ChannelInfo stateCh = new ChannelInfo() {
					no = eNo++,
					tagNo = string.Format("F{0}:State", 1),
					tagComment = string.Format("F_E{0}:State", 1),
					decimalPoint = 0,
					min = 0,
					max = 4,
					unit = "",
					type = 4,
				};
				channels.Add(stateCh);
				flickStateChNo = stateCh.no;

				ChannelInfo counterCh = new ChannelInfo() {
					no = eNo++,
					tagNo = string.Format("F{0}:Count", 1),
					tagComment = string.Format("F_E{0}:Count", 1),
					decimalPoint = 0,
					min = 0,
					max = 100,
					unit = "",
					type = 4,
				};
				channels.Add(counterCh);
				flickCounterChNo = counterCh.no;
				// Per-module flicker blocks start right after the counter channel, at 9003.
				flickChStartNo = flickCounterChNo + 1;

				// Every valid module gets a block of eight, even with flicker off, which
				// ParseFlickData mirrors when placing values.
				for (int k = 0; k < moduleTypes.Length; k++) {
					if (IsModuleValid(moduleTypes[k])) {
						ChannelInfo chInfo = new ChannelInfo() {
							no = eNo++,
							tagNo = string.Format("F{0}:Time", k + 1),
							tagComment = string.Format("F_E{0}:Time", k + 1),
							decimalPoint = 0,
							min = 0,
							max = 10000,
							unit = "s",
							type = 4,
						};
						channels.Add(chInfo);

						chInfo = new ChannelInfo() {
							no = eNo++,
							tagNo = string.Format("F{0}:UN", k + 1),
							tagComment = string.Format("F_E{0}:UN", k + 1),
							decimalPoint = 4,
							min = 0,
							max = 1000,
							unit = "V",
							type = 4,
						};
						channels.Add(chInfo);

						chInfo = new ChannelInfo() {
							no = eNo++,
							tagNo = string.Format("F{0}:FU", k + 1),
							tagComment = string.Format("F_E{0}:FU", k + 1),
							decimalPoint = 4,
							min = 0,
							max = 100,
							unit = "Hz",
							type = 4,
						};
						channels.Add(chInfo);

						// Dc, Dmax, Tmax, Pst, Plt
						chInfo = new ChannelInfo() {
							no = eNo++,
							tagNo = string.Format("F{0}:Dc", k + 1),
							tagComment = string.Format("F_E{0}:Dc", k + 1),
							decimalPoint = 4,
							min = 0,
							max = 5,
							unit = "%",
							type = 4,
						};
						channels.Add(chInfo);

						chInfo = new ChannelInfo() {
							no = eNo++,
							tagNo = string.Format("F{0}:Dmax", k + 1),
							tagComment = string.Format("F_E{0}:Dmax", k + 1),
							decimalPoint = 4,
							min = 0,
							max = 5,
							unit = "%",
							type = 4,
						};
						channels.Add(chInfo);

						chInfo = new ChannelInfo() {
							no = eNo++,
							tagNo = string.Format("F{0}:Tmax", k + 1),
							tagComment = string.Format("F_E{0}:Tmax", k + 1),
							decimalPoint = 4,
							min = 0,
							max = 5,
							unit = "ms",
							type = 4,
						};
						channels.Add(chInfo);

						chInfo = new ChannelInfo() {
							no = eNo++,
							tagNo = string.Format("F{0}:Pst", k + 1),
							tagComment = string.Format("F_E{0}:Pst", k + 1),
							decimalPoint = 4,
							min = 0,
							max = 5,
							unit = "",
							type = 4,
						};
						channels.Add(chInfo);

						chInfo = new ChannelInfo() {
							no = eNo++,
							tagNo = string.Format("F{0}:Plt", k + 1),
							tagComment = string.Format("F_E{0}:Plt", k + 1),
							decimalPoint = 4,
							min = 0,
							max = 5,
							unit = "",
							type = 4,
						};
						channels.Add(chInfo);
					}
				}
			}

			return b;
		}

		/// <summary>
		/// Returns false at the first failed exchange; dataDict then holds whatever was collected
		/// before it.
		/// </summary>
		public override bool ReadData(out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged) {
			dataTime = DateTime.Now;
			dataDict = new Dictionary<int, List<double>>();
			configChanged = false;

			bool b = true;

			// A pending command is checked first so its result is available before data is polled.
			if (cmdParam != null) {
				b = ReadCommandResult();
			}

			if (b) {
				// While a display-mode change is pending, no data is read this cycle, since the
				// mode decides which queries apply.
				if (cmdParam == null || cmdParam.commandGroup != 9500) {

					//2012-08-31 add read measure mode for validate data
					if (!highSpeed) {
						b = ReadMeasureMode(out measMode);
						if (b && measModeChNo > 0) {
							dataDict.Add(measModeChNo, new List<double> {(int)measMode});
						}
					}

					
					if (b) {
						// 轮询数据 Query data

						if (measMode == MeasureModes.Normal || measMode == MeasureModes.IECHarm) {
							// Normal and harmonic modes share the same item query, parsed into
							// channels from 1 by ParseData.
							b = SendOneLine(comm, sendQueryDataMessage);
							sendQueryDataCmdTime = DateTime.Now;
							if (b) {
								//2012-09-24 modified for binary data
								int rb = 0;
								//" #156408"
								b = RecvBlockData(comm, dataBuffer, ref rb);
								if (b && rb > 0) {
									ParseData(dataBuffer, rb, dataDict);
								}
							}
							// read harmonic list data
							if (b && G5OptionOn && !highSpeed) {
								b = SendOneLine(comm, sendQueryListMessage);
								if (b) {
									int rb = 0;
									b = RecvBlockData(comm, dataBuffer, ref rb);
									if (b && rb > 0) {
										ParseBinaryData(dataBuffer, rb, harmonicChStartNo, dataDict);
									}
								}
							}


						}
						else if (G5OptionOn && !highSpeed) {
							FlickStates fs = FlickStates.RESet;
							b = ReadFlickState(out fs);
							if (b) {
								dataDict.Add(flickStateChNo, new List<double> { (int)fs });
							}

							string val = "";
							if (b) {
								b = SendAndRecvOneLine(comm, ":NUMeric:FLICker:COUNt?", out val);
							}
							
							int cnt = 0;
							// The counter channel is written only when the reply parses; otherwise
							// cnt stays 0 and is still compared below.
							if (b && Int32.TryParse(val, out cnt)) {
								dataDict.Add(flickCounterChNo, new List<double> { cnt });
							}

							bool counterChanged = false;

							// A new counter, e.g. 2 to 3, reconfigures the items with counter 3
							// before the query, so this read returns that period's values.
							if (cnt != flickCurrentCount) {
								flickCurrentCount = cnt;

								counterChanged = true;
							}

							// counter 发生变化才重新设置数据
							if (counterChanged) {
								PrepareReadFlickData(flickCurrentCount);
							}

							if (b) {
								b = SendOneLine(comm, sendQueryFlickMessage);
							}
							if (b) {
								int rb = 0;
								//" #156408"
								b = RecvBlockData(comm, dataBuffer, ref rb);
								if (b && rb > 0) {
									ParseFlickData(dataBuffer, rb, flickChStartNo, dataDict);
								}
							}

							// 2013-02-28 移到out if之下，否则test 1第一次结束后无法读出数据
							// 当检测计数变化后读取flick数据
							if (counterChanged && fs != FlickStates.COMPlete) {
								PrepareReadFlickData(0);
							}

							// Fills the same two trailing channels that ParseData fills in the
							// normal path: a 0 and the last command result.
							dataDict.Add(setting.ItemList.Count + 1, new List<double>() { 0 });
							dataDict.Add(setting.ItemList.Count + 2, new List<double>() { (int)cmdResult });

						}
					}
				}
			}
			return b;
		}


		/// <summary>
		/// Item values map to channels from 1; channels count+1 and count+2 then take 0 and the
		/// last command result. Dictionary.Add throws if either key is already present.
		/// </summary>
		protected override void ParseData(byte[] buffer, int bufferSize, Dictionary<int, List<double>> datas) {

			ParseBinaryData(buffer, bufferSize, 1, datas);
			datas.Add(setting.ItemList.Count + 1, new List<double>() { 0 });
			datas.Add(setting.ItemList.Count + 2, new List<double>() { (int)cmdResult });
		}

		protected static int CalcTimeDiff(double devUtcTime, double devUtcNanoSeconds, DateTime pcTime, out DateTime devTime) {
			// The device time is seconds since 1970 plus a nanosecond part, and dividing by 100
			// turns that part into 100 ns ticks; the return value is PC time minus device time in
			// milliseconds.
			devTime = (new DateTime(1970, 1, 1)).AddSeconds(devUtcTime).AddTicks((long)(devUtcNanoSeconds / 100));
			// E.g. a PC time 250.4 ms after the device time returns 250; a positive result means
			// the PC clock is ahead.
			return (int)Math.Round((pcTime - devTime).TotalMilliseconds);
		}

		public override WTCmdParam MakeCommand(int commandValue) {
			WTCmdParam cmd = new WTCmdParam();
			cmd.commandValue = commandValue;

			// Display-mode commands are given 6 s before execution; values 9503..9599 leave the
			// command strings unset.
			if (commandValue >= 9500 && commandValue < 9600) {
				cmd.executeTime = DateTime.Now.AddSeconds(6);
				switch (cmd.commandValue) {
					case 9500:
						cmd.commandString = ":DISPLAY:Mode NORM";
						// The result query is ":DISPLAY:Mode?", answered in ParseCommandResult.
						cmd.queriesResultCommand = cmdMeasMode;
						cmd.queriesResultCommand += "?";
						cmd.commandGroup = 9500;
						break;
					case 9501:
						cmd.commandString = ":DISPLAY:Mode IECH";
						cmd.queriesResultCommand = cmdMeasMode;
						cmd.queriesResultCommand += "?";
						cmd.commandGroup = 9500;
						break;
					case 9502:
						cmd.commandString = ":DISPLAY:Mode FLIC";
						cmd.queriesResultCommand = cmdMeasMode;
						cmd.queriesResultCommand += "?";
						cmd.commandGroup = 9500;
						break;
					default:
						break;
				}
			} else if (commandValue >= 9600 && commandValue < 9700) {
				cmd.executeTime = DateTime.Now.AddSeconds(1);
				// Any 9600-range value clears the counter, including ones with no matching case.
				flickCurrentCount = 0;
				switch (cmd.commandValue) {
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
					default:
						break;
				}

			} else {
				// Every other value, motor commands included, is built by the base class.
				cmd = base.MakeCommand(commandValue);
			}
			return cmd;
		}

		public override WTCmdResults ParseCommandResult(WTCmdParam cmd) {
			// Stays SET_ERR when the reply matches none of the accepted short or long forms.
			WTCmdResults res = WTCmdResults.SET_ERR;

			if (cmd.commandValue >= 9500 && cmd.commandValue < 9600) {
				string val = cmd.strSettedVal.Trim().ToUpper();
				if (val == "NORM" || val == "NORMAL") {
					res = WTCmdResults.MEAS_NORMAL;
				} else if (val == "IECH" || val == "IECHARM") {
					res = WTCmdResults.MEAS_IECHARM;
				}
				// This check runs even after an earlier match, but the reply strings differ, so at
				// most one branch applies.
				if (val == "FLIC" || val == "FLICKER") {
					res = WTCmdResults.MEAS_FLICKER;
				}
			} else if (cmd.commandValue >= 9600 && cmd.commandValue < 9700) {
				string val = cmd.strSettedVal.Trim().ToUpper();
				if (val == "RES" || val == "RESET") {
					res = WTCmdResults.FLIC_RESET;
				}
				else if (val == "INIT" || val == "INITIALIZE") {
					res = WTCmdResults.FLIC_INITIALIZE;
				}
				else if (val == "READ" || val == "READY") {
					// A READY reply is reported as FLIC_INITIALIZE, and COMPLETE further down as
					// FLIC_START.
					res = WTCmdResults.FLIC_INITIALIZE;
				}
				else if (val == "STAR" || val == "START") {
					res = WTCmdResults.FLIC_START;
				} else if (val == "COMP" || val == "COMPLETE") {
					res = WTCmdResults.FLIC_START;
				}
			} else {
				res = base.ParseCommandResult(cmd);
			}

			return res;
		}

		/// <summary>
		/// 2012-09-25 add for flick data
		/// </summary>
		/// <param name="buffer"></param>
		/// <param name="bufferSize"></param>
		/// <param name="startChNo"></param>
		/// <param name="datas"></param>
		protected void ParseFlickData(byte[] buffer, int bufferSize, int startChNo, Dictionary<int, List<double>> datas) {
			List<double> firstDatas = new List<double>();
			byte[] val = new byte[4];
			// Trailing bytes short of a whole value are dropped, e.g. 70 bytes give 17 values.
			for (int i = 0; i < bufferSize / 4; i++) {
				// With big-endian transfer the four bytes are reversed so BitConverter reads them
				// in host order, as ParseBinaryData does.
				if (cmdByteOrder == WTCmdByteOrders.MSB_First) {
					for (int k = 0; k < 4; k++) {
						val[3 - k] = buffer[i * 4 + k];
					}
				} else {
					for (int k = 0; k < 4; k++) {
						val[k] = buffer[i * 4 + k];
					}
				}
				float fVal = BitConverter.ToSingle(val, 0);
				// The same bytes read as an integer let two exact bit patterns be replaced by NaN
				// and double.MaxValue; any other value is the float as read.
				int iVal = BitConverter.ToInt32(val, 0);
				double d = 0;
				if (iVal == 0x7E951BEE) {
					d = double.NaN;
				} else if (iVal == 0x7E94F56A) {
					d = double.MaxValue;
				} else {
					d = fVal;
				}
				firstDatas.Add(d);
			}

			int idx = 0;
			for (int i = 0; i < flickModuleNos.Length; i++) {
				if (flickModuleNos[i]) {
					// The channel start is fixed at eight per valid module, so a valid module
					// without flicker still leaves a gap; the values themselves are packed and
					// consumed in order only for modules with flicker on.
					int chNo = startChNo + moduleTypes.Take(i).Count(m => IsModuleValid(m)) * flickChNumPerModule;
					for (int k = 0; k < flickChNumPerModule; k++) {
						// Channels beyond the values received are left out rather than filled.
						if (idx < firstDatas.Count) {
							datas.Add(chNo + k, new List<double>() { firstDatas[idx++] });
						} 
					}
				}
			}
		}

		protected bool ReadOption() {
			// Leaves G5OptionOn as it is.
			return true;
		}

		protected bool ReadModuleInfo() {
			string val = "";
			bool b = SendAndRecvOneLine(comm, ":INPUT:MODULE?", out val);
			if (b) {
				val = val.Trim(new char[] { '\r', '\n' });
				string[] strs = val.Split(new char[] { ',' });
				// Slots with no entry in the reply keep their previous value, and entries past the
				// seventh are ignored.
				for (int i = 0; i < strs.Length && i < moduleTypes.Length; i++) {
					moduleTypes[i] = strs[i].Trim();
				}
			}
			return b;
		}

		protected bool ReadMeasureMode(out MeasureModes mode) {
			// Any unrecognized reply counts as Normal, and on a failed exchange the mode stays
			// Normal while false is returned.
			mode = MeasureModes.Normal;
			string val = "";
			bool b = SendAndRecvOneLine(comm, ":DISPLAY:Mode?", out val);
			if (b) {
				val = val.Trim(new char[] { '\r', '\n' }).ToUpper();
				if (val == "FLIC" || val == "FLICKER") {
					mode = MeasureModes.Flicker;
				} else if (val == "IECH" || val == "IECHARM") {
					mode = MeasureModes.IECHarm;
				} else {
					mode = MeasureModes.Normal;
				}
			}
			return b;
		}

		protected bool ReadFlickState(out FlickStates state) {
			// An unrecognized reply leaves the state at RESet.
			state = FlickStates.RESet;
			string val = "";
			bool b = SendAndRecvOneLine(comm, sendQueryFlickState, out val);
			if (b) {
				val = val.Trim(new char[] { '\r', '\n' }).ToUpper();
				if (val == "RES" || val == "RESET") {
					state = FlickStates.RESet;
				} else if (val == "INIT" || val == "INITIALIZE") {
					state = FlickStates.INITialize;
				} else if (val == "READ" || val == "READY") {
					state = FlickStates.READy;
				} else if (val == "STAR" || val == "START") {
					state = FlickStates.STARt;
				} else if (val == "COMP" || val == "COMPLETE") {
					state = FlickStates.COMPlete;
				}
			}
			return b;
		}

		/// <summary>
		/// 在PC程序里处理starIndex，每下次轮询都需要重新构造命令，浪费时间 2013-02-28
		/// </summary>
		/// <param name="counter"></param>
		/// <returns></returns>
		protected bool PrepareReadFlickData(int counter) {
			Console.WriteLine("PrepareReadFlickData, counter:{0}, time:{1}", counter, DateTime.Now.ToLongTimeString());
			bool b = true;
			int nCount = 1;
			List<String> sendMsgs = new List<string>();
			for (int i = 0; i < flickModuleNos.Length; i++) {
				if (flickModuleNos[i]) {
					int eNo = i + 1;
					if (counter > 0) {
						sendMsgs.Add(string.Format(":NUM:FLIC:FUNC:ITEM{0} TIME,{1},{2}", nCount++, eNo, counter));
						// 原始电压有效值 Urms
						sendMsgs.Add(string.Format(":NUM:FLIC:FUNC:ITEM{0} UN,{1},{2}", nCount++, eNo, counter));
						// 测量周波的周波频率平均值 Fu
						sendMsgs.Add(string.Format(":NUM:FLIC:FUNC:ITEM{0} FU,{1},{2}", nCount++, eNo, counter));
						// 闪烁过程中的电压变化最大值 Dc
						sendMsgs.Add(string.Format(":NUM:FLIC:FUNC:ITEM{0} DC,{1},{2}", nCount++, eNo, counter));
						//开始测量到现在为止的电压变化最大值 Dmax
						sendMsgs.Add(string.Format(":NUM:FLIC:FUNC:ITEM{0} DMAX,{1},{2}", nCount++, eNo, counter));
						// 在闪烁过程中保持着Dc的时间 Tmax
						sendMsgs.Add(string.Format(":NUM:FLIC:FUNC:ITEM{0} TMAX,{1},{2}", nCount++, eNo, counter));
						// 经过时间的Pst Pstn
						sendMsgs.Add(string.Format(":NUM:FLIC:FUNC:ITEM{0} PST,{1},{2}", nCount++, eNo, counter));
						//当前的瞬间Plt
						sendMsgs.Add(string.Format(":NUM:FLIC:FUNC:ITEM{0} PLT,{1},{2}", nCount++, eNo, counter));
					} else {
						sendMsgs.Add(string.Format(":NUM:FLIC:FUNC:ITEM{0} TIME,{1}", nCount++, eNo));
						// 原始电压有效值 Urms
						sendMsgs.Add(string.Format(":NUM:FLIC:FUNC:ITEM{0} UN,{1}", nCount++, eNo));
						// 测量周波的周波频率平均值 Fu
						sendMsgs.Add(string.Format(":NUM:FLIC:FUNC:ITEM{0} FU,{1}", nCount++, eNo));
						// 闪烁过程中的电压变化最大值 Dc
						sendMsgs.Add(string.Format(":NUM:FLIC:FUNC:ITEM{0} DC,{1}", nCount++, eNo));
						//开始测量到现在为止的电压变化最大值 Dmax
						sendMsgs.Add(string.Format(":NUM:FLIC:FUNC:ITEM{0} DMAX,{1}", nCount++, eNo));
						// 在闪烁过程中保持着Dc的时间 Tmax
						sendMsgs.Add(string.Format(":NUM:FLIC:FUNC:ITEM{0} TMAX,{1}", nCount++, eNo));
						// 经过时间的Pst Pstn
						sendMsgs.Add(string.Format(":NUM:FLIC:FUNC:ITEM{0} PST,{1}", nCount++, eNo));
						//当前的瞬间Plt
						sendMsgs.Add(string.Format(":NUM:FLIC:FUNC:ITEM{0} PLT,{1}", nCount++, eNo));
					}
				}
			}

			// Nothing is sent when no module has flicker on, and true is returned; otherwise the
			// item count goes out before the items, and sending stops at the first failure.
			if (b && sendMsgs.Count > 0) {
				b = SendOneLine(comm, string.Format(":NUMERIC:FLICKER:FUNCTION:NUMBER {0}", sendMsgs.Count));
				for (int k = 0; k < sendMsgs.Count && b; k++) {
					b = SendOneLine(comm, sendMsgs[k]);
				}
			}
			return b;
		}

		protected int CalcValidModuleNum() {
			// Counts non-empty slots, so gaps between modules do not count.
			return moduleTypes.Where(m => IsModuleValid(m)).Count();
		}

		protected static bool IsModuleValid(string moduleType) {
			// ReadModuleInfo trims entries, so a blank entry also counts as no module.
			return moduleType != null && moduleType.Length > 0;
		}

	}
}
