/*
 * Implements IComm over a SerialPort that each Open builds from the RS232C settings given to
 * Setup, so Setup must run before Open for those settings to apply. Each transfer call checks
 * IsOpen first; Send and the single read catch port exceptions, log them and report false or a
 * zero length. End-mark and SCPI block reads are handed to CommHelper, which is given this object
 * as the link.
 */
using System;
using System.IO.Ports;
using System.Linq;

using MelviRix.Log;

namespace MelviRix.Driver
{
    /// <summary>
    /// Blocking serial link (System.IO.Ports.SerialPort); every call returns false instead of
    /// throwing, and does nothing while the port is not open.
    /// </summary>
    public class SyncSerial : IComm
    {
        private SerialPort port;
        /// <summary>
        /// Starts as an empty RS232C, so GetDisplayAddress has an object to call before Setup.
        /// </summary>
        private RS232C rs232 = new RS232C();
        private CommParam param;
        /// <summary>
        /// In milliseconds, applied to both the read and the write timeout at Open; 5000 until
        /// Setup replaces it.
        /// </summary>
        private int timeout = 5000;

        /// <summary>
        /// Takes the port settings; timeout is in milliseconds. Open uses them.
        /// </summary>
        public void Setup(RS232C rs232, int timeout, CommParam param)
        {
            this.rs232 = rs232;
            this.timeout = timeout;
            this.param = param;
        }

        public string GetDisplayAddress()
        {
            return rs232.MakeConnectionString();
        }

        public bool IsOpen()
        {
            return port != null && port.IsOpen;
        }

        /// <summary>
        /// Returns false when already open, so a second call never replaces a live port.
        /// </summary>
        public bool Open()
        {
            bool result = false;
            if (!IsOpen())
            {
                try
                {
                    port = new SerialPort(rs232.Port, rs232.BaudRate, rs232.Parity, rs232.DataBits, rs232.StopBits);
                    port.Handshake = rs232.Handshake;
                    port.ReadTimeout = timeout;
                    port.WriteTimeout = timeout;
                    port.Open();
                    result = true;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Open serial port. Param:{0}", GetDisplayAddress()));
                }
                catch (Exception ex)
                {
                    // Dropping the failed port keeps IsOpen false, so the next Open tries again
                    // with a fresh SerialPort.
                    port = null;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to open serial port. Param:{0}, Exception:{1}", GetDisplayAddress(), ex.Message));
                }
            }
            return result;
        }

        public void Close()
        {
            if (port != null)
            {
                try
                {
                    port.Close();
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(ex);
                }
                // Cleared even when Close threw, so IsOpen turns false and a later Open can build
                // a new port.
                port = null;
            }
        }

        public bool Send(byte[] buf, int length)
        {
            bool result = false;
            if (IsOpen())
            {
                try
                {
                    port.Write(buf, 0, length);
                    result = true;
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(ex);
                }
            }
            return result;
        }

        public bool Receive(byte[] buf, int offset, int size, ref int length)
        {
            length = 0;
            if (IsOpen())
            {
                try
                {
                    // Read blocks until at least one byte is buffered or ReadTimeout passes; a
                    // timeout throws, is logged, and leaves length at 0, so the call returns
                    // false.
                    length = port.Read(buf, offset, size);
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(ex);
                }
            }
            return length > 0;
        }

        public bool Receive(byte[] buf, ref int length, byte[] endMarks, byte[] headTrimChars = null)
        {
            return IsOpen() && CommHelper.Receive(this, buf, ref length, 1024 * 10, endMarks, headTrimChars);
        }

        /// <summary>
        /// The timeout applies to this receive only.
        /// </summary>
        public bool Receive(byte[] buf, ref int length, int timeout, byte[] endMarks, byte[] headTrimChars = null)
        {
            length = 0;
            if (!IsOpen())
            {
                return false;
            }
            // The port's own timeout is saved and put back after the read, so only this call uses
            // the given value: with Setup's 5000 and a call with 200, reads here wait up to 200 ms
            // and later reads wait 5000 ms again.
            int readTimeout = port.ReadTimeout;
            port.ReadTimeout = timeout;
            bool result = Receive(buf, ref length, endMarks, headTrimChars);
            port.ReadTimeout = readTimeout;
            return result;
        }

        public bool SendString(string s)
        {
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(s);
            return Send(bytes, bytes.Length);
        }

        public bool RecvString(out string s, byte[] endMarks = null, byte[] headTrimChars = null)
        {
            // With no end marks the reply ends at LF, the SCPI message terminator.
            byte[] buf = new byte[1024 * 5];
            int length = 0;
            bool result = Receive(buf, ref length, endMarks ?? new byte[] { 0x0a }, headTrimChars);
            // On failure s is set to an empty string, not null.
            s = result ? System.Text.Encoding.ASCII.GetString(buf, 0, length) : "";
            return result;
        }

        /// <summary>
        /// The tail after the block (the line ending) is param.TMTrimTailSize bytes long.
        /// </summary>
        public bool ReceiveSCPIBlock(ref byte[] buf, int trimTailSize = 0, int batchDataSize = 2048)
        {
            buf = null;
            // param is only set by Setup, so the trimTailSize argument counts only before Setup or
            // when Setup was given null; otherwise param.TMTrimTailSize is used.
            int tail = param != null ? param.TMTrimTailSize : trimTailSize;
            return IsOpen() && CommHelper.ReceiveSCPIBlock(this, out buf, tail, batchDataSize);
        }
    }
}
