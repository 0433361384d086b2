/*
 * Handler for instruments that take a numbered numeric item list and, when the G5 or G6 option is
 * reported, also a harmonic list. On connect it programs the items, queries options and module
 * slots, and sets up two harmonic list entries per occupied slot. AppendExtChannels then adds 204
 * channels per occupied slot and records where they start, and ReadData reads the normal block
 * and, with the option, the harmonic block keyed from that start number. moduleTypes, G5G6OptionOn
 * and harmonicChStartNo are the state these steps share.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using MelviRix.Data.Core;
using MelviRix.DriverEx;


namespace MelviRix.Driver
{
	public class WT1800Handler : WTHandler
	{
		/// <summary>
		/// Six slots bound both the module-reply parsing and the harmonic loops; harmonicOrder sets
		/// the list order and the 100 channels per quantity.
		/// </summary>
		protected const int maxModuleNum = 6;
		protected const int harmonicOrder = 100;
		protected const string sendQueryListMessage = ":NUMeric:List:VALue?";

		protected bool G5G6OptionOn = false;
		/// <summary>
		/// Stays 0 until AppendExtChannels runs with the option on.
		/// </summary>
		protected int harmonicChStartNo = 0;
		protected string[] moduleTypes = new string[maxModuleNum];

		public WT1800Handler(IComm comm, WTSetting setting)
			: base(comm, setting)
		{
		}

		#region interface

		/// <summary>
		/// Each step runs only if the previous ones succeeded; item lines are sendSetItemsMessage
		/// followed by the item index, a space and the item command.
		/// </summary>
		protected override bool OnConnected()
		{
			bool ret = SendOneLine(comm, sendSetMessageFormat);
			Thread.Sleep(100);
			// Setup item number
			if (ret)
			{
				string message = string.Format(sendSetNumberMessage, setting.ItemList.Count);
				ret = SendOneLine(comm, message);
			}
			Thread.Sleep(100);
			// Setup item message
			for (int i=0; i<setting.ItemList.Count && ret; i++)
			{
				WTFuncItem item = setting.ItemList[i];
				string message = sendSetItemsMessage;
				message += item.Index + " ";
				message += item.Command;
				ret = SendOneLine(comm, message);
			}
			// Remote on
			if (ret)
			{
				SendOneLine(comm, Remote_On);
			}
			// Option
			if (ret)
			{
				ret = ReadOption();
			}
			// Module Info
			if (ret)
			{
				ret = ReadModuleInfo();
			}
			// G5,G6 Option
			if (ret && G5G6OptionOn)
			{
				int validModNum = this.CalcValidModuleNum();
				// The list holds two entries per occupied slot, so 2 slots give NUMber 4 with
				// order 100.
				string message = string.Format(":NUMeric:LIST:NUMber {0};ORD {1};SEL ALL;", validModNum*2, harmonicOrder);
				ret = SendOneLine(comm, message);

				int itemNo = 1;
				for (int i = 0; i < moduleTypes.Length && ret; i++)
				{
					if (IsModuleValid(moduleTypes[i]))
					{
						int elementNo = i + 1;
						// Arguments evaluate left to right, so itemNo yields consecutive numbers:
						// slots 1 and 3 occupied give ITEM1 U,1;ITEM2 I,1 then ITEM3 U,3;ITEM4
						// I,3.
						message = string.Format(":NUMeric:LIST:ITEM{0} U,{1};ITEM{2} I,{1}", itemNo++, elementNo, itemNo++);
						ret = SendOneLine(comm, message);
					}
				}
			}

			return ret;
		}

		public override bool ReadBasicInfo(out string serialNo, out TimeSpan interval, out bool fifoMode)
		{
			// Option and module info are read here as well as in OnConnected, so the harmonic
			// flags and slots are current after this call.
			bool ret = base.ReadBasicInfo(out serialNo, out interval, out fifoMode);
			// Option
			if (ret)
			{
				ret = ReadOption();
			}
			// Module Info
			if (ret)
			{
				ret = ReadModuleInfo();
			}

			return ret;
		}

		public override bool AppendExtChannels(IComm comm, List<ChannelInfo> channels)
		{
			bool ret = base.AppendExtChannels(comm, channels);
			// G5,G6 Option
			if (ret && G5G6OptionOn)
			{
				// Harmonic channels start right after the existing ones; per occupied slot n they
				// are Hn:U_Total, U_DC, U_1..U_100, then the same for I, 204 in all, so 2 slots
				// add 408.
				harmonicChStartNo = channels.Count + 1;
				for (int i=0; i<moduleTypes.Length; i++)
				{
					if (IsModuleValid(moduleTypes[i]))
					{
						// H1:U_Total
						ChannelInfo item = new ChannelInfo()
						{
							no = channels.Count + 1,
							tagNo = string.Format("H{0}:U_Total", i+1),
							tagComment = string.Format("H_E{0}:U_Total", i+1),
							decimalPoint = 3,
							min = 0.0,
							max = 1000.0,
							unit = "V",
							type = 4,
						};
						channels.Add(item);
						// H1:U_DC
						item = new ChannelInfo()
						{
							no = channels.Count + 1,
							tagNo = string.Format("H{0}:U_DC", i+1),
							tagComment = string.Format("H_E{0}:U_DC", i+1),
							decimalPoint = 3,
							min = 0.0,
							max = 1000.0,
							unit = "V",
							type = 4,
						};
						channels.Add(item);
						// H1:U_1~U_100
						for (int j=0; j<harmonicOrder; j++)
						{
							item = new ChannelInfo()
							{
								no = channels.Count + 1,
								tagNo = string.Format("H{0}:U_{1}", i+1, j+1),
								tagComment = string.Format("H_E{0}:U_{1}", i+1, j+1),
								decimalPoint = 3,
								min = 0.0,
								max = 1000.0,
								unit = "V",
								type = 4,
							};
							channels.Add(item);
						}
						// H1:I_Total
						item = new ChannelInfo()
						{
							no = channels.Count + 1,
							tagNo = string.Format("H{0}:I_Total", i+1),
							tagComment = string.Format("H_E{0}:I_Total", i+1),
							decimalPoint = 3,
							min = 0.0,
							max = 400.0,
							unit = "A",
							type = 4,
						};
						channels.Add(item);
						// H1:I_DC
						item = new ChannelInfo()
						{
							no = channels.Count + 1,
							tagNo = string.Format("H{0}:I_DC", i+1),
							tagComment = string.Format("H_E{0}:I_DC", i+1),
							decimalPoint = 3,
							min = 0.0,
							max = 400.0,
							unit = "A",
							type = 4,
						};
						channels.Add(item);
						// H1:I_1~I_100
						for (int j=0; j<harmonicOrder; j++)
						{
							item = new ChannelInfo()
							{
								no = channels.Count + 1,
								tagNo = string.Format("H{0}:I_{1}", i+1, j+1),
								tagComment = string.Format("H_E{0}:I_{1}", i+1, j+1),
								decimalPoint = 3,
								min = 0.0,
								max = 400.0,
								unit = "A",
								type = 4,
							};
							channels.Add(item);
						}
						
					}
				}
			}

			return ret;
		}

		public override bool ReadData(out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged)
		{
			dataTime = DateTime.Now;
			dataDict = new Dictionary<int, List<double>>();
			configChanged = false;
			bool ret = true;
			// Set Command
			if (this.cmdParam != null)
			{
				// A pending command result is read first; if that fails no data is requested.
				ret = ReadCommandResult();
			}
			if (ret)
			{
				// Requst Data
				ret = SendOneLine(comm, sendQueryDataMessage);
				if (ret)
				{
					// Recv Data
					int bufLen = 0;
					// dataBuffer is reused for both responses, so each block is parsed before the
					// next receive.
					ret = RecvBlockData(comm, dataBuffer, ref bufLen);
					if (ret && bufLen > 0)
					{
						ParseData(dataBuffer, bufLen, dataDict);
					}
				}
				// G5,G6 Option
				if (ret && G5G6OptionOn)
				{
					// Requst Data
					ret = SendOneLine(comm, sendQueryListMessage);
					if (ret)
					{
						// Recv Data
						int bufLen = 0;
						ret = RecvBlockData(comm, dataBuffer, ref bufLen);
						if (ret && bufLen > 0)
						{
							// Harmonic values are keyed from harmonicChStartNo.
							ParseBinaryData(dataBuffer, bufLen, harmonicChStartNo, dataDict);
						}
					}
				}
			}

			return ret;
		}

		#endregion

		#region Private methods

		protected bool ReadOption()
		{
			string recvMessage = "";
			bool ret = SendAndRecvOneLine(comm, "*OPT?", out recvMessage);
			if (ret)
			{
				// Fields are compared whole after stripping only CR/LF, so G5 or G6 must appear as
				// its own comma-separated field.
				recvMessage = recvMessage.Trim(new char[] { '\r', '\n' });
				string[] valueSet = recvMessage.Split(new char[] { ',' });
				G5G6OptionOn = valueSet.Contains("G5") || valueSet.Contains("G6");
			}

			return ret;
		}

		protected bool ReadModuleInfo()
		{
			string recvMessage = "";
			// :INPUT:MODULE? => 720221,720228,0,0
			bool ret = SendAndRecvOneLine(comm, ":INPUT:MODULE?", out recvMessage);
			if (ret)
			{
				recvMessage = recvMessage.Trim(new char[] { '\r', '\n' });
				string[] types = recvMessage.Split(new char[] { ',' });
				// At most six fields are kept; slots past the end of the reply keep their previous
				// value, null at first.
				for (int i = 0; i < types.Length && i < maxModuleNum; i++)
				{
					moduleTypes[i] = types[i].Trim();
				}
			}
			return ret;
		}

		protected int CalcValidModuleNum()
		{
			return moduleTypes.Where(m => IsModuleValid(m)).Count();
		}

		protected static bool IsModuleValid(string moduleType)
		{
			// An empty slot reports a type starting with 0, so 720221,720228,0,0 gives two valid
			// slots; null also counts as empty.
			return moduleType != null && !moduleType.StartsWith("0");
		}

		#endregion
	}
}
