/*
 * Plain data structures for a virtual device definition: one SMRDevice holds its registers,
 * channels, value translation tables and trigger table, each list stored as a count field beside
 * an array. The per-channel structures describe where values, settings and alarm information live,
 * each through an SMRMODBUSValue that names a register and a translation table by string, with an
 * optional bit mask. ModbusSettingConvertor reads SMRChannel's name, range, unit, decimal position
 * and default alarms to build a ChannelInfo.
 */
using System;
using System.Linq;
using System.Xml.Serialization;

//-----------------------------------------------------------------------------
//	概　　述	: SMRファイル用の要素定義
//-----------------------------------------------------------------------------
namespace MelviRix.Modbus
{
	//-----------------------------------------------------------------------------
	//	概　　述	: 仮想デバイス定義データ構造体
	//-----------------------------------------------------------------------------
    public struct SMRDevice
    {
        public string devName;
        public string company;
        public int portNo;
        public int commandDelay;
        public string protocol;
        /// <summary>
        /// Counts such as optionNum, registerNum, channelNum and transTableNum are kept separately
        /// from their arrays, so code reading them should also bound its loops by the array length,
        /// as the channel converter does for alarms.
        /// </summary>
        public int optionNum;
        public string[] options;
        public int registerNum;
        public SMRRegister[] registers;
        public int channelNum;
        public SMRChannel[] channels;
        public int transTableNum;
        public SMRTransTable[] transTables;
        public SMRTriggerTable triggerTable;
    }

	//-----------------------------------------------------------------------------
	//	概　　述	: 仮想データ定義データ構造体
	//-----------------------------------------------------------------------------
    public struct SMRRegister
    {
        public string name;
        /// <summary>
        /// The function code is a single byte and the address a 16-bit unsigned value, matching the
        /// Modbus field sizes.
        /// </summary>
        public byte functionCode;
        public ushort address;
        public int dataType;
    }
	
	//-----------------------------------------------------------------------------
	//	概　　述	: チャネル定義データ構造体
	//-----------------------------------------------------------------------------
    public struct SMRChannel
    {
        /// <summary>
        /// The converter uses this name as both tag number and tag comment in ChannelInfo.
        /// </summary>
        public string name;
        /// <summary>
        /// The converter copies min and max unchanged into all three range pairs of ChannelInfo.
        /// </summary>
        public double min;
        public double max;
        public double ratio;
        public double offset;
        public string unit;
        /// <summary>
        /// The converter copies this value as the channel's decimal point.
        /// </summary>
        public int deciPos;
        /// <summary>
        /// The converter uses at most four alarms, and only up to the smaller of alarmNum and
        /// alarms.Length.
        /// </summary>
        public int alarmNum;
        public SMRChannelInitSetting init;
        public SMRChannelValue value;
        public SMRChannelAlarm[] alarms;
        public string option;
        public double invalidValue;
        public int zeroDataNum;
    }
	
	//-----------------------------------------------------------------------------
	//	概　　述	: チャネル設定情報MODBUSレジスタ構造体
	//-----------------------------------------------------------------------------
    public struct SMRChannelInitSetting
    {
        public SMRMODBUSValue deciPos;
        public SMRMODBUSValue min;
        public SMRMODBUSValue max;
        public SMRMODBUSValue unit;
    }
	
	//-----------------------------------------------------------------------------
	//	概　　述	: チャネルアラーム情報MODBUSレジスタ構造体
	//-----------------------------------------------------------------------------
    public struct SMRChannelAlarm
    {
        /// <summary>
        /// This code is compared case-sensitively against the alarm code table; an empty string
        /// leaves the alarm slot unset, and an unknown code maps to None.
        /// </summary>
        public string defaultType;
        public SMRMODBUSValue type;
        /// <summary>
        /// The converter copies this as the alarm value whenever defaultType is non-empty.
        /// </summary>
        public double defaultSetValue;
        public SMRMODBUSValue setValue;
        public SMRMODBUSValue value;
    }
	
	//-----------------------------------------------------------------------------
	//	概　　述	: チャネル値情報MODBUSレジスタ構造体
	//-----------------------------------------------------------------------------
    public struct SMRChannelValue
    {
        public SMRMODBUSValue value;
        public SMRMODBUSValue dataError;
        public SMRMODBUSValue adError;
        public SMRMODBUSValue plusOver;
        public SMRMODBUSValue minusOver;
        public SMRMODBUSValue burnoutType;
        public SMRMODBUSValue burnoutValue;
        public SMRMODBUSValue writeValue;
    }
	
	//-----------------------------------------------------------------------------
	//	概　　述	: 変換表データ構造体
	//-----------------------------------------------------------------------------
    public struct SMRTransTable
    {
        public string transTable;
        public int toDataType;
        public int transNum;
        public int[] from;
        public string[] to;
    }
	
	//-----------------------------------------------------------------------------
	//	概　　述	: MODBUS値定義構造体
	//-----------------------------------------------------------------------------
    public struct SMRMODBUSValue
    {
        public bool used;
        public bool maskUsed;
        public UInt32 mask;
        public string registerName;
        public string transTableName;
    }

	//-----------------------------------------------------------------------------
	//	概　　述	: トリガ設定データ構造体
	//-----------------------------------------------------------------------------
    public struct SMRTriggerTable
    {
        public int triggerNum;
        public SMRTrigger[] triggers;
    }
	
	//-----------------------------------------------------------------------------
	//	概　　述	: トリガ設定構造体
	//-----------------------------------------------------------------------------
    public struct SMRTrigger
    {
        public string type;
        public string srcCh;
        public string dstCh;
        public double value01;
        public double value02;
        public double value03;
        public double value04;
    }
}
