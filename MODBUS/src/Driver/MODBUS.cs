/*
 * Drives a device over Modbus, on a serial port or a TCP socket, using an XML define file that a
 * comma-separated ExtData string selects. SetConfig must run before Connect: it stores the comm
 * parameters and the configured channels, loads the define file and parses the slave address,
 * interval and timeout. Connect opens the transport and wraps it in a Modbus master and a
 * ModbusComm. It then registers the setting and data registers that the define file marks, and
 * collects the start and stop triggers. The ReadData overloads refresh register values through
 * ModbusComm, either all of them, those behind a set of channels, or a prebuilt batch group.
 * ParseChannelValue then turns the cached register values into scaled channel values with status
 * overrides. WriteData undoes that scaling, encodes each value into register words and writes it;
 * start triggers reuse it during reads, and stop triggers reuse it on disconnect.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Modbus.Device;
using MelviRix.Data.Core;
using MelviRix.Log;
using MelviRix.Modbus;
using EventLogEntryType = MelviRix.Log.EventLogEntryType;

namespace MelviRix.Driver
{
    /// <summary>
    /// MODBUS modbus protocol driver.
    /// </summary>
    public class MODBUS : DeviceCommBase
    {
        /// <summary>
        /// Static, so one manager serves every MODBUS instance in the process. Serial ports are
        /// allocated from it and released to it rather than opened directly, and allocation also
        /// returns the lock object kept in comSerialLock.
        /// </summary>
        private static SerialPortManager serialPortManager;

        /// <summary>
        /// Full path of the define XML, built by SetConfig from the first ExtData field.
        /// ReadChannelInfo reloads the file from here and returns false without doing anything
        /// while the path is still empty.
        /// </summary>
        private string defineFilePath = "";
        /// <summary>
        /// These defaults survive only when ExtData has fewer than four fields. When a field is
        /// present but does not parse, TryParse writes zero into the target field.
        /// </summary>
        private byte slaveAddress = 1;
        private int intervalMS = 1000;
        private int timeoutMS = 5000;
        /// <summary>
        /// Comes from SerialPortManager.AllocPort together with comSerialLock. CloseSerialComm
        /// clears both, and OpenSerialComm allocates a port only while comSerial is null.
        /// </summary>
        private SerialPort comSerial = null;
        private object comSerialLock = null;
        /// <summary>
        /// Created and connected by OpenTcpComm, and set back to null when that fails or when
        /// CloseTcpComm runs.
        /// </summary>
        private TcpClient comTCP = null;
        /// <summary>
        /// Modbus master built on whichever transport Connect opened, with framing chosen by the
        /// define file's protocol string. Disconnect sets it to null.
        /// </summary>
        private ModbusMaster port = null;
        /// <summary>
        /// Built anew on every successful Connect. It holds the inserted register list and the last
        /// values read, and every register read or write in this class goes through it.
        /// </summary>
        private ModbusComm modbusComm = null;

        /// <summary>
        /// DateTime.MinValue means not yet started. The first full ReadData after Connect that has
        /// configured channels stamps the current time, and start triggers measure their elapsed
        /// seconds from this moment.
        /// </summary>
        private DateTime startTime = DateTime.MinValue;
        /// <summary>
        /// Both lists are rebuilt only on a first connect, not on a reconnect. A trigger is removed
        /// once its write succeeds, so while the lists are kept, each trigger fires at most once.
        /// </summary>
        private List<SMRTrigger> onStartTriggerList = new List<SMRTrigger>();
        private List<SMRTrigger> onStopTriggerList = new List<SMRTrigger>();

        /// <summary>
        /// Set from the Connect result and cleared by Disconnect. Every ReadData overload returns
        /// false while it is false.
        /// </summary>
        private bool isConnect = false;

        /// <summary>
        /// Maps a group number returned by ModbusComm to the 1-based channel numbers given for that
        /// group. Connect clears it before it builds a new ModbusComm.
        /// </summary>
        private Dictionary<int, HashSet<int>> batchReadChGroups = new Dictionary<int, HashSet<int>>();

        /// <summary>
        /// SMR device define object.
        /// </summary>
        private SMRDevice deviceInfo;

        /// <summary>
        /// Configuration of device
        /// </summary>
        private DeviceConfig deviceConfig = new DeviceConfig();

        /// <summary>
        /// If read data failed. Used for checking if disconnect from the device.
        /// </summary>
        private bool readDataFailedSignal = false;

        /// <summary>
        /// Temprory cache data for operations.
        /// </summary>
        private Dictionary<int, List<double>> cacheDataList = new Dictionary<int, List<double>>();
        private Dictionary<int, double> zeroList = new Dictionary<int, double>();

        #region constructor

        /// <summary>
        /// Initialize class <see cref="MODBUS"/> class.
        /// </summary>
        static MODBUS()
        {
            serialPortManager = new SerialPortManager();
        }

        #endregion

        #region Function

        /// <summary>
        /// Connect to device.
        /// </summary>
        /// <param name="comm"></param>
        /// <param name="reconnect"></param>
        /// <param name="configRecipe"></param>
        /// <returns></returns>
        public override bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null)
        {
            // Stays false when no comm parameters are set or the comm type is not supported. In
            // that case isConnect ends up false, but deviceConfig is still parsed below.
            bool result = false;

            if (_commParam != null)
            {
                // Group numbers belong to the previous ModbusComm, so they are dropped before a
                // new one is created.
                batchReadChGroups.Clear();
                if (_commParam.CommType == CommType.RS232)
                {
                    // Open serial comm
                    result = OpenSerialComm();
                    if (result && comSerial != null)
                    {
                        // The protocol string from the define file must be exactly "ASCII" to get
                        // ASCII framing. Any other value on the serial path gives RTU framing.
                        if (deviceInfo.protocol == "ASCII")
                        {
                            port = ModbusSerialMaster.CreateAscii(comSerial);
                        }
                        else
                        {
                            port = ModbusSerialMaster.CreateRtu(comSerial);
                        }
                    }
                    if (port != null)
                    {
                        // The proxy gets the serial lock from the port manager and a per-frame
                        // delay computed from the baud rate. Registers and translation tables are
                        // taken from the loaded define file.
                        modbusComm = new ModbusComm(new ModbusMasterProxy(port, comSerialLock, SerialPortManager.CalcModbusRtuCommDelay(_commParam.RS232.BaudRate)), slaveAddress, deviceInfo.registers, deviceInfo.transTables);
                        LogWriter.Instance.WriteToLog(EventLogEntryType.INFO, string.Format("Succeed to connect device, comm:{0}", _commParam.RS232.Port));
                    }
                    else
                    {
                        // Gives the serial port back to the manager, so a failed master creation
                        // does not keep the port allocated.
                        CloseSerialComm();
                        LogWriter.Instance.WriteToLog(EventLogEntryType.INFO, string.Format("Failed to crate serial modbus RTU in Connect(), comm:{0}", _commParam.RS232.Port));
                    }
                }
                else if (_commParam.CommType == CommType.Ethernet)
                {
                    // Open TCP comm
                    result = OpenTcpComm();
                    if (result && comTCP != null)
                    {
                        // The same protocol string selects ASCII or RTU framing carried over the
                        // socket. Any other value, including an empty one, falls through to Modbus
                        // IP framing.
                        if (deviceInfo.protocol == "ASCII")
                        {
                            port = ModbusSerialMaster.CreateAscii(comTCP);
                        }
                        else if (deviceInfo.protocol == "RTU")
                        {
                            port = ModbusSerialMaster.CreateRtu(comTCP);
                        }
                        else
                        {
                            port = ModbusIpMaster.CreateIp(comTCP);
                        }
                    }
                    if (port != null)
                    {
                        // The TCP client is not allocated through the port manager, so the proxy
                        // gets no lock and a zero delay.
                        modbusComm = new ModbusComm(new ModbusMasterProxy(port, null, 0), slaveAddress, deviceInfo.registers, deviceInfo.transTables);
                        LogWriter.Instance.WriteToLog(EventLogEntryType.INFO, string.Format("Succeed to connect device, comm:{0}:{1}", _commParam.Ethernet.Host, _commParam.Ethernet.Port));
                    }
                    else
                    {
                        CloseTcpComm();
                        LogWriter.Instance.WriteToLog(EventLogEntryType.INFO, string.Format("Failed to crate tcp modbus RTU in Connect(), comm:{0}:{1}", _commParam.Ethernet.Host, _commParam.Ethernet.Port));
                        // OpenTcpComm may already have returned true, so result is forced false
                        // here when no master was built.
                        result = false;
                    }
                }
                else
                {
                    // Other comm type
                    LogWriter.Instance.WriteToLog(EventLogEntryType.WARN, string.Format("Modbus comm type[{0}] is not supported.", _commParam.CommType));
                }
            }

            isConnect = result;

            // Every setting register and every data register is inserted before
            // InsertModbusRegisterFinished is called, and only when a ModbusComm exists.
            if (isConnect && modbusComm != null)
            {
                InsertSettingRegisters();
                InsertDataRegisters();
                modbusComm.InsertModbusRegisterFinished();

                // On a reconnect the trigger lists are kept as they are. Triggers that were
                // already removed after a successful write therefore do not fire again.
                if (!reconnect)
                {
                    List<SMRTrigger> allTriggers = new List<SMRTrigger>();
                    if (deviceInfo.triggerTable.triggers != null)
                    {
                        for (int i = 0; i < deviceInfo.triggerTable.triggers.Length; ++i)
                        {
                            allTriggers.Add(deviceInfo.triggerTable.triggers[i]);
                        }
                    }
                    // Trigger types are matched as exact strings. Triggers of any other type are
                    // dropped from both lists.
                    onStartTriggerList = allTriggers.Where((t) => t.type == "TriggerOnStart").ToList();
                    onStopTriggerList = allTriggers.Where((t) => t.type == "TriggerOnStop").ToList();
                }

                // Resetting the start time makes start-trigger delays count from the first full
                // read after this connect.
                startTime = DateTime.MinValue;
                cacheDataList.Clear();
                zeroList.Clear();
            }

            // Runs whatever the connection result was. A null or empty recipe yields a default
            // DeviceConfig.
            deviceConfig = TryParseConfig(configRecipe);

            return result;
        }

        /// <summary>
        /// Disconnect from device.
        /// </summary>
        /// <param name="comm"></param>
        /// <returns></returns>
        public override bool Disconnect(IComm comm)
        {
            // Stop triggers are written only when the last read succeeded. After a failed read the
            // writes are skipped and the flag is reset, so the next session starts clear.
            if (!readDataFailedSignal)
            {
                if (onStopTriggerList.Count > 0)
                {
                    OnProcessOnStopTrigger();
                }
            }
            else
            {
                readDataFailedSignal = false;
            }

            // The transport to close is chosen from the comm type in the current parameters.
            // Disconnect returns true whatever happens during closing.
            if (_commParam.CommType == CommType.RS232)
            {
                CloseSerialComm();
                LogWriter.Instance.WriteToLog(EventLogEntryType.INFO, string.Format("Succeed to disconnect device, comm:{0}", _commParam.RS232.Port));
            }
            else if (_commParam.CommType == CommType.Ethernet)
            {
                CloseTcpComm();
                LogWriter.Instance.WriteToLog(EventLogEntryType.INFO, string.Format("Succeed to disconnect device, comm:{0}:{1}", _commParam.Ethernet.Host, _commParam.Ethernet.Port));
            }
            port = null;
            isConnect = false;
            return true;
        }

        /// <summary>
        /// Read basic info from device.
        /// </summary>
        /// <param name="comm"></param>
        /// <param name="serialNo"></param>
        /// <param name="interval"></param>
        /// <param name="fifoMode"></param>
        /// <param name="timeCalib"></param>
        /// <returns></returns>
        public override bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            serialNo = "";
            // Nothing is read from the device. The interval comes from ExtData, so intervalMS 500
            // reports a 500 ms TimeSpan, and the serial number is empty with FIFO mode and time
            // calibration off.
            interval = new TimeSpan(0, 0, 0, 0, intervalMS);
            fifoMode = false;
            timeCalib = false;

            return true;
        }

        /// <summary>
        /// Read channels info from device.
        /// </summary>
        /// <param name="comm"></param>
        /// <param name="channels"></param>
        /// <returns></returns>
        public override bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            bool result = false;
            channels = new List<ChannelInfo>();
            if (defineFilePath.Length > 0)
            {
                DefineFileReader reader = new DefineFileReader();
                // The define file is loaded again into deviceInfo, so edits made to the XML after
                // SetConfig are picked up here.
                result = reader.LoadDefineFile(defineFilePath, ref deviceInfo);

                if (result)
                {
                    DateTime dataDateTime;
                    Dictionary<int, List<double>> dataList = null;
                    bool configChanged;
                    bool sessionChanged;
                    // A read is done first so that register-backed settings (unit, decimal places,
                    // min, max, alarms) have current values when UpdateChannelInfo reads them. The
                    // method returns the read result, but the channel list is still built when the
                    // read fails.
                    result = ReadData(comm, out dataDateTime, out dataList, out configChanged, out sessionChanged);

                    // Channel numbers are 1-based. Every define-file channel up to channelNum gets
                    // an entry.
                    for (int chIndex = 0; chIndex < deviceInfo.channelNum; ++chIndex)
                    {
                        ChannelInfo chInfo = new ChannelInfo();
                        UpdateChannelInfo(deviceInfo.channels[chIndex], chIndex + 1, ref chInfo);

                        channels.Add(chInfo);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Read data from device.
        /// </summary>
        /// <param name="comm"></param>
        /// <param name="dataTime"></param>
        /// <param name="dataDict"></param>
        /// <param name="configChanged"></param>
        /// <param name="sessionChanged"></param>
        /// <returns></returns>
        public override bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            bool result = false;

            dataTime = DateTime.Now;
            dataDict = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;

            // When not connected the method returns false with an empty dictionary, and it marks
            // the read as failed for Disconnect.
            if (isConnect)
            {
                // Get start time
                if (_channels != null && _channels.Count > 0)
                {
                    if (startTime == DateTime.MinValue)
                    {
                        startTime = DateTime.Now;
                    }
                    if (onStartTriggerList.Count > 0)
                    {
                        OnProcessOnStartTrigger();
                    }
                }
                // This overload refreshes every inserted register. The batch and channel-set
                // overloads refresh only a subset.
                result = modbusComm.ReadData();
                // This flag is what Disconnect consults to decide whether stop triggers may be
                // written.
                readDataFailedSignal = !result;
                if (result)
                {
                    // The loop is bounded by the smallest of channelNum, the define channel array
                    // and the configured channel list. Each key is a 1-based channel number
                    // holding a single value.
                    for (int i = 0; i < deviceInfo.channelNum &&
                        deviceInfo.channels != null && i < deviceInfo.channels.Length &&
                        _channels != null && i < _channels.Count; ++i)
                    {
                        double value;
                        if (ParseChannelValue(i, out value))
                        {
                            dataDict.Add(i + 1, new List<double>() { value });
                        }
                    }
                }
            }

            if (!result)
            {
                readDataFailedSignal = true;
            }

            return result;
        }

        /// <summary>
        /// Read data.
        /// </summary>
        /// <param name="comm"></param>
        /// <param name="channelNoSet"></param>
        /// <param name="dataTime"></param>
        /// <param name="dataDict"></param>
        /// <param name="configChanged"></param>
        /// <param name="sessionChanged"></param>
        /// <returns></returns>
        public bool ReadData(IComm comm, HashSet<int> channelNoSet, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            bool result = false;

            dataTime = DateTime.Now;
            dataDict = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;

            if (isConnect)
            {
                // Only registers behind the listed channels' value, error, over-range and alarm
                // states are read; setting registers are left out. Unlike the full read, this
                // overload neither stamps startTime nor runs start triggers.
                HashSet<string> regNames = GetRelatedRegisterNames(channelNoSet);
                result = modbusComm.ReadData(regNames);
                readDataFailedSignal = !result;
                if (result)
                {
                    // A channel number above the define or configured channel count fails
                    // ParseChannelValue and is simply absent from the result.
                    foreach (int chNo in channelNoSet)
                    {
                        double value;
                        if (ParseChannelValue(chNo - 1, out value))
                        {
                            dataDict.Add(chNo, new List<double>() { value });
                        }
                    }
                }
            }

            if (!result)
            {
                readDataFailedSignal = true;
            }

            return result;
        }

        /// <summary>
        /// Create batch read register group.
        /// </summary>
        /// <param name="channelNoSet"></param>
        /// <returns></returns>
        public int CreateBatchReadGroup(HashSet<int> channelNoSet)
        {
            // Requires a prior successful Connect, since it uses modbusComm. Dictionary.Add throws
            // if ModbusComm returns a group number that is already mapped.
            HashSet<string> regNames = GetRelatedRegisterNames(channelNoSet);
            int groupNo = modbusComm.CreateBatchReadRegisterGroup(regNames);
            batchReadChGroups.Add(groupNo, channelNoSet);

            return groupNo;
        }

        /// <summary>
        /// Read grouped data.
        /// </summary>
        /// <param name="comm"></param>
        /// <param name="groupNo"></param>
        /// <param name="dataTime"></param>
        /// <param name="dataDict"></param>
        /// <param name="configChanged"></param>
        /// <param name="sessionChanged"></param>
        /// <returns></returns>
        public bool ReadData(IComm comm, int groupNo, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            bool result = false;

            dataTime = DateTime.Now;
            dataDict = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;

            // An unknown group number is treated like a failed read: the method returns false and
            // the failed-read flag is set.
            if (isConnect && batchReadChGroups.ContainsKey(groupNo))
            {
                result = modbusComm.ReadData(groupNo);
                readDataFailedSignal = !result;
                if (result)
                {
                    // Parses the channel numbers stored when the group was created, not the
                    // registers actually read.
                    foreach (int chNo in batchReadChGroups[groupNo])
                    {
                        double value;
                        if (ParseChannelValue(chNo - 1, out value))
                        {
                            dataDict.Add(chNo, new List<double>() { value });
                        }
                    }
                }
            }

            if (!result)
            {
                readDataFailedSignal = true;
            }

            return result;
        }

        /// <summary>
        /// Set configuration.
        /// </summary>
        /// <param name="param"></param>
        /// <param name="interval"></param>
        /// <param name="channels"></param>
        /// <returns></returns>
        public override bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            // Parameters and channels are stored before ExtData is checked, so they stay set even
            // when this returns false.
            this._commParam = param;
            this._channels = channels;
            bool result = false;

            // ExtData is read as "defineName,slaveAddress,intervalMS,timeoutMS". For example,
            // "Meter,3,500,2000" loads Drivers/Modbus/Meter.xml under the entry assembly's folder,
            // with slave 3 and a 500 ms interval. With fewer than four fields nothing is parsed
            // and false is returned.
            string[] args = _commParam.ExtData.Split(',');
            if (args.Length >= 4)
            {
                string exeFilePath = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
                defineFilePath = Path.Combine(exeFilePath, "Drivers", "Modbus", args[0] + ".xml");
                if (File.Exists(defineFilePath))
                {
                    DefineFileReader reader = new DefineFileReader();
                    // The result is true only when the file exists and loads. The numeric fields
                    // are parsed whether or not it does.
                    result = reader.LoadDefineFile(defineFilePath, ref deviceInfo);
                }
                byte.TryParse(args[1], out slaveAddress);
                int.TryParse(args[2], out intervalMS);
                int.TryParse(args[3], out timeoutMS);

                LogWriter.Instance.WriteToLog(EventLogEntryType.INFO, string.Format("DefineFile:{0}, ExtData:{1}", defineFilePath, _commParam.ExtData));
            }

            return result;
        }

        /// <summary>
        /// Get driver DLL information.
        /// </summary>
        /// <param name="devTypes"></param>
        /// <param name="portNos"></param>
        /// <param name="configUrl"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            // Scans the same Drivers/Modbus folder that SetConfig uses for define files.
            string profileDir = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), "Drivers", "Modbus");
            List<string> devTypeList = new List<string>();
            List<ushort> portNoList = new List<ushort>();
            try
            {
                string[] files = Directory.GetFiles(profileDir, "*.xml");
                // Each XML file that loads becomes a device type named after its file name, paired
                // with the portNo from that file. Files that fail to load are skipped.
                foreach (var filePath in files)
                {
                    DefineFileReader reader = new DefineFileReader();
                    SMRDevice deviceInfo = default(SMRDevice);
                    if (reader.LoadDefineFile(filePath, ref deviceInfo))
                    {
                        devTypeList.Add(Path.GetFileNameWithoutExtension(filePath));
                        portNoList.Add((ushort)deviceInfo.portNo);
                    }
                }
            }
            catch
            {
            }

            devTypes = devTypeList.ToArray();
            portNos = portNoList.ToArray();

            configUrl = "";
            id = 40032;

            return true;
        }

        /// <summary>
        /// Write data to device.
        /// </summary>
        /// <param name="comm"></param>
        /// <param name="dataDict"></param>
        /// <returns></returns>
        public override int WriteData(IComm comm, Dictionary<int, double> dataDict)
        {
            // Keys are 1-based channel numbers. The return value counts the registers written
            // successfully, and channels rejected by ProcessWriteData or by the type switch are
            // not counted.
            int okCount = 0;
            foreach (var pair in dataDict)
            {
                int channelIndex = pair.Key - 1;
                double value = pair.Value;
                SMRChannel channel = deviceInfo.channels[channelIndex];
                string wrRegName = channel.value.writeValue.registerName;
                // The register is found by the channel's writeValue register name. Its data type
                // chooses the encoding and its address is the write target.
                SMRRegister regInfo = deviceInfo.registers.Where((r) => r.name == wrRegName).FirstOrDefault();
                bool flag = ProcessWriteData(channelIndex, regInfo.dataType, ref value);
                if (flag)
                {
                    ushort[] data = null;
                    // Each case casts the processed value to the register type and encodes it as
                    // one, two or four 16-bit words. A data type not listed leaves data null, so
                    // nothing is written for that channel.
                    switch (regInfo.dataType)
                    {
                        case SMRDATATYPE.INT16:
                            // Values outside the target type's range are not clamped before the
                            // cast.
                            data = ConvertDataINT16((short)value);
                            break;
                        case SMRDATATYPE.UINT16:
                            data = ConvertDataUINT16((ushort)value);
                            break;
                        case SMRDATATYPE.INT32B:
                            data = ConvertDataINT32B((int)value);
                            break;
                        case SMRDATATYPE.INT32L:
                            data = ConvertDataINT32L((int)value);
                            break;
                        case SMRDATATYPE.UINT32B:
                            data = ConvertDataUINT32B((uint)value);
                            break;
                        case SMRDATATYPE.UINT32L:
                            data = ConvertDataUINT32L((uint)value);
                            break;
                        case SMRDATATYPE.FLOATB:
                            data = ConvertDataFLOATB((float)value);
                            break;
                        case SMRDATATYPE.FLOATL:
                            data = ConvertDataFLOATL((float)value);
                            break;
                        case SMRDATATYPE.DOUBLEB:
                            data = ConvertDataDOUBLEB(value);
                            break;
                        case SMRDATATYPE.DOUBLEL:
                            data = ConvertDataDOUBLEL(value);
                            break;
                    }

                    if (data != null)
                    {
                        // Writes to the slave address parsed from ExtData, starting at the
                        // register's address.
                        if (modbusComm.WrtieRegister(slaveAddress, regInfo.address, data))
                        {
                            ++okCount;
                        }
                    }
                }
            }

            return okCount;
        }

        #endregion

        #region private functions

        /// <summary>
        /// Open serial port comm.
        /// </summary>
        /// <returns></returns>
        private bool OpenSerialComm()
        {
            bool result = false;
            // A port is allocated only while none is held. The configured Timeout is used as both
            // the read and the write timeout.
            if (comSerial == null)
            {
                comSerial = serialPortManager.AllocPort(_commParam.RS232.Port, _commParam.RS232.BaudRate, _commParam.RS232.Parity, _commParam.RS232.DataBits, _commParam.RS232.StopBits, _commParam.RS232.Handshake, _commParam.Timeout, _commParam.Timeout, out comSerialLock);
                result = (comSerial != null);
                if (!result)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.WARN, string.Format("Failed to alloc serial port. Comm:{0}.", _commParam.RS232.Port));
                }
            }
            LogWriter.Instance.WriteToLog(EventLogEntryType.INFO, string.Format("Alloc serial port. Comm:{0}, Result:{1}", _commParam.RS232.Port, result));
            return result;
        }

        /// <summary>
        /// Close serial port.
        /// </summary>
        private void CloseSerialComm()
        {
            try
            {
                if (comSerial != null)
                {
                    // The port goes back to the manager. The fields are cleared only if release
                    // does not throw, because exceptions are swallowed.
                    serialPortManager.ReleasePort(comSerial);
                    comSerial = null;
                    comSerialLock = null;
                }
            }
            catch
            {
                //do nothing
            }
            LogWriter.Instance.WriteToLog(EventLogEntryType.INFO, string.Format("Release serial port. Comm:{0}", _commParam.RS232.Port));
        }

        /// <summary>
        /// Open tcp port.
        /// </summary>
        /// <returns></returns>
        private bool OpenTcpComm()
        {
            bool result = false;
            if (comTCP == null)
            {
                try
                {
                    // TcpClient.Connect blocks and throws on failure. The catch below sets comTCP
                    // back to null and returns false.
                    comTCP = new TcpClient();
                    comTCP.Connect(_commParam.Ethernet.Host, _commParam.Ethernet.Port);
                    // Send and receive timeouts come from the same Timeout value used for serial
                    // ports.
                    comTCP.SendTimeout = _commParam.Timeout;
                    comTCP.ReceiveTimeout = _commParam.Timeout;
                    // Waits 100 ms after connecting before the socket is handed to the Modbus
                    // master.
                    System.Threading.Thread.Sleep(100);
                    result = true;
                }
                catch (Exception ex)
                {
                    comTCP = null;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.WARN, string.Format("Failed to open tcp port. Comm:{0}:{1}, Exception:{2}", _commParam.Ethernet.Host, _commParam.Ethernet.Port, ex.Message));
                }
            }
            LogWriter.Instance.WriteToLog(EventLogEntryType.INFO, string.Format("Open tcp port. Comm:{0}:{1}, Result:{2}", _commParam.Ethernet.Host, _commParam.Ethernet.Port, result));
            return result;
        }

        /// <summary>
        /// Close tcp port.
        /// </summary>
        private void CloseTcpComm()
        {
            try
            {
                if (comTCP != null)
                {
                    // Close releases the socket. The field is cleared only when Close does not
                    // throw.
                    comTCP.Close();
                    comTCP = null;
                }
            }
            catch
            {
                //do nothing
            }
            LogWriter.Instance.WriteToLog(EventLogEntryType.INFO, string.Format("Close tcp port. Comm:{0}:{1}", _commParam.Ethernet.Host, _commParam.Ethernet.Port));
        }

        /// <summary>
        /// Fills a ChannelInfo from a define-file channel. Each setting comes from its Modbus
        /// register when the define marks that register used, and otherwise from the fixed value in
        /// the file.
        /// </summary>
        private void UpdateChannelInfo(SMRChannel channel, int chNo, ref ChannelInfo chInfo)
        {
            chInfo.type = 260;
            chInfo.no = chNo;
            if (IsModbusValueUsed(channel.init.unit))
            {
                this.modbusComm.GetModbusStrValue(channel.init.unit, ref chInfo.unit);
            }
            else
            {
                chInfo.unit = channel.unit;
            }

            chInfo.tagNo = channel.name;
            chInfo.tagComment = channel.name;
            chInfo.decimalPoint = IsModbusValueUsed(channel.init.deciPos) ? (int)this.modbusComm.GetModbusLongValue(channel.init.deciPos) : channel.deciPos;
            // Decimal places are clamped to 0..5, so a register reporting 7 yields 5 and one
            // reporting -2 yields 0.
            if (chInfo.decimalPoint > 5)
            {
                chInfo.decimalPoint = 5;
            }
            else if (chInfo.decimalPoint < 0)
            {
                chInfo.decimalPoint = 0;
            }
            // Register-backed min and max are read using the clamped decimal places. The original,
            // range and working limits all start out equal.
            double min = IsModbusValueUsed(channel.init.min) ? this.modbusComm.GetModbusDoubleValue(channel.init.min, chInfo.decimalPoint) : channel.min;
            double max = IsModbusValueUsed(channel.init.max) ? this.modbusComm.GetModbusDoubleValue(channel.init.max, chInfo.decimalPoint) : channel.max;
            chInfo.min = chInfo.origMin = chInfo.rangeMin = min;
            chInfo.max = chInfo.origMax = chInfo.rangeMax = max;

            // At most four alarms are filled, and never more than alarmNum or the length of the
            // alarm array.
            for (int i = 0; i < channel.alarmNum && channel.alarms != null && i < channel.alarms.Length && i < 4; ++i)
            {
                if (IsModbusValueUsed(channel.alarms[i].type))
                {
                    string strAlType = "";
                    this.modbusComm.GetModbusStrValue(channel.alarms[i].type, ref strAlType);
                    // Alarm type text read from a register is converted through
                    // ModbusSettingConvertor, just as the file's default type is below.
                    chInfo.alarmTypes[i] = (short)ModbusSettingConvertor.ConvertAlarmType(strAlType);
                }
                else
                {
                    chInfo.alarmTypes[i] = (short)ModbusSettingConvertor.ConvertAlarmType(channel.alarms[i].defaultType);
                }

                chInfo.alarmValues[i] = IsModbusValueUsed(channel.alarms[i].setValue) ? this.modbusComm.GetModbusDoubleValue(channel.alarms[i].setValue, chInfo.decimalPoint) : channel.alarms[i].defaultSetValue;
            }
        }

        private void InsertSettingRegisters()
        {
            // Inserts the decimal-place, min, max and unit registers of every channel in the
            // array, plus the type and set-value registers of its alarms.
            if (deviceInfo.channelNum > 0 && deviceInfo.channels != null)
            {
                foreach (var channel in deviceInfo.channels)
                {
                    InsertChannelInitSettingRegisters(channel.init);
                    // Alarms are bounded by both alarmNum and the array length.
                    for (int i = 0; i < channel.alarmNum && channel.alarms != null && i < channel.alarms.Length; ++i)
                    {
                        InsertChannelAlarmRegisters(channel.alarms[i]);
                    }
                }
            }
        }

        private void InsertChannelAlarmRegisters(SMRChannelAlarm alarm)
        {
            modbusComm.InsertModbusRegister(alarm.type);
            modbusComm.InsertModbusRegister(alarm.setValue);
        }

        private void InsertChannelInitSettingRegisters(SMRChannelInitSetting initSetting)
        {
            modbusComm.InsertModbusRegister(initSetting.deciPos);
            modbusComm.InsertModbusRegister(initSetting.min);
            modbusComm.InsertModbusRegister(initSetting.max);
            modbusComm.InsertModbusRegister(initSetting.unit);
        }

        private void InsertDataRegisters()
        {
            for (int c = 0; c < deviceInfo.channelNum &&
                deviceInfo.channels != null && c < deviceInfo.channels.Length; ++c)
            {
                InsertChannelValueRegisters(deviceInfo.channels[c].value,
                    deviceInfo.channels[c].alarmNum, deviceInfo.channels[c].alarms);
            }
        }

        private void InsertChannelValueRegisters(SMRChannelValue value, int alarmNum, SMRChannelAlarm[] alarms)
        {
            // Registers are inserted whether or not they are marked used. What ModbusComm does
            // with unused ones is up to it.
            modbusComm.InsertModbusRegister(value.value);
            modbusComm.InsertModbusRegister(value.dataError);
            modbusComm.InsertModbusRegister(value.adError);
            modbusComm.InsertModbusRegister(value.plusOver);
            modbusComm.InsertModbusRegister(value.minusOver);
            modbusComm.InsertModbusRegister(value.burnoutType);
            modbusComm.InsertModbusRegister(value.burnoutValue);

            // Every alarm value register in the array is inserted, regardless of alarmNum.
            if (alarms != null)
            {
                for (int i = 0; i < alarms.Length; ++i)
                {
                    modbusComm.InsertModbusRegister(alarms[i].value);
                }
            }
        }

        /// <summary>
        /// Packs a status into the high byte and alarm flags into the low byte. For example, a
        /// channel over its upper range with alarms 1 and 3 active gives (HIGH_OVER &lt;&lt; 8) |
        /// 0x05.
        /// </summary>
        private ushort GetChannelDataSts(SMRChannel channel, long alarmNum, short[] alarmTypes)
        {
            DataStatus sts = DataStatus.NORMAL_DATA;

            // Status priority runs as follows: a data or AD error, then burnout, then over the
            // upper range, then under the lower range. Only the first match is kept.
            if ((IsModbusValueUsed(channel.value.dataError) && modbusComm.GetModbusLongValue(channel.value.dataError) > 0) ||
                (IsModbusValueUsed(channel.value.adError) && modbusComm.GetModbusLongValue(channel.value.adError) > 0))
            {
                sts = DataStatus.INPUT_ERROR;
            }
            else if (IsModbusValueUsed(channel.value.burnoutValue) && modbusComm.GetModbusLongValue(channel.value.burnoutValue) > 0)
            {
                sts = DataStatus.SENSOR_BURNOUT;
            }
            else if (IsModbusValueUsed(channel.value.plusOver) && modbusComm.GetModbusLongValue(channel.value.plusOver) > 0)
            {
                sts = DataStatus.HIGH_OVER;
            }
            else if (IsModbusValueUsed(channel.value.minusOver) && modbusComm.GetModbusLongValue(channel.value.minusOver) > 0)
            {
                sts = DataStatus.LOW_OVER;
            }

            ushort val = (ushort)sts;
            val <<= 8;

            // Alarm i sets bit i, so alarms 1..4 map to 0x1, 0x2, 0x4 and 0x8.
            ushort[] alarmValues = new ushort[4] { 1, 2, 4, 8 };
            for (int i = 0; i < alarmNum && i < alarmValues.Length; ++i)
            {
                // An alarm bit is set only when its value register is used, the configured alarm
                // type is non-zero and the register reads above zero.
                val |= (IsModbusValueUsed(channel.alarms[i].value) && alarmTypes[i] != 0 && modbusComm.GetModbusLongValue(channel.alarms[i].value) > 0) ? alarmValues[i] : (ushort)0;
            }

            return val;
        }

        /// <summary>
        /// Return value is used.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static bool IsModbusValueUsed(SMRMODBUSValue value)
        {
            // The used flag from the define file decides whether a setting or state is taken from
            // a register or from a fixed value.
            return value.used;
        }

        #region Process write data

        /// <summary>
        /// Process write data.
        /// </summary>
        /// <param name="chIndex"></param>
        /// <param name="dataType"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private bool ProcessWriteData(int chIndex, long dataType, ref double value)
        {
            // Converts an engineering value back to a raw register value. It returns false when
            // ratio is zero, because the scaling cannot be inverted, and the caller then skips the
            // channel.
            bool flag = true;
            SMRChannel channel = deviceInfo.channels[chIndex];
            string wrRegName = channel.value.writeValue.registerName;
            SMRRegister regInfo = deviceInfo.registers.Where((r) => r.name == wrRegName).FirstOrDefault();
            // Decimal places come from the configured channel list, not from the define file.
            int decimalPoint = _channels[chIndex].decimalPoint;
            double ratio = channel.ratio;
            double offset = channel.offset;

            if (ratio != 0)
            {
                if (dataType == SMRDATATYPE.FLOATB || dataType == SMRDATATYPE.FLOATL)
                {
                    // Float registers only undo ratio and offset, with no decimal shift or
                    // rounding. For example, 25.0 with offset 5 and ratio 2 gives 10.0.
                    value = (value - offset) / ratio;
                }
                else
                {
                    // For integer registers, the value is undone from the read scaling and shifted
                    // by the decimal places, to the nearest register value. For example, with value
                    // 73.4, offset -50, deciPos 1 and ratio 0.1, the result is (123.4 * 10) / 0.1 = 12340.
                    value = Math.Round((value - offset) * Math.Pow(10, decimalPoint) / ratio);

                    string transName = channel.value.value.transTableName;
                    // Bit 4 of the configured channel type selects translation-table lookup. The
                    // value is then matched as text against the table's "to" entries.
                    if ((_channels[chIndex].type & 4) == 4 && !string.IsNullOrEmpty(transName))
                    {
                        int v = 0;
                        // When no table entry matches, the flag turns false and the channel is not
                        // written.
                        flag = GetRegValueFromTransTable(deviceInfo.transTables, transName, (int)value, out v);
                        if (flag)
                        {
                            value = v;
                        }
                    }
                }
            }
            else
            {
                flag = false;
            }

            return flag;
        }

        /// <summary>
        /// Get register value from translate table by specified value.
        /// </summary>
        /// <param name="tables"></param>
        /// <param name="transName"></param>
        /// <param name="toValue"></param>
        /// <param name="fromValue"></param>
        /// <returns></returns>
        private static bool GetRegValueFromTransTable(SMRTransTable[] tables, string transName, int toValue, out int fromValue)
        {
            // Searches tables whose name matches and whose target type is INT16. It compares the
            // text form of the value with each "to" entry and returns the paired "from" value of
            // the first match. For example, to {"0","1"} with from {10,20} maps 1 to 20.
            bool flag = false;
            fromValue = 0;

            if (tables != null)
            {
                for (int i = 0; i < tables.Length && !flag; ++i)
                {
                    if (tables[i].transTable == transName && tables[i].toDataType == SMRDATATYPE.INT16)
                    {
                        string toV = toValue.ToString();
                        for (int j = 0; j < tables[i].to.Length && !flag; ++j)
                        {
                            if (tables[i].to[j] == toV)
                            {
                                fromValue = tables[i].from[j];
                                flag = true;
                            }
                        }
                    }
                }
            }

            return flag;
        }

        private static ushort[] ConvertDataINT16(short value)
        {
            // Reuses the two's-complement bits as an unsigned word, so -1 becomes 0xFFFF.
            ushort item = BitConverter.ToUInt16(BitConverter.GetBytes(value), 0);

            return new ushort[1] { item };
        }

        private static ushort[] ConvertDataUINT16(ushort value)
        {
            return new ushort[1] { value };
        }

        /// <summary>
        /// On a little-endian host the low word comes first, so 0x12345678 becomes {0x5678,
        /// 0x1234}.
        /// </summary>
        private static ushort[] ConvertDataINT32L(int value)
        {
            byte[] data = BitConverter.GetBytes(value);
            ushort item1 = BitConverter.ToUInt16(data, 0);
            ushort item2 = BitConverter.ToUInt16(data, 2);

            return new ushort[2] { item1, item2 };
        }

        /// <summary>
        /// The high word comes first, so 0x12345678 becomes {0x1234, 0x5678}.
        /// </summary>
        private static ushort[] ConvertDataINT32B(int value)
        {
            byte[] data = BitConverter.GetBytes(value);
            ushort item1 = BitConverter.ToUInt16(data, 2);
            ushort item2 = BitConverter.ToUInt16(data, 0);

            return new ushort[2] { item1, item2 };
        }

        /// <summary>
        /// Same word order as ConvertDataINT32L, but for an unsigned value.
        /// </summary>
        private static ushort[] ConvertDataUINT32L(uint value)
        {
            byte[] data = BitConverter.GetBytes(value);
            ushort item1 = BitConverter.ToUInt16(data, 0);
            ushort item2 = BitConverter.ToUInt16(data, 2);

            return new ushort[2] { item1, item2 };
        }

        /// <summary>
        /// Same word order as ConvertDataINT32B, but for an unsigned value.
        /// </summary>
        private static ushort[] ConvertDataUINT32B(uint value)
        {
            byte[] data = BitConverter.GetBytes(value);
            ushort item1 = BitConverter.ToUInt16(data, 2);
            ushort item2 = BitConverter.ToUInt16(data, 0);

            return new ushort[2] { item1, item2 };
        }

        /// <summary>
        /// The IEEE single bits are split with the low word first. For example, 1.0f (0x3F800000)
        /// becomes {0x0000, 0x3F80}.
        /// </summary>
        private static ushort[] ConvertDataFLOATL(float value)
        {
            byte[] data = BitConverter.GetBytes(value);
            ushort item1 = BitConverter.ToUInt16(data, 0);
            ushort item2 = BitConverter.ToUInt16(data, 2);

            return new ushort[2] { item1, item2 };
        }

        /// <summary>
        /// The high word comes first, so 1.0f becomes {0x3F80, 0x0000}.
        /// </summary>
        private static ushort[] ConvertDataFLOATB(float value)
        {
            byte[] data = BitConverter.GetBytes(value);
            ushort item1 = BitConverter.ToUInt16(data, 2);
            ushort item2 = BitConverter.ToUInt16(data, 0);

            return new ushort[2] { item1, item2 };
        }

        /// <summary>
        /// The IEEE double bits are split into four words, from the lowest to the highest on a
        /// little-endian host.
        /// </summary>
        private static ushort[] ConvertDataDOUBLEL(double value)
        {
            byte[] data = BitConverter.GetBytes(value);
            ushort item0 = BitConverter.ToUInt16(data, 0);
            ushort item1 = BitConverter.ToUInt16(data, 2);
            ushort item2 = BitConverter.ToUInt16(data, 4);
            ushort item3 = BitConverter.ToUInt16(data, 6);

            return new ushort[4] { item0, item1, item2, item3 };
        }

        /// <summary>
        /// The four words go from the highest to the lowest, the reverse of ConvertDataDOUBLEL.
        /// </summary>
        private static ushort[] ConvertDataDOUBLEB(double value)
        {
            byte[] data = BitConverter.GetBytes(value);
            ushort item0 = BitConverter.ToUInt16(data, 6);
            ushort item1 = BitConverter.ToUInt16(data, 4);
            ushort item2 = BitConverter.ToUInt16(data, 2);
            ushort item3 = BitConverter.ToUInt16(data, 0);

            return new ushort[4] { item0, item1, item2, item3 };
        }

        #endregion

        /// <summary>
        /// Parse data of channel.
        /// </summary>
        /// <param name="chIndex"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private bool ParseChannelValue(int chIndex, out double value)
        {
            value = 0;
            bool result = false;
            // Fails when the index is at or beyond channelNum, the define channel array or the
            // configured channel list. ReadData callers then leave that channel out.
            if (chIndex < deviceInfo.channelNum && deviceInfo.channels != null && chIndex < deviceInfo.channels.Length &&
                _channels != null && chIndex < _channels.Count)
            {
                // The status is built from register values cached by the last read, using the
                // alarm types from the configured channels.
                ushort dataSts = GetChannelDataSts(deviceInfo.channels[chIndex], deviceInfo.channels[chIndex].alarmNum, _channels[chIndex].alarmTypes);
                // An unused value register yields 0 before scaling.
                value = IsModbusValueUsed(deviceInfo.channels[chIndex].value.value) ?
                            modbusComm.GetModbusDoubleValue(deviceInfo.channels[chIndex].value.value, _channels[chIndex].decimalPoint) : 0;

                //replace invalid of value
                if (!Double.IsNaN(deviceInfo.channels[chIndex].invalidValue) && value == deviceInfo.channels[chIndex].invalidValue)
                {
                    value = Double.NaN;
                }
                else
                {
                    // Linear scaling: with ratio 2 and offset -50, a raw value of 100 becomes 150.
                    value = deviceInfo.channels[chIndex].ratio * value + deviceInfo.channels[chIndex].offset;
                    // Only the status byte is used here; the alarm bits in the low byte are
                    // ignored. Over-range statuses replace the value with Double.MaxValue or
                    // Double.MinValue, and errors replace it with NaN.
                    DataStatus sts = (DataStatus)((byte)(dataSts >> 8));
                    if (sts == DataStatus.HIGH_OVER)
                    {
                        value = Double.MaxValue;
                    }
                    else if (sts == DataStatus.LOW_OVER)
                    {
                        value = Double.MinValue;
                    }
                    else if (sts == DataStatus.INPUT_ERROR || sts == DataStatus.SENSOR_BURNOUT)
                    {
                        value = Double.NaN;
                    }
                }

                result = true;
            }
            return result;
        }

        #region Related register name list operations

        /// <summary>
        /// Get related register name list
        /// </summary>
        /// <param name="chNoSet"></param>
        /// <returns></returns>
        private HashSet<string> GetRelatedRegisterNames(HashSet<int> chNoSet)
        {
            // A set removes duplicates when channels share registers. Burnout type and setting
            // registers are not included.
            HashSet<string> nameSet = new HashSet<string>();

            foreach (int chNo in chNoSet)
            {
                int chIndex = chNo - 1;
                // Channel numbers outside 1..channels.Length add nothing.
                if (chIndex >= 0 && chIndex < deviceInfo.channels.Length)
                {
                    AddRelatedRegisterName(nameSet, deviceInfo.channels[chIndex].value.value);
                    AddRelatedRegisterName(nameSet, deviceInfo.channels[chIndex].value.adError);
                    AddRelatedRegisterName(nameSet, deviceInfo.channels[chIndex].value.burnoutValue);
                    AddRelatedRegisterName(nameSet, deviceInfo.channels[chIndex].value.dataError);
                    AddRelatedRegisterName(nameSet, deviceInfo.channels[chIndex].value.minusOver);
                    AddRelatedRegisterName(nameSet, deviceInfo.channels[chIndex].value.plusOver);
                    if (deviceInfo.channels[chIndex].alarms != null)
                    {
                        // Every alarm in the array is included, regardless of alarmNum.
                        foreach (var alarm in deviceInfo.channels[chIndex].alarms)
                        {
                            AddRelatedRegisterName(nameSet, alarm.value);
                        }
                    }
                }
            }

            return nameSet;
        }

        /// <summary>
        /// Add register name to set.
        /// </summary>
        /// <param name="nameSet"></param>
        /// <param name="value"></param>
        private void AddRelatedRegisterName(HashSet<string> nameSet, SMRMODBUSValue value)
        {
            // Unused values give a null name and are skipped, so only used register names end up
            // in the set.
            string name = GetRelatedRegisterName(value);
            if (!string.IsNullOrEmpty(name))
            {
                nameSet.Add(name);
            }
        }

        /// <summary>
        /// Get register name if value is used.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private string GetRelatedRegisterName(SMRMODBUSValue value)
        {
            if (value.used)
            {
                return value.registerName;
            }
            else
            {
                return null;
            }
        }

        #endregion

        /// <summary>
        /// Process onStart Trigger.
        /// </summary>
        private void OnProcessOnStartTrigger()
        {
            // Each trigger names a destination channel. value01 is a delay in seconds since
            // startTime and value02 the value to write; for example, 5 and 1 writes nothing at 3 s
            // and writes 1 at the first read after 5 s.
            Dictionary<int, double> writeValues = new Dictionary<int, double>();
            TimeSpan span = DateTime.Now - startTime;
            double second = span.TotalSeconds;
            List<SMRTrigger> cachedTriggers = new List<SMRTrigger>();
            foreach (var trigger in onStartTriggerList)
            {
                var chSetting = deviceInfo.channels.Where((c) => c.name == trigger.dstCh).FirstOrDefault();
                // A trigger is skipped when the matched channel has no name, which is also the
                // case when no channel matches.
                if (!string.IsNullOrEmpty(chSetting.name))
                {
                    // The channel number is the 1-based index of the first equal entry in the
                    // define channel array.
                    int dstCh = deviceInfo.channels.ToList().IndexOf(chSetting) + 1;
                    double time = trigger.value01;
                    double value = trigger.value02;
                    // A trigger with zero delay is held back whenever the parsed device config
                    // does not mark a new session.
                    bool needCheck = (time == 0 && deviceConfig != null && !deviceConfig.NewSession);
                    // Only the first trigger ready for a given channel is queued in each call.
                    // Later ones wait for a following read.
                    if (dstCh >= 1 && second >= time && !needCheck && !writeValues.ContainsKey(dstCh))
                    {
                        writeValues.Add(dstCh, value);
                        cachedTriggers.Add(trigger);
                    }
                }
            }
            int okCount = 0;
            if (writeValues.Count > 0)
            {
                okCount = WriteData(null, writeValues);
            }
            // Triggers are removed only when every queued write succeeded. After any failed write,
            // all queued triggers are retried on the next read.
            if (cachedTriggers.Count > 0 && okCount == writeValues.Count)
            {
                foreach (var trigger in cachedTriggers)
                {
                    onStartTriggerList.Remove(trigger);
                }
            }
        }

        /// <summary>
        /// Process onStop Trigger.
        /// </summary>
        private void OnProcessOnStopTrigger()
        {
            // Unlike start triggers, value01 here is the value itself and there is no delay. The
            // first trigger for each channel wins.
            Dictionary<int, double> writeValues = new Dictionary<int, double>();
            List<SMRTrigger> cachedTriggers = new List<SMRTrigger>();
            foreach (var trigger in onStopTriggerList)
            {
                var chSetting = deviceInfo.channels.Where((c) => c.name == trigger.dstCh).FirstOrDefault();
                if (!string.IsNullOrEmpty(chSetting.name))
                {
                    int dstCh = deviceInfo.channels.ToList().IndexOf(chSetting) + 1;
                    double value = trigger.value01;
                    if (!writeValues.ContainsKey(dstCh))
                    {
                        writeValues.Add(dstCh, value);
                        cachedTriggers.Add(trigger);
                    }
                }
            }
            int okCount = 0;
            if (writeValues.Count > 0)
            {
                okCount = WriteData(null, writeValues);
            }
            // Triggers are removed only when every queued write succeeded. A failed write leaves
            // all of them in place for the next disconnect while the lists are kept.
            if (cachedTriggers.Count > 0 && okCount == writeValues.Count)
            {
                foreach (var trigger in cachedTriggers)
                {
                    onStopTriggerList.Remove(trigger);
                }
            }
        }

        /// <summary>
        /// Try parse configuration.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private static DeviceConfig TryParseConfig(byte[] data)
        {
            // Never returns null. A null or empty recipe gives defaults, and a deserialization
            // exception is swallowed and returns the object in whatever state DeserializeBinary
            // left it.
            DeviceConfig cfg = new DeviceConfig();
            try
            {
                if (data != null && data.Length > 0)
                {
                    cfg.DeserializeBinary(data);
                }
            }
            catch
            {
            }
            return cfg;
        }

        #endregion
    }
}
