/*
 * Implements the device-driver interface for a family of power meters by handing protocol work to
 * a handler chosen from a loaded setting file. SetConfig must run first: it stores the comm
 * parameters and channel list, loads the .ini named by the first ExtData field, and may rewrite
 * the connection type. Connect then builds a transport for that type plus a model-specific
 * handler, and the remaining operations forward to that handler. The published channel list ends
 * with Send_Command and ReadBack_Result, and outputChNo tracks the Send_Command number so
 * WriteData can pick its value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Log;
using MelviRix.TMCTL;
using MelviRix.DriverEx;
using EventLogEntryType = MelviRix.Log.EventLogEntryType;

namespace MelviRix.Driver
{
	public class WT : DeviceCommBase, IDevCommon
	{
		#region Constructor

		public WT()
		{//default
			// The native-DLL folder (kernel32 SetDllDirectory) exists on Windows only.
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
				DriverHelper.SetupDllPath();
		}

		#endregion

		#region IDevCommon

		/// <summary>
		/// Needs _setting from a successful SetConfig; without it no handler is made and the result
		/// is false. The caller's comm is replaced for USB, USBTMC, VXI11, external TCP, GPIB,
		/// TM_CTL_ETHER and Ethernet_RS232C types, each set up with 5000 as timeout; any other type
		/// keeps the comm passed in.
		/// </summary>
		public override bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null)
		{
			bool ret = false;
			if (_setting != null)
			{
				if (_commParam.CommType == CommType.USB
					|| _commParam.CommType == CommType.USBTMC
					|| _commParam.CommType == CommType.VXI11
					|| _commParam.CommType == CommType.Ethernet_ExtTCP)
				{
					comm = new SyncTMComm();
					((SyncTMComm)comm).Setup(_commParam, 5000);
				}
				else if (_commParam.CommType == CommType.GPIB
					|| _commParam.CommType == CommType.TM_CTL_ETHER)
				{
					comm = new SyncTMCommProxy();
					((SyncTMCommProxy)comm).Setup(_commParam, 5000);
				}
				else if (_commParam.CommType == CommType.Ethernet_RS232C)
				{
					// For COM
					comm = new SyncSocket(_commParam.Ethernet.Host, (int)_commParam.Ethernet.Port, 5000, _commParam);
				}
				
				// The model string picks the handler; WT1800E and WT1800 share one, and any
				// unlisted model falls back to the base WTHandler.
				if (_setting.WTDefineType == "WT5000")
				{
					_handler = new WT5000Handler(comm, _setting);
				}
				else if (_setting.WTDefineType == "WT300")
				{
					_handler = new WT300Handler(comm, _setting);
				}
				else if (_setting.WTDefineType == "WT200")
				{
					_handler = new WT200Handler(comm, _setting);
				}
				else if (_setting.WTDefineType == "WT1800E" || _setting.WTDefineType == "WT1800")
				{
					_handler = new WT1800Handler(comm, _setting);
				}
				else if (_setting.WTDefineType == "PA5000")
				{
					_handler = new PA5000Handler(comm, _setting);
				}
				else
				{
					_handler = new WTHandler(comm, _setting);
				}
				ret = _handler.Connect();
				if (ret)
				{
					// After a successful connect, outputChNo is refreshed from the channel list
					// stored by SetConfig.
					this.UpdateOutputChNo();
				}
			}
			if (ret)
			{
				LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Succeed to connect:{0}", ((TMComm)_commParam).MakeConnectionString()));
			}
			else
			{
				LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to connect:{0}", ((TMComm)_commParam).MakeConnectionString()));
			}

			return ret;
		}

		public override bool Disconnect(IComm comm)
		{
			// Requires Connect to have created _handler.
			bool ret = _handler.Disconnect();
			return ret;
		}

		public override bool GetDriverInfo(out string[] devTypes, out UInt16[] portNos, out string configUrl, out int id)
		{
			// Each .ini under Drivers/WT beside the entry assembly describes one supported model;
			// its WTType and Ethernet port are collected in step, so index k of both arrays comes
			// from the same file.
			string path = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), @"Drivers", @"WT");
			var devTypeList = new List<string>();
			var portNoList = new List<UInt16>();
			// Files that fail to load are skipped; an exception while listing or loading ends the
			// scan with whatever was gathered, and the method still returns true.
			try
			{
				foreach (string iniFile in Directory.GetFiles(path, "*.ini"))
				{
					var setting = WTSettingFile.LoadSettingFile(iniFile);
					if (setting != null)
					{
						devTypeList.Add(setting.WTType);
						portNoList.Add(setting.Param.Ethernet.Port);
					}
				}
			}
			catch { }
			
			devTypes = devTypeList.ToArray();
			portNos = portNoList.ToArray();
			configUrl = "";
			id = 40034;
			return true;
		}

		public override bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
		{
			bool ret = false;
			serialNo = "";
			interval = new TimeSpan(0, 0, 1);
			fifoMode = false;
			timeCalib = false;

			// Without a handler the defaults above are returned with false. With one, serial
			// number and FIFO flag come from the handler, its interval is replaced by the
			// setting's IntervalMS (500 gives 0.5 s), and the result is true.
			if (_handler != null)
			{
				// Get Serial No.
				_handler.ReadBasicInfo(out serialNo, out interval, out fifoMode);
				// Suggested Requesting interval
				interval = new TimeSpan(0, 0, 0, 0, _setting.IntervalMS);
				ret = true;
			}

			return ret;
		}

		/// <summary>
		/// Item channels are numbered from 1 in ItemList order, the two command channels follow at
		/// N+1 and N+2, and the handler may append more after them; handlers key ReadData values by
		/// this same numbering.
		/// </summary>
		public override bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
		{
			bool ret = false;
			channels = new List<ChannelInfo>();
			if (_setting != null)
			{
				for (int i = 0; i < _setting.ItemList.Count; i++)
				{
					WTFuncItem item = _setting.ItemList[i];
					string tagNo = "";
					string strFunc = item.Func;
					// WT300 and WT200 publish the LAMBDA item under the tag name PF.
					if ((_setting.WTDefineType == "WT300" || _setting.WTDefineType == "WT200")
						&& strFunc == "LAMBDA")
					{
						strFunc = "PF";
					}

					// A numeric module gets an E prefix and a non-empty Order adds a suffix:
					// Module 1, Func P, Order 3 gives E1:P_3; Module 1 with no Order gives E1:P; a
					// non-numeric module such as A gives A:P.
					if (item.Order.Length > 0)
					{
						int moduleValue = 0;
						if (Int32.TryParse(item.Module, out moduleValue))
						{
							tagNo = string.Format("E{0}:{1}_{2}", item.Module, strFunc, item.Order);
						}
						else
						{
							tagNo = string.Format("{0}:{1}_{2}", item.Module, strFunc, item.Order);
						}
						
					}
					else
					{
						int moduleValue = 0;
						if (Int32.TryParse(item.Module, out moduleValue))
						{
							tagNo = string.Format("E{0}:{1}", item.Module, strFunc);
						}
						else
						{
							tagNo = string.Format("{0}:{1}", item.Module, strFunc);
						}
					}

					ChannelInfo ch = new ChannelInfo()
					{
						no = i + 1,
						tagNo = tagNo,
						tagComment = tagNo,
						decimalPoint = valueDeciPos,
						min = item.Min,
						max = item.Max,
						unit = item.Unit,
						type = 4,
					};

					channels.Add(ch);
				}
				// write command
				var ch1 = new ChannelInfo()
				{
					no = _setting.ItemList.Count + 1,
					tagNo = "Send_Command",
					tagComment = "Send_Command",
					decimalPoint = 0,
					min = 0.0,
					max = 10000,
					unit = "",
					type = 4,
				};
				channels.Add(ch1);
				// read result
				var ch2 = new ChannelInfo()
				{
					no = _setting.ItemList.Count + 2,
					tagNo = "ReadBack_Result",
					tagComment = "ReadBack_Result",
					decimalPoint = 0,
					min = 0.0,
					max = 10000,
					unit = "",
					type = 4,
				};
				channels.Add(ch2);
				channels.ForEach(c => Console.WriteLine("Ch: {0}", c.tagComment));
				// outputChNo is taken from _channels stored by SetConfig, not from the list built
				// here.
				this.UpdateOutputChNo();

				_handler.AppendExtChannels(comm, channels);
				ret = true;
			}

			return ret;
		}

		public override bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
		{
			bool ret = false;
			sessionChanged = false;

			// Without a handler the outputs are empty and false is returned; sessionChanged is
			// false in every case.
			if (_handler != null)
			{
				ret = _handler.ReadData(out dataTime, out dataDict, out configChanged);
			}
			else
			{
				dataTime = DateTime.MinValue;
				dataDict = new Dictionary<int, List<double>>();
				configChanged = false;
			}
			
			return ret;
		}

		public override bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
		{
			// Must precede Connect: it stores the parameters, loads _setting and may rewrite
			// _commParam in place, which Connect then reads.
			_commParam = param;
			_channels = channels;
			this.UpdateOutputChNo();

			bool ret = false;
			// Load Setting File
			string[] fields = _commParam.ExtData.Split(new char[] { ',' });
			if (fields.Length >= 1)
			{
				// Only the first comma-separated ExtData field is used, as the .ini base name;
				// ExtData "abc,1" loads Drivers/WT/abc.ini beside the entry assembly.
				string iniFile = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), @"Drivers", @"WT", fields[0] + ".ini");
				if (File.Exists(iniFile))
				{
					// _setting stays assigned even when an empty item list makes the result false.
					_setting = WTSettingFile.LoadSettingFile(iniFile);
					ret = (_setting != null);
					if (ret)
					{
						if (_setting.ItemList.Count > 0)
						{
							// Trim size is 1 for every loaded setting with items; only the PA/ZLG
							// case below raises it to 2.
							_commParam.TMTrimTailSize = 1;
							// USB types take the setting's own CommType and USB ID, so a setting
							// that names Ethernet_RS232C also passes through the port checks
							// below.
							if (_commParam.CommType == CommType.USB
								|| _commParam.CommType == CommType.USBTMC)
							{
								_commParam.CommType = _setting.Param.CommType;
								_commParam.Usb.ID = _setting.Param.Usb.ID;
							}
							if (_commParam.CommType == CommType.Ethernet_RS232C)
							{
								// Port 0 switches to VXI11 with the host as address, port 10001
								// switches to TM_CTL_ETHER, and any other port keeps the socket
								// type.
								if (_commParam.Ethernet.Port == 0)
								{
									_commParam.CommType = CommType.VXI11;
									_commParam.VXI11.Address = _commParam.Ethernet.Host;
								}
								else if (_commParam.Ethernet.Port == 10001)
								{
									_commParam.CommType = CommType.TM_CTL_ETHER;
								}
								else if(_setting.WTType.Contains("PA") && _setting.WTType.Contains("ZLG"))
								{
									_commParam.TMTrimTailSize = 2;
								}
							}

							LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
								string.Format("Succeed to load DefineFile:{0}, ExtData:{1}", iniFile, _commParam.ExtData));
						}
						else
						{
							ret = false;
							LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
								string.Format("Failed to load DefineFile:{0}, ExtData:{1}, because no channel item.", iniFile, _commParam.ExtData));
						}
					}
					else
					{
						LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
							string.Format("Failed to load DefineFile:{0}, ExtData:{1}.", iniFile, _commParam.ExtData));
					}
				}
				else
				{
					LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
						string.Format("Failed to load DefineFile:{0}, ExtData:{1}, because file does not exist!", iniFile, _commParam.ExtData));
				}
			}

			return ret;
		}

		public override int WriteData(IComm comm, Dictionary<int, double> dataDict)
		{
			int ret = 0;
			// Only the value addressed to the Send_Command channel is written; with no handler, no
			// such channel (outputChNo -1) or no entry for it, nothing is sent and 0 is returned.
			if (_handler != null 
				&& outputChNo > 0
				&& dataDict.ContainsKey(outputChNo))
			{
				ret = _handler.WriteData(dataDict[outputChNo]);
			}
			return ret;
		}

		public override bool CanSearchDevice()
		{
			return true;
		}

		public override bool SearchDevices()
		{
			string[] driverNames;
			UInt16[] driverPortNos;
			string configUrl;
			int id;
			// The names and ports from the setting files feed the search so a found device can be
			// matched to a model; each call starts a fresh WTSearch.
			this.GetDriverInfo(out driverNames, out driverPortNos, out configUrl, out id);
			_search = new WTSearch();
			return _search.StartBroadcastSearch(driverNames, driverPortNos);
		}

		public override List<DeviceBasicInfo> GetSearchedDevices()
		{
			List<DeviceBasicInfo> devices = new List<DeviceBasicInfo>();
			// Collecting results stops the running search first; before any SearchDevices call an
			// empty list is returned.
			if (_search != null)
			{
				devices = _search.GetSearchedDevices();
			}
			return devices;
		}

		public override bool ExecuteOnDevice(IComm comm, string command, out string recvMessage)
		{
			bool ret = _handler.ExecuteAndRecv(command, out recvMessage);
			return ret;
		}

		#endregion

		#region Additional IF for Simulator

		private void UpdateOutputChNo()
		{
			// With no stored channel list outputChNo keeps its previous value; otherwise it
			// becomes the Send_Command channel number, or -1 when that channel is absent.
			if (_channels != null)
			{
				var ch = _channels.Where(c => c.tagNo == "Send_Command").FirstOrDefault();
				if (ch != null)
				{
					this.outputChNo = ch.no;
				}
				else
				{
					this.outputChNo = -1;
				}
			}
		}

		public bool ExecuteOnDevice(string command)
		{
			bool ret = _handler.ExecuteOnDevice(command);
			return ret;
		}

		/// <summary>
		/// Send and recv message
		/// </summary>
		/// <param name="command"></param>
		/// <param name="recvMessage"></param>
		/// <returns></returns>
		public bool ExecuteAndRecv(string command, out string recvMessage)
		{
			bool ret = _handler.ExecuteAndRecv(command, out recvMessage);
			return ret;
		}

		#endregion

		#region Member variable

		/// <summary>
		/// Decimal places given to every item channel in ReadChannelInfo.
		/// </summary>
		public const int valueDeciPos = 6;
		private WTSetting _setting;
		protected WTHandler _handler;
		private WTSearch _search;
		/// <summary>
		/// -1 means no Send_Command channel is known, so WriteData writes nothing.
		/// </summary>
		private int outputChNo = -1;

		#endregion

	}
}
