/*
 * Handler for a model whose items are enabled one by one by function name and element, with
 * separate normal and harmonic item sets. OnConnected clears both presets and turns on each
 * configured item, noting whether a time item or any THD item was chosen; ReadData uses those
 * flags to split off the time fields and to issue the harmonic query. Values are numbered from 1
 * in reply order, with the two command channels appended last.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MelviRix.Data.Core;


namespace MelviRix.Driver
{
	public class WT200Handler : WTHandler
	{
		private bool harmonicOn;
		private bool timeOn;

		#region Constructor

		public WT200Handler(IComm comm, WTSetting setting)
			: base(comm, setting)
		{
			// Replaces the base handler's command strings with this model's syntax; the item
			// format takes a function name and an element number.
			U_Range = ":VOLTage:RANGE";
			U_Auto = ":VOLTAGE:AUTO";
			I_Range = ":CURRent:RANGE";
			I_Auto = ":CURRent:AUTO";
			I_DIRect = ":CURRent:AUTO {0}";
			I_QAuto = ":CURRent:AUTO?";
			LOCK_HOLD = "SAMPle:HOLD";
			UPDate_RATE = "SAMPLE:RATE";
			sendSetItemsMessage = "MEASURE:NORMAL:ITEM:{0}:ELEMENT{1} ON";
			sendSetMessageFormat = ":COMMunicate:HEADer 0;:COMMunicate:VERBose 0";
		}

		#endregion

		#region WTHandler override

		protected override bool OnConnected()
		{
			bool ret = SendOneLine(comm, sendSetMessageFormat);
			// clear item
			if (ret)
			{
				SendOneLine(comm, "MEASURE:NORMAL:ITEM:PRESET CLEar");
			}
			if (ret)
			{
				SendOneLine(comm, "MEASURE:HARMONICS:ITEM:PRESET CLEar");
			}
			// Flags are reset on every connect so they reflect only the current item list.
			timeOn = false;
			harmonicOn = false;
			// Setup Value Item
			for (int i = 0; i < setting.ItemList.Count && ret; i++)
			{
				WTFuncItem item = setting.ItemList[i];
				string message = "";
				if (item.Func == "TIME")
				{
					message = "MEASURE:NORMAL:ITEM:TIME On";
					timeOn = true;
				}
				else if (item.Func == "UTHD" || item.Func == "ITHD" || item.Func == "PTHD")
				{
					message = string.Format("MEASURE:HARMONICS:ITEM:{0} ON", ConvertFunctionName(item.Func));
					harmonicOn = true;
				}
				else
				{
					// Normal items use the converted name and Module as element: URMS in module 1
					// gives MEASURE:NORMAL:ITEM:V:ELEMENT1 ON.
					message = string.Format(sendSetItemsMessage, ConvertFunctionName(item.Func), item.Module);
				}
				ret = SendOneLine(comm, message);
			}
			return ret;
		}

		public override bool ReadData(out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged)
		{
			dataTime = DateTime.Now;
			dataDict = new Dictionary<int, List<double>>();
			configChanged = false;
			// Read Value
			string recvMessage = "";
			bool ret = SendAndRecvOneLine(comm, "MEASURE:NORMAL:VALUE?", out recvMessage);
			int index = 1;
			if (ret)
			{
				var values = recvMessage.Split(new char[] { ',' }).ToList();
				List<string> lastItems = new List<string>();
				// With a time item the last three fields are hour, minute and second, so 1,2,3
				// becomes 3723 seconds; with three or fewer fields all are kept as values and the
				// time value is 0.
				if (timeOn && values.Count > 3)
				{
					lastItems = values.Skip(values.Count - 3).Take(3).ToList();
					values.RemoveRange(values.Count - 3, 3);
				}
				foreach (var value in values)
				{
					Double wtValue = ConvertData(value);
					dataDict.Add(index, new List<double>() { wtValue });
					index++;
				}
				// add time value
				if (timeOn)
				{
					int seconds = 0;
					if (lastItems.Count == 3)
					{
						int hour, min, sec;
						if (Int32.TryParse(lastItems[0], out hour)
							&& Int32.TryParse(lastItems[1], out min)
							&& Int32.TryParse(lastItems[2], out sec))
						{
							seconds = hour * 3600 + min * 60 + sec;
						}
					}
					dataDict.Add(index, new List<double>() { (double)seconds });
					index++;
				}
			}
			// Read Harmonics
			if (ret && harmonicOn)
			{
				ret = SendAndRecvOneLine(comm, "MEASure:HARMonics:VALue?", out recvMessage);
				if (ret)
				{
					var values = recvMessage.Split(new char[] { ',' });
					foreach (var value in values)
					{
						Double wtValue = ConvertData(value);
						dataDict.Add(index, new List<double>() { wtValue });
						index++;
					}
				}
			}
			// These two trailing entries line up with Send_Command (always 0) and ReadBack_Result
			// (the last command result); they are added even when a query failed.
			dataDict.Add(index, new List<double>() { 0.0 });
			index++;
			dataDict.Add(index, new List<double>() { (int)cmdResult });
			index++;

			return ret;
		}

		#endregion

		/// <summary>
		/// Convert e.g. URMS => V
		/// </summary>
		/// <param name="func"></param>
		/// <returns></returns>
		private string ConvertFunctionName(string func)
		{
			string converted = "";
			switch (func)
			{
				case "URMS": converted = "V"; break;
				case "IRMS": converted = "A"; break;
				case "P": converted = "W"; break;
				case "S": converted = "VA"; break;
				case "Q": converted = "VAR"; break;
				case "LAMBDA": converted = "PF"; break; ;
				case "FU": converted = "VHZ"; break;
				case "FI": converted = "AHZ"; break;
				// Harmonics
				case "UTHD": converted = "VTHD"; break;
				case "ITHD": converted = "ATHD"; break;
				// PTHD maps to W, so it is enabled under that name in the harmonic set.
				case "PTHD": converted = "W"; break;
				default: converted = func; break;
			}

			return converted;
		}

		/// <summary>
		/// Convert e.g. 9.91E+37 -> double.NaN
		/// </summary>
		/// <param name="strValue"></param>
		/// <returns></returns>
		private double ConvertData(string strValue)
		{
			double ret = 0;
			strValue = strValue.Trim(new char[] { ' ', '\n', '\r' });
			// The two fixed strings become NaN; text that does not parse yields 0, since TryParse
			// zeroes its output.
			if (strValue == "9.91E+37")
			{
				ret = double.NaN;
			}
			else if (strValue == "9.9E+37")
			{
				ret = double.NaN;
			}
			else
			{
				Double.TryParse(strValue, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out ret);
			}
			return ret;
		}
	}
}
