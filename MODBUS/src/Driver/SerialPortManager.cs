/*
 * Shares open serial ports among several users by reference counting, keyed by the full set of
 * line settings. AllocPort, under one manager-wide lock, hands back the already open port and its
 * communication lock object when identical settings were requested before, and bumps the count. It
 * refuses a port name that is open with different settings, and otherwise opens a new port with a
 * count of 1. ReleasePort finds the entry by port reference, drops the count, and closes and
 * forgets the port when the count reaches zero, so each successful AllocPort should be matched by
 * one ReleasePort.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Log;
namespace MelviRix.Driver
{
    class SerialPortManager
    {
        /// <summary>
        /// This dictionary key describes a port request; Equals, GetHashCode and both operators
        /// agree, so two requests with the same settings find the same entry.
        /// </summary>
        private class SerialParam : IEquatable<SerialParam>
        {
            public string portName;
            public int buadRate;
            public int dataBits;
            public StopBits stopBits;
            public Handshake handshake;
            public int readTimeout;
            public int writeTimeout;
            public SerialParam(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, Handshake handshake, int readTimeout, int writeTimeout)
            {
                this.portName = portName;
                this.buadRate = baudRate;
                this.dataBits = dataBits;
                this.stopBits = stopBits;
                this.handshake = handshake;
                this.readTimeout = readTimeout;
                this.writeTimeout = writeTimeout;
            }

            public bool Equals(SerialParam other)
            {
                if (other == null)
                {
                    return false;
                }
                // Two keys are equal only if the port name, baud rate, data bits, stop bits,
                // handshake and both timeouts all match.
                return this.portName == other.portName &&
                this.buadRate == other.buadRate &&
                this.dataBits == other.dataBits &&
                this.stopBits == other.stopBits &&
                this.handshake == other.handshake &&
                this.readTimeout == other.readTimeout &&
                this.writeTimeout == other.writeTimeout;
            }

            public override bool Equals(Object obj)
            {
                if (obj == null)
                {
                    return false;
                }

                SerialParam otherParam = obj as SerialParam;
                if (otherParam == null)
                {
                    return false;
                }

                return this.Equals(otherParam);
            }

            public override int GetHashCode()
            {
                // The hash is an XOR of the same fields Equals compares, so equal keys always hash
                // alike.
                return portName.GetHashCode() ^
                buadRate.GetHashCode() ^
                dataBits.GetHashCode() ^
                stopBits.GetHashCode() ^
                handshake.GetHashCode() ^
                readTimeout.GetHashCode() ^
                writeTimeout.GetHashCode();
            }

            public static bool operator == (SerialParam sp1, SerialParam sp2)
            {
                // Casting to object keeps these null checks from calling this operator again;
                // Object.Equals then returns true only when both are null.
                if (((object)sp1 == null) || ((object)sp2 == null))
                {
                    return Object.Equals(sp1, sp2);
                }

                return sp1.Equals(sp2);
            }

            public static bool operator != (SerialParam sp1, SerialParam sp2)
            {
                if (((object)sp1 == null) || ((object)sp2 == null))
                {
                    return !Object.Equals(sp1, sp2);
                }

                return !sp1.Equals(sp2);
            }
        }

        /// <summary>
        /// Holds one open port, the lock object handed to every user of it, and the number of
        /// outstanding allocations.
        /// </summary>
        private class SerialPortInfo
        {
            public SerialPort port;
            public object commLock;     // add thread sync mechanism both in LibModbus(SyncSerial.excuteLock) and here(commLock)
            private int refCount;

            public SerialPortInfo(SerialPort port, object commLock)
            {
                this.port = port;
                this.commLock = commLock;
                // The count starts at one because the allocation that creates the entry is its
                // first user.
                this.refCount = 1;
            }

            public void AddRef()
            {
                this.refCount++;
            }

            public void DecreaseRef()
            {
                this.refCount--;
            }

            public bool HasRef()
            {
                return refCount > 0;
            }
        }

        /// <summary>
        /// Both AllocPort and ReleasePort read and change this dictionary only while holding
        /// _lockObj.
        /// </summary>
        private Dictionary<SerialParam, SerialPortInfo> _serialPortDict;
        private object _lockObj;

        public SerialPortManager()
        {
            _serialPortDict = new Dictionary<SerialParam, SerialPortInfo>();
            _lockObj = new object();
        }

        public SerialPort AllocPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, Handshake handshake, int readTimeout, int writeTimeout, out object commLock)
        {
            SerialPort sp = null;
            commLock = null;

            SerialParam x = new SerialParam(portName, baudRate, parity, dataBits, stopBits, handshake, readTimeout, writeTimeout);

            lock (_lockObj)
            {
                SerialPortInfo sinfo;
                // When the settings match an existing entry, the caller shares its SerialPort and
                // commLock instead of opening the port a second time.
                if (_serialPortDict.TryGetValue(x, out sinfo) && sinfo != null)
                {
                    sp = sinfo.port;
                    commLock = sinfo.commLock;
                    sinfo.AddRef();
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Serial port reference +1. Comm:{0}.", portName));
                }
                else
                {
                    // A port name can be open with only one set of settings; a request with
                    // different settings gets null for both the port and commLock, and only an
                    // error is logged.
                    if (_serialPortDict.Any(s=>s.Key.portName == portName))
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Already open serial port {0} with other params, Can't open it again.", portName));
                    }
                    else
                    {
                        // OpenSerialPort returns null on failure; in that case nothing is
                        // registered and the caller gets null for both outputs.
                        sp = OpenSerialPort(portName, baudRate, parity, dataBits, stopBits, handshake, readTimeout, writeTimeout);
                        if (sp != null)
                        {
                            // Each newly opened port gets its own fresh lock object, which is
                            // later shared by every caller that allocates the same settings.
                            commLock = new object();
                            _serialPortDict.Add(x, new SerialPortInfo(sp, commLock));
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("New serial port opened. Comm:{0}.", portName));
                        }
                    }
                }
            }

            return sp;
        }

        public void ReleasePort(SerialPort port)
        {
            lock (_lockObj)
            {
                SerialParam exportKey = null;
                SerialPortInfo exportVal = null;
                // The lookup is by SerialPort reference, not by settings, so only the exact object
                // AllocPort returned is recognised.
                foreach (var kv in _serialPortDict)
                {
                    if (kv.Value.port == port)
                    {
                        exportKey = kv.Key;
                        exportVal = kv.Value;
                        break;
                    }
                }

                if (exportKey != null && exportVal != null)
                {
                    exportVal.DecreaseRef();
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Serial port reference -1. Comm:{0}.", exportKey.portName));
                    // The port is closed and removed only when the last reference is released; for
                    // example, after two allocations the first release only logs -1.
                    if (!exportVal.HasRef())
                    {
                        CloseSerialPort(exportVal.port);
                        _serialPortDict.Remove(exportKey);
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Serial port closed. Comm:{0}.", exportKey.portName));
                    }
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("Try release not managed serial port {0}.", port.PortName));
                }
            }
        }

        public static int CalcModbusRtuCommDelay(int baudRate)
        {
            int commDelayMs = 0;
            if (baudRate <= 19200)
            {
                // The delay is in whole milliseconds, rounded up: 9600 baud gives 32000/9600 =
                // 3.33, so 4 ms, and 19200 gives 1.67, so 2 ms. Above 19200 baud the delay stays
                // at a fixed 2 ms.
                commDelayMs = (int)Math.Ceiling(32000.0 / baudRate);
            }
            else
            {
                commDelayMs = 2;
            }

            return commDelayMs;
        }

        private SerialPort OpenSerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, Handshake handshake, int readTimeout, int writeTimeout)
        {
            SerialPort sp = new SerialPort(portName, baudRate, parity, dataBits, stopBits);
            try
            {
                sp.Handshake = handshake;
                sp.ReadTimeout = readTimeout;
                sp.WriteTimeout = writeTimeout;
                sp.Open();
                // Pauses 100 ms after a successful Open before the port is returned.
                System.Threading.Thread.Sleep(100);
            }
            catch (Exception ex)
            {
                // Any exception from setting the properties or opening the port results in null
                // and an error log entry instead of propagating.
                sp = null;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to open serial port. Comm:{0}, Exception:{1}", portName, ex.Message));
            }

            return sp;
        }

        private void CloseSerialPort(SerialPort sp)
        {
            if (sp != null)
            {
                string portName = sp.PortName;
                try
                {
                    // Errors from Close are swallowed, and the close is logged either way.
                    sp.Close();                    
                    sp = null;
                }
                catch
                {
                }
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Close serial port. Comm:{0}", portName));
            }
        }
    }
}
