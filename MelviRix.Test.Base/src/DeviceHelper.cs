/*
 * Classifies integer device-type codes and converts between device records and comma-separated
 * address strings. Setup must run first. It stores the device list and fills DeviceTypes (name to
 * code 1 or 2) and DevicePorts (name to port). IsModbusDevice, IsCustomDevice, the name lookups
 * and MakeDefaultAddress all read that shared static state, while the kind checks only test bit
 * fields inside the code itself. Each Make*Address method writes fields in a fixed order that its
 * matching Parse*Address reads back by position, and GetDeviceTypeName, MakeShortAdress and
 * MakeDefaultAddress choose the overload from the device kind and the first address field. Because
 * addresses are split on commas, no field may itself contain a comma, except the JSON tail of a
 * USB address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Log;
using Newtonsoft.Json.Linq;
using MelviRix.Osci;

namespace MelviRix.Test.Base
{
	public class DeviceHelper
	{
		/// <summary>
		/// The kind of a type code sits in bits 26 to 29; each kind test masks with this value and
		/// compares the result against one of the DevType_Kind constants.
		/// </summary>
		private const int DevType_KindMask = 0x3C000000;
		private const int DevType_SeriesMask = 0xFF3F00;

		private const int DevType_Modbus = 1;
		private const int DevType_Custom = 2;

		/// <summary>
		/// 1 &lt;&lt; 29 gives 0x20000000, which lies inside the kind mask like the other three
		/// kind values.
		/// </summary>
		private const int DevType_KindOscilloscope = DevType_Modbus << 29;
		private const int DevType_KindInsulatoin = 0x24000000;
		private const int DevType_KindDielectric = 0x28000000;
		private const int DevType_KindLocalDev = 0x2C000000;

		/// <summary>
		/// The sub-kind byte (bits 16 to 23) separates trigger oscilloscopes from recorder
		/// oscilloscopes; it only means something once the kind bits say oscilloscope.
		/// </summary>
		private const int DevType_SubKindOscilloscopeMask = 0xFF0000;
		private const int DevType_SubKindTriggerOscilloscope = 0x310000;
		private const int DevType_SubKindRecorderOscilloscope = 0x110000;

		/// <summary>
		/// Oscilloscope members are built as kind + sub-kind + model number. For example, DL850E =
		/// 0x20000000 + 0x110000 + 0x0104 = 0x20110104, which masks to kind 0x20000000 and sub-kind
		/// 0x110000, so it is a recorder oscilloscope. Modbus and CustomDev are plain 1 and 2 and
		/// carry no kind bits.
		/// </summary>
		public enum DeviceType
		{
			// 機器が未登録の場合
			None = 0,

			// 共通デバイス
			Modbus = 1,
	
			// オシロスコープ
			SL1000 = DevType_KindOscilloscope + DevType_SubKindRecorderOscilloscope + 0x0102,
			DPO4054B = DevType_KindOscilloscope + DevType_SubKindTriggerOscilloscope + 0x0103,
			DL850E = DevType_KindOscilloscope + DevType_SubKindRecorderOscilloscope + 0x0104,
			DL350 = DevType_KindOscilloscope + DevType_SubKindRecorderOscilloscope + 0x0105,
			DL950 = DevType_KindOscilloscope + DevType_SubKindRecorderOscilloscope + 0x0106,
			WT5000DS = DevType_KindOscilloscope + DevType_SubKindRecorderOscilloscope + 0x0107,
			DLSeries = DevType_KindOscilloscope + DevType_SubKindTriggerOscilloscope + 0x0108,

			// 絶縁抵抗計
			CA6549 = DevType_KindInsulatoin + (0x11 << 16) + 0x0101,

			// 耐電圧計
			CS9917AX = DevType_KindDielectric + (0x11 << 16) + 0x0101,

			// ローカルデバイス日置電流ロガー
			DRS05 = DevType_KindLocalDev + (0x11 << 16) + 0x0101,

			// ユーザーデバイス
			CustomDev = DevType_Custom,

			// USB接続オシロスコープ
			PICO2000 = DevType_KindOscilloscope + DevType_SubKindRecorderOscilloscope + 0x0201,	// PicoScope2000
			PICO4000 = DevType_KindOscilloscope + DevType_SubKindRecorderOscilloscope + 0x0202,	// PicoScope4000

			iPQOsci = DevType_KindOscilloscope + DevType_SubKindTriggerOscilloscope + 0x0109,	// iPQ-Analyzer イベント

			iPQRecord = DevType_KindOscilloscope + DevType_SubKindRecorderOscilloscope + 0x0110, // iPQ-Analyzer レコーダ

			DHO4804 = DevType_KindOscilloscope + DevType_SubKindTriggerOscilloscope + 0x0111, // DHO4804

			OsciSimulator = DevType_KindOscilloscope + DevType_SubKindTriggerOscilloscope + 0x0112, // 测试用シミュレータ
		}

		/// <summary>
		/// Maps each registered device name to the int value of DeviceType.Modbus or
		/// DeviceType.CustomDev. Sorting by name decides which key the reverse lookups find first.
		/// </summary>
		public static SortedDictionary<string, int> DeviceTypes { get; private set; }

		/// <summary>
		/// Holds the port number per device name; when names repeat, the first entry wins.
		/// </summary>
		public static SortedDictionary<string, int> DevicePorts { get; private set; }

		public static List<ModbusDeviceInfo> ModbusDevices { get; private set; }

		/// <summary>
		/// Starts with empty collections, so lookups made before Setup find nothing instead of
		/// failing on null.
		/// </summary>
		static DeviceHelper()
		{
			DeviceTypes = new SortedDictionary<string, int>();
			DevicePorts = new SortedDictionary<string, int>();
			ModbusDevices = new List<ModbusDeviceInfo>();
		}

		/// <summary>
		/// Replaces all three static collections from the given list, keeping the list itself by
		/// reference in ModbusDevices. An entry whose first option is "MODBUS" registers as Modbus;
		/// every other entry registers as a custom device.
		/// </summary>
		public static void Setup(List<ModbusDeviceInfo> devices)
		{
			ModbusDevices = devices;

			DeviceTypes = new SortedDictionary<string,int>();
			foreach (ModbusDeviceInfo d in devices)
			{
				// A repeated devName makes SortedDictionary.Add throw. The catch logs it and keeps
				// the first registration, so later duplicates are skipped and Setup carries on.
				try
				{
					// カスタムデバイス
					if (d.description.options01 == "MODBUS")
					{
						DeviceTypes.Add(d.description.devName, Convert.ToInt32(DeviceType.Modbus));
					}
					else
					{
						DeviceTypes.Add(d.description.devName, Convert.ToInt32(DeviceType.CustomDev));
					}
				}
				catch (Exception)
				{
					LogWriter.Instance.WriteToLog(EventLogEntryType.Mark , string.Format("Device types same name exists: {0}.", d.description.devName));
				}
			}

			DevicePorts = new SortedDictionary<string, int>();
			foreach (ModbusDeviceInfo d in devices)
			{
				// Applies the same first-wins rule as the type table, using an explicit key check
				// instead of catching the exception.
				if (!DevicePorts.ContainsKey(d.description.devName))
				{
					DevicePorts.Add(d.description.devName, d.portNo);
				}
			}
		}

		/// <summary>
		/// Returns true only when devType is 1 and Setup registered at least one device with that
		/// code. Before Setup, or with no MODBUS entries, it is false even for DeviceType.Modbus.
		/// </summary>
		public static bool IsModbusDevice(int devType)
		{
			// 名称変更しても判断できるようにDevTypeをチェックする
			bool result = false;
			if (DeviceTypes.ContainsValue(devType))
			{
				result = (devType == (int)DeviceType.Modbus);
			}
			return result;
		}

		/// <summary>
		/// Returns true only for a custom device code whose first device entry with this name has a
		/// non-empty second option.
		/// </summary>
		public static bool IsConfigable(int devType, string devName)
		{
			bool result = false;
			if (IsCustomDevice(devType))
			{
				// コンフィグが有るかどうか
				ModbusDeviceInfo device = ModbusDevices.Where(d => d.description.devName == devName).FirstOrDefault();
				if (device.description.devName != null)
				{
					result = (device.description.options02.Length > 0);
				}
			}
			return result;
		}

	    /// <summary>
	    /// Returns true for every code whose kind bits match none of the four kinds. So None (0),
	    /// Modbus (1), CustomDev (2) and any code with zero kind bits all count.
	    /// </summary>
	    public static bool IsGA10Device(int devType)
	    {
	        return ((devType & DevType_KindMask) != DevType_KindOscilloscope &&
	            (devType & DevType_KindMask) != DevType_KindInsulatoin &&
	            (devType & DevType_KindMask) != DevType_KindDielectric &&
	            (devType & DevType_KindMask) != DevType_KindLocalDev);
	    }

		public static bool IsOscilloscopeDevice(int devType)
		{
			return ((devType & DevType_KindMask) == DevType_KindOscilloscope);
		}

		/// <summary>
		/// Both masks must match: a code with sub-kind 0x110000 but a different kind is not a
		/// recorder oscilloscope.
		/// </summary>
		public static bool IsRecorderOscilloscopeDevice(int devType)
		{
			return
				((devType & DevType_KindMask) == DevType_KindOscilloscope) &&
				((devType & DevType_SubKindOscilloscopeMask) == DevType_SubKindRecorderOscilloscope);
		}

		public static bool IsTriggerOscilloscopeDevice(int devType)
		{
            return
                ((devType & DevType_KindMask) == DevType_KindOscilloscope) &&
				((devType & DevType_SubKindOscilloscopeMask) == DevType_SubKindTriggerOscilloscope);
		}

		public static bool IsInsulatoinDevice(int devType)
		{
			return ((devType & DevType_KindMask) == DevType_KindInsulatoin);
		}

		public static bool IsDielectricDevice(int devType)
		{
			return ((devType & DevType_KindMask) == DevType_KindDielectric);
		}

		public static bool IsLocalDevice(int devType)
		{
			return ((devType & DevType_KindMask) == DevType_KindLocalDev);
		}

		/// <summary>
		/// Returns null when no device has this name. Otherwise it returns an array of optionNum
		/// entries; only the first three are filled from options01 to options03, and any further
		/// slots stay null.
		/// </summary>
		public static string[] GetModbusOptions(string devName)
		{
			string[] result = null;
			foreach (var d in ModbusDevices)
			{
				if (d.description.devName == devName)
				{
					int optionNum = d.description.optionNum;
					result = new string[optionNum];
					if (optionNum > 0)
					{
						result[0] = d.description.options01;
					}
					if (optionNum > 1)
					{
						result[1] = d.description.options02;
					}
					if (optionNum > 2)
					{
						result[2] = d.description.options03;
					}
					break;
				}
			}
			return result;
		}

        /// <summary>
        /// For Modbus and custom devices, the result is the name field parsed from the address; for
        /// any other device it is the first DeviceTypes key whose code equals devType. Example:
        /// Modbus code 1 with "Ethernet,localhost,502,dev1,1,1000,5000" returns "dev1".
        /// </summary>
        public static string GetDeviceTypeName(int devType, string address)
		{
			string result ="";

            string communicationType = "Ethernet";
            string[] addressSplits = address.Split(',');
            // The first comma field picks the parse overload that matches the layout of the rest
            // of the address.
            if (addressSplits.Length != 0)
            {
                communicationType = addressSplits[0];
            }

            // A communication type not handled below leaves the result as "".
            if (IsModbusDevice(devType))
			{
	            if (communicationType == "Ethernet")
	            {
	                string host;
					int port;
				    string name;
				    int addr;
				    int interval;
				    int timeout;
				    string option01;
				    string option02;
				    string option03;
				    DeviceHelper.ParseModbusAddress(address, out communicationType, out host, out port, out name, out addr, out interval, out timeout, out option01, out option02, out option03);
                    result = name;
	            }
                else if (communicationType == "Serial")
                {
                    string serialCommunicationType;
                    int serialCode;
                    int serialBaudRate;
                    string serialParity;
                    int serialstopPosition;
                    string name;
                    int addr;
                    int interval;
                    int timeout;
                    string option01;
                    string option02;
                    string option03;
                    DeviceHelper.ParseModbusAddress(address, out communicationType, out serialCommunicationType, out serialCode, out serialBaudRate, out serialParity,
                        out serialstopPosition, out name, out addr, out interval, out timeout, out option01, out option02, out option03);
                    result = name;
                }
			}
			else if (IsCustomDevice(devType))
			{
				if (communicationType == "Ethernet")
				{
					string host;
					int port;
					string name;
					DeviceHelper.ParseCustomAddress(address, out communicationType, out host, out port, out name);
					result = name;
				}
                else if (communicationType == "Serial")
                {
                    string serialCommunicationType;
                    int serialCode;
                    int serialBaudRate;
                    string serialParity;
                    int serialstopPosition;
                    string name;
                    DeviceHelper.ParseCustomAddress(address, out communicationType, out serialCommunicationType, out serialCode, out serialBaudRate, out serialParity,
                        out serialstopPosition, out name);
                    result = name;
                }
                else if (communicationType == "GPIB")
                {
                    // A GPIB address uses the same four-field layout as Ethernet, with the host
                    // left empty by MakeDefaultAddress.
                    string host;
                    int port;
                    string name;
                    DeviceHelper.ParseCustomAddress(address, out communicationType, out host, out port, out name);
                    result = name;
                }
			}
			else
			{
				// 物理デバイスの場合はプロトコルタイプでチェックする
				foreach (string key in DeviceTypes.Keys)
				{
					// The lookup walks the sorted keys, so when several names share a code the
					// alphabetically first one wins.
					if (DeviceTypes[key] == devType)
					{
						result = key;
						break;
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Names come out in the dictionary's sorted order.
		/// </summary>
		public static List<string> MakeDeviceTypeList()
		{
			List<string> result = new List<string>();
			foreach (string key in DeviceTypes.Keys)
			{
				result.Add(key);
			}
			return result;
		}

		/// <summary>
		/// Does the same reverse lookup as the last branch of the two-argument overload: the first
		/// name in sorted order with this code, or "" if none has it.
		/// </summary>
		public static string GetDeviceTypeName(int devType)
		{
			string result = "";
			foreach (string key in DeviceTypes.Keys)
			{
				if (DeviceTypes[key] == devType)
				{
					result = key;
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// Returns 0, which is DeviceType.None, for an unknown name.
		/// </summary>
		public static int GetDeviceType(string devTypeName)
		{
			int result = 0;
			foreach (string key in DeviceTypes.Keys)
			{
				if (key == devTypeName)
				{
					result = DeviceTypes[key];
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// Reads a decimal type code such as the one stored in DeviceSetting.DeviceType. Text that
		/// is not a valid int gives 0, because TryParse sets its output to 0 on failure.
		/// </summary>
		public static int ParseDeviceType(string deviceType)
		{
			int result = 0;
			int.TryParse(deviceType, out result);
			return result;
		}

        // デフォルトアドレス(EthernetのTCP/UDPはモジュール名からポート番号が決定)
        public static string MakeDefaultAddress(string communicationType, int devType, string devName, string host)
        {
            // The Ethernet branches index DevicePorts directly, so devName must have been
            // registered by Setup; otherwise the indexer throws KeyNotFoundException.
            string address = "";

            // モジュールの場合
            if (IsModbusDevice(devType))
            {
                if (communicationType == "Ethernet")
                {
                int port = DevicePorts[devName];
                // Example: host "localhost", port 502 and devName "dev1" give
                // "Ethernet,localhost,502,dev1,1,1000,5000"; the empty options add nothing.
                address = DeviceHelper.MakeModbusAddress(communicationType, host, port, devName, 1, 1000, 5000, "", "", "");
                }
                else
                {
					// Any communication type other than Ethernet gets the serial layout, e.g.
					// "Serial,RS-232C,1,9600,None,1,dev1,1,1000,5000".
					address = DeviceHelper.MakeModbusAddress(communicationType, "RS-232C", 1, 9600, "None", 1, devName, 1, 1000, 5000, "", "", "");
                }
            }
            else if (IsCustomDevice(devType))
            {
                if (communicationType == "Ethernet")
                {
                int port = DevicePorts[devName];
                // Reads the port again from the first device entry with this name, which is the
                // same entry Setup put in DevicePorts.
                ModbusDeviceInfo device = ModbusDevices.Where(d => d.description.devName == devName).FirstOrDefault();
                if (device.description.devName != null)
                {
                    port = device.portNo;
                }
                address = DeviceHelper.MakeCustomAddress(communicationType, host, port, devName);
                }
                else if (communicationType == "GPIB")
                {
                    // Produces "GPIB,,1,dev1", which ParseCustomAddress reads with the four-field
                    // Ethernet layout.
                    address = DeviceHelper.MakeCustomAddress(communicationType, "", 1, devName);	// ipアドレスの代わりに未使用を固定で入れておく
                }
                else
                {
					address = DeviceHelper.MakeCustomAddress(communicationType, "RS-232C", 1, 9600, "None", 1, devName);
                }
            }
            else
            {
                if (communicationType == "Ethernet")
                {
                int port = DevicePorts[devName];
                // Other devices get only the connection part, e.g. "Ethernet,localhost,502", which
                // the three-output ParseAddress reads back.
                address = DeviceHelper.MakeAddress(communicationType, host, port);
                }
                else
                {
                    address = DeviceHelper.MakeAddress(communicationType, "RS-232C", 1, 9600, "None", 1);
                }
            }

            return address;
        }

        /// <summary>
        /// The MakeAddress overloads write only connection fields. The seven-argument form adds an
        /// RS-485 address, which the serial ParseAddress reads as its last field.
        /// </summary>
        public static string MakeAddress(
            string communicationType,
            string host,
            int port)
        {
            return string.Format("{0},{1},{2}", communicationType, host, port);
        }

        public static string MakeAddress(
            string communicationType,
            string serialCommunicationType,
            int serialCode,
            int serialBaudRate,
            string serialParity,
            int serialstopPosition)
        {
            return string.Format("{0},{1},{2},{3},{4},{5}", communicationType, serialCommunicationType, serialCode, serialBaudRate, serialParity, serialstopPosition);
        }

        public static string MakeAddress(
           string communicationType,
           string serialCommunicationType,
           int serialCode,
           int serialBaudRate,
           string serialParity,
           int serialStopPosition,
            int serialAddress)
        {
            return string.Format("{0},{1},{2},{3},{4},{5},{6}", communicationType, serialCommunicationType, serialCode, serialBaudRate, serialParity, serialStopPosition, serialAddress);
        }

        /// <summary>
        /// Writes seven fixed fields, then appends each non-empty option. Options carry no position
        /// marker: with option01 empty and option02 "x", "x" lands at index 7 and parses back as
        /// option01. The options must not be null, because their Length is read.
        /// </summary>
        public static string MakeModbusAddress(
            string communicationType,
            string host,
            int port,
            string name,
            int addr,
            int interval,
            int timeout,
            string option01,
            string option02,
            string option03)
        {

            string address = string.Format("{0},{1},{2},{3},{4},{5},{6}",
                            communicationType,
                            host,
                            port,
                            name,
                            addr,
                            interval,
                            timeout);

            if (option01.Length > 0)
            {
                address = address + "," + option01;
            }
            if (option02.Length > 0)
            {
                address = address + "," + option02;
            }
            if (option03.Length > 0)
            {
                address = address + "," + option03;
            }
            return address;
        }

        /// <summary>
        /// Writes the serial layout: six connection fields, then name, addr, interval and timeout,
        /// then the non-empty options. The 14-output ParseModbusAddress reads the options back
        /// starting at index 10.
        /// </summary>
        public static string MakeModbusAddress(
            string communicationType,
            string serialCommunicationType,
            int serialCode,
            int serialBaudRate,
            string serialParity,
            int serialstopPosition,
            string name,
            int addr,
            int interval,
            int timeout,
            string option01,
            string option02,
            string option03)
        {

            string address = string.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9}",
                            communicationType,
                            serialCommunicationType,
                            serialCode,
                            serialBaudRate,
                            serialParity,
                            serialstopPosition,
                            name,
                            addr,
                            interval,
                            timeout);

            if (option01.Length > 0)
            {
                address = address + "," + option01;
            }
            if (option02.Length > 0)
            {
                address = address + "," + option02;
            }
            if (option03.Length > 0)
            {
                address = address + "," + option03;
            }
            return address;
        }

		/// <summary>
		/// Follows the same rule as IsModbusDevice, but for code 2: it is true only if Setup
		/// registered at least one custom device.
		/// </summary>
		public static bool IsCustomDevice(int devType)
		{
			// 名称ではなく型でカスタムデバイスか判定
			bool result = false;
			if (DeviceTypes.ContainsValue(devType))
			{
				result = (devType == (int)DeviceType.CustomDev);
			}
			return result;
		}

		/// <summary>
		/// Writes four fields, which the five-output ParseCustomAddress reads back.
		/// </summary>
		public static string MakeCustomAddress(
			string communicationType,
			string host,
			int port,
			string name)
		{
			return string.Format("{0},{1},{2},{3}", communicationType, host, port, name);
		}
		
        public static string MakeCustomAddress(
            string communicationType,
            string serialCommunicationType,
            int serialCode,
            int serialBaudRate,
            string serialParity,
            int serialstopPosition,
            string name)
		{
			return string.Format("{0},{1},{2},{3},{4},{5},{6}", communicationType, serialCommunicationType, serialCode, serialBaudRate, serialParity, serialstopPosition, name);
		}

		/// <summary>
		/// Fields missing from the end keep their defaults. A port that is present but not numeric
		/// becomes 0, not 502, because TryParse writes 0 on failure.
		/// </summary>
		public static void ParseCustomAddress(
			string address,
			out string communicationType,
			out string host,
			out int port,
			out string name)
		{
			string[] addresses = address.Split(',');
			communicationType = "Ethernet";
			host = "localhost";
			port = 502;
			name = "UT35A";

			if (addresses.Length != 0)
			{
				communicationType = addresses[0];
			}
			if (addresses.Length > 1)
			{
				host = addresses[1];
			}
			if (addresses.Length > 2)
			{
				int.TryParse(addresses[2], out port);
			}
			if (addresses.Length > 3)
			{
				name = addresses[3];
			}

		}

        /// <summary>
        /// Applies the same positional rule to the seven-field serial layout written by the
        /// seven-argument MakeCustomAddress.
        /// </summary>
        public static void ParseCustomAddress(
            string address,
            out string communicationType,
            out string serialCommunicationType,
            out int serialCode,
            out int serialBaudRate,
            out string serialParity,
            out int serialstopPosition,
            out string name)
        {
            string[] addresses = address.Split(',');
            communicationType = "Ethernet";
            serialCommunicationType = "RS-232C";
            serialCode = 1;
            serialBaudRate = 9600;
            serialParity = "None";
            serialstopPosition = 1;
            name = "UT35A";


            if (addresses.Length != 0)
            {
                communicationType = addresses[0];
            }
            if (addresses.Length > 1)
            {
                serialCommunicationType = addresses[1];
            }
            if (addresses.Length > 2)
            {
                int.TryParse(addresses[2], out serialCode);
            }
            if (addresses.Length > 3)
            {
                int.TryParse(addresses[3], out serialBaudRate);
            }
            if (addresses.Length > 4)
            {
                serialParity = addresses[4];
            }
            if (addresses.Length > 5)
            {
                int.TryParse(addresses[5], out serialstopPosition);
            }
            if (addresses.Length > 6)
            {
                name = addresses[6];
            }
        }

        /// <summary>
        /// Produces the communication type, a comma, then compact JSON, e.g.
        /// USB,{"Param":"p","Port":1,"Name":"n"}. The JSON may contain commas, so this address must
        /// not be split on every comma.
        /// </summary>
        public static string MakeUsbAddress(
        	string communicationType,
        	string param,
        	int port,
        	string name)
        {
        	JObject js = new JObject(
          	  new JProperty("Param", param),
           	  new JProperty("Port", port),
              new JProperty("Name", name)
            );

            string param_json = js.ToString(Newtonsoft.Json.Formatting.None);
            return string.Format("{0},{1}", communicationType, param_json);
        }
		
        /// <summary>
        /// Without a comma in the address, the outputs stay "USB", "", 0 and "".
        /// </summary>
        public static void ParseUsbAddress(
       	 	string address,
        	out string communicationType,
        	out string param,
            out int port,
        	out string name)
        {
            communicationType = "USB";
			param = "";
			port = 0;
            name = "";
            if (address.Contains(","))
            {
                // Only the first comma separates the type from the JSON, so commas inside the JSON
                // stay intact.
                int commaIndex = address.IndexOf(',');
                communicationType = address.Substring(0, commaIndex);
                string param_json = address.Substring(commaIndex + 1);
                // Invalid JSON is logged and swallowed. The outputs keep their defaults, except
                // communicationType, which has already been taken from the prefix.
                try
                {
                    JObject jo = JObject.Parse(param_json);
                    if (jo != null)
                    {
                        JToken jt;
                        // Each key is optional; a missing key leaves its default in place.
                        if (jo.TryGetValue("Param", out jt) && jt != null)
                        {
                            param = jt.Value<string>();
                        }

                        if (jo.TryGetValue("Port", out jt) && jt != null)
                        {
                            port = jt.Value<int>();
                        }

                        if (jo.TryGetValue("Name", out jt) && jt != null)
                        {
                            name = jt.Value<string>();
                        }
                    }
                }
                catch (Exception e)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Mark , string.Format("Parse usb address failed. address: {0}.", address));
                    LogWriter.Instance.WriteToLog(e);
                }
            }
        }

        /// <summary>
        /// Drops the name, timing and option fields of a Modbus or custom address and keeps just
        /// the connection part. Example: "Ethernet,localhost,502,dev1,1,1000,5000" gives
        /// "Ethernet,localhost,502". Other device kinds return the address unchanged, and a Modbus
        /// or custom address with any other communication type gives "".
        /// </summary>
        public static string MakeShortAdress(int devType, string address)
        {
            string result = "";

            string communicationType = "Ethernet";
            string[] addressSplits = address.Split(',');
            if (addressSplits.Length != 0)
            {
                communicationType = addressSplits[0];
            }

            if (IsModbusDevice(devType))
            {
                if (communicationType == "Ethernet")
                {
                    string host;
                    int port;
                    string name;
                    int addr;
                    int interval;
                    int timeout;
                    string option01;
                    string option02;
                    string option03;
                    DeviceHelper.ParseModbusAddress(address, out communicationType, out host, out port, out name, out addr, out interval, out timeout, out option01, out option02, out option03);
                    result = DeviceHelper.MakeAddress(communicationType, host, port);
                }
                else if (communicationType == "Serial")
                {
                    string serialCommunicationType;
                    int serialCode;
                    int serialBaudRate;
                    string serialParity;
                    int serialstopPosition;
                    string name;
                    int addr;
                    int interval;
                    int timeout;
                    string option01;
                    string option02;
                    string option03;
                    DeviceHelper.ParseModbusAddress(address, out communicationType, out serialCommunicationType, out serialCode, out serialBaudRate, out serialParity,
                         out serialstopPosition, out name, out addr, out interval, out timeout, out option01, out option02, out option03);
                    result = DeviceHelper.MakeAddress(communicationType, serialCommunicationType, serialCode, serialBaudRate, serialParity, serialstopPosition);
                }
            }
            else if (IsCustomDevice(devType))
            {
                if (communicationType == "Ethernet")
                {
                    string host;
                    int port;
                    string name;
                    DeviceHelper.ParseCustomAddress(address, out communicationType, out host, out port, out name);
                    result = DeviceHelper.MakeAddress(communicationType, host, port);
                }
                else if (communicationType == "Serial")
                {
                    string serialCommunicationType;
                    int serialCode;
                    int serialBaudRate;
                    string serialParity;
                    int serialstopPosition;
                    string name;
                    DeviceHelper.ParseCustomAddress(address, out communicationType, out serialCommunicationType, out serialCode, out serialBaudRate, out serialParity,
                        out serialstopPosition, out name);
                    result = DeviceHelper.MakeAddress(communicationType, serialCommunicationType, serialCode, serialBaudRate, serialParity, serialstopPosition);
                }
            }
            else
            {
                result = address;
            }
            return result;
        }

        /// <summary>
        /// Reads the three-field layout written by the three-argument MakeAddress; a missing port
        /// stays 0.
        /// </summary>
        public static void ParseAddress(
            string address,
            out string communicationType,
            out string host,
            out int port)
        {
            string[] addresses = address.Split(',');
            communicationType = "Ethernet";
            host = "localhost";
            port = 0;

            if (addresses.Length != 0)
            {
                communicationType = addresses[0];
            }
            if (addresses.Length > 1)
            {
                host = addresses[1];
            }
            if (addresses.Length > 2)
            {
                int.TryParse(addresses[2], out port);
            }

        }

        /// <summary>
        /// Defaults to an RS-232C serial setup. rs485Address stays -1 unless a seventh field is
        /// present and parses.
        /// </summary>
        public static void ParseAddress(
            string address,
            out string communicationType,
            out string serialCommunicationType,
            out int commNo,
            out int baudRate,
            out string parity,
            out int stopBit,
            out int rs485Address)
        {
            communicationType = "Serial";
            commNo = 1;
            serialCommunicationType = "RS-232C";
            baudRate = 9600;
            parity = "None";
            stopBit = 1;
            rs485Address = -1;
            string[] addresses = address.Split(',');

            if (addresses.Length != 0)
            {
                communicationType = addresses[0];
            }
            if (addresses.Length > 1)
            {
                serialCommunicationType = addresses[1];
            }
            if (addresses.Length > 2)
            {
                int.TryParse(addresses[2], out commNo);
            }
            if (addresses.Length > 3)
            {
                int.TryParse(addresses[3], out baudRate);
            }
            if (addresses.Length > 4)
            {
                parity = addresses[4];
            }
            if (addresses.Length > 5)
            {
                int.TryParse(addresses[5], out stopBit);
            }
            if (addresses.Length > 6)
            {
                int.TryParse(addresses[6], out rs485Address);
            }
        }

        /// <summary>
        /// Reads the ten-position layout from the Ethernet MakeModbusAddress: index 0 type, 1 host,
        /// 2 port, 3 name, 4 addr, 5 interval, 6 timeout, and 7 to 9 options. Missing trailing
        /// fields keep their defaults, and non-numeric numbers become 0.
        /// </summary>
        public static void ParseModbusAddress(
            string address,
            out string communicationType,
            out string host,
            out int port,
            out string name,
            out int addr,
            out int interval,
            out int timeout,
            out string option01,
            out string option02,
            out string option03)
        {
            string[] addresses = address.Split(',');
            communicationType = "Ethernet";
            host = "localhost";
            port = 502;
            name = "UT35A";
            addr = 1;
            interval = 1000;
            timeout = 5000;
            option01 = "";
            option02 = "";
            option03 = "";

            if (addresses.Length != 0)
            {
                communicationType = addresses[0];
            }
            if (addresses.Length > 1)
            {
                host = addresses[1];
            }
            if (addresses.Length > 2)
            {
                int.TryParse(addresses[2], out port);
            }
            if (addresses.Length > 3)
            {
                name = addresses[3];
            }
            if (addresses.Length > 4)
            {
                int.TryParse(addresses[4], out addr);
            }
            if (addresses.Length > 5)
            {
                int.TryParse(addresses[5], out interval);
            }
            if (addresses.Length > 6)
            {
                int.TryParse(addresses[6], out timeout);
            }
            if (addresses.Length > 7)
            {
                option01 = addresses[7];
            }
            if (addresses.Length > 8)
            {
                option02 = addresses[8];
            }
            if (addresses.Length > 9)
            {
                option03 = addresses[9];
            }
        }

        /// <summary>
        /// Works like the Ethernet overload but with six serial fields in front, so the name is at
        /// index 6, the timing at 7 to 9 and the options at 10 to 12.
        /// </summary>
        public static void ParseModbusAddress(
            string address,
            out string communicationType,
            out string serialCommunicationType,
            out int serialCode,
            out int serialBaudRate,
            out string serialParity,
            out int serialstopPosition,
            out string name,
            out int addr,
            out int interval,
            out int timeout,
            out string option01,
            out string option02,
            out string option03)
        {
            string[] addresses = address.Split(',');
            communicationType = "Ethernet";
            serialCommunicationType = "RS-232C";
            serialCode = 1;
            serialBaudRate = 9600;
            serialParity = "None";
            serialstopPosition = 1;
            name = "UT35A";
            addr = 1;
            interval = 1000;
            timeout = 5000;
            option01 = "";
            option02 = "";
            option03 = "";

            if (addresses.Length != 0)
            {
                communicationType = addresses[0];
            }
            if (addresses.Length > 1)
            {
                serialCommunicationType = addresses[1];
            }
            if (addresses.Length > 2)
            {
                int.TryParse(addresses[2], out serialCode);
            }
            if (addresses.Length > 3)
            {
                int.TryParse(addresses[3], out serialBaudRate);
            }
            if (addresses.Length > 4)
            {
                serialParity = addresses[4];
            }
            if (addresses.Length > 5)
            {
                int.TryParse(addresses[5], out serialstopPosition);
            }
            if (addresses.Length > 6)
            {
                name = addresses[6];
            }
            if (addresses.Length > 7)
            {
                int.TryParse(addresses[7], out addr);
            }
            if (addresses.Length > 8)
            {
                int.TryParse(addresses[8], out interval);
            }
            if (addresses.Length > 9)
            {
                int.TryParse(addresses[9], out timeout);
            }
            if (addresses.Length > 10)
            {
                option01 = addresses[10];
            }
            if (addresses.Length > 11)
            {
                option02 = addresses[11];
            }
            if (addresses.Length > 12)
            {
                option03 = addresses[12];
            }
        }

        /// <summary>
        /// Maps by enum member name: the DeviceType name is parsed case-insensitively as an
        /// OsciDeviceType. For a code that is not a DeviceType member, ToString yields its decimal
        /// digits, and Enum.TryParse accepts numeric text, so the same number comes back as an
        /// OsciDeviceType.
        /// </summary>
        public static OsciDeviceType ConvertDevType(int devType)
        {
            DeviceType ut35Type = (DeviceType)devType;
            var key = ut35Type.ToString();
            // Returns 0 when none of the branches below matches.
            OsciDeviceType result = 0;
            OsciDeviceType type = 0;
            if (Enum.TryParse(key, true, out type))
            {
                result = type;
            }
            else if (key == DeviceType.DL850E.ToString())
            {
                // Reached only when OsciDeviceType has no member named DL850E; the DL850E code
                // then maps to DL950.
                result = OsciDeviceType.DL950;

            }
            else if (key == DeviceType.WT5000DS.ToString())
            {
                result = OsciDeviceType.WT5000;
            }
            return result;
        }
    }
}
