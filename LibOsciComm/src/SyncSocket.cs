/*
 * Wraps a blocking IPv4 TCP socket as a line-oriented command channel. Open connects with one
 * timeout shared by send and receive, Send(string) appends a CR or CRLF chosen by the line-ending
 * size, and Receive(out string) reads until the matching end mark. The opened flag gates the plain
 * send and receive methods, so before Open or after Close they return false or empty. Multi-read
 * work goes through SyncSocketHelper, which loops over Receive(buf, offset, size, ref length);
 * that overload and Send(byte[], int) are the only methods that call socket.Receive or
 * socket.Send. QueryValue pairs one send with one receive and strips a trailing CRLF or LF from
 * the reply.
 */
using MelviRix.Log;
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace MelviRix.Driver
{
    /// <summary>
    /// Blocking TCP link to an instrument; every send and receive returns false instead of
    /// throwing, and does nothing while the link is not open. The drivers' IComm over TCP
    /// (LibDriverBase); the oscilloscope layer uses it too.
    /// </summary>
    public class SyncSocket : IComm
    {
        /// <summary>
        /// Parser used by QueryValue&lt;DataType&gt;; it returns whether s parsed and puts the
        /// result in value, the same shape as int.TryParse.
        /// </summary>
        public delegate bool ParseFun<DataType>(string s, out DataType value);
        private string hostName;
        private int portNo;

        private bool opened;
        private Socket socket;

        /// <summary>
        /// In milliseconds, applied to both ReceiveTimeout and SendTimeout at Open; the constructor
        /// always overwrites this default.
        /// </summary>
        private int timeout = 5000;
        /// <summary>
        /// Selects the line ending: 1 means CR, 2 means CRLF, and any other value means nothing is
        /// appended on send and LF ends a received reply. ReceiveSCPIBlock also passes it on as the
        /// count of bytes read after the data.
        /// </summary>
        private int tMTrimTailSize = 1;
        /// <summary>
        /// Only stores settings; no connection is made until Open.
        /// </summary>
        public SyncSocket(string hostName, int portNo, int timeout,int trimSize)
        {
            this.hostName = hostName;
            this.portNo = portNo;
            this.timeout = timeout;
            this.opened = false;
            this.socket = null;
            this.EnableDumpData = false;
            this.tMTrimTailSize = trimSize;
        }

        /// <summary>
        /// The drivers' form: the line-ending size comes from param.TMTrimTailSize.
        /// </summary>
        public SyncSocket(string hostName, int portNo, int timeout, CommParam param)
            : this(hostName, portNo, timeout, param.TMTrimTailSize)
        {
        }

        /// <summary>
        /// Changes only the stored address; an already open socket stays connected to the old one
        /// until Close and Open are called.
        /// </summary>
        public void SetAddress(string hostName, int portNo)
        {
            this.hostName = hostName;
            this.portNo = portNo;
        }
        /// <summary>
        /// When true, DumpBuf writes each sent and received buffer to the console as hex bytes.
        /// </summary>
        public bool EnableDumpData
        {
            get;
            set;
        }

        /// <summary>
        /// Null while the link is closed, since Close clears the field.
        /// </summary>
        public object GetCommObject()
        {
            return this.socket;
        }

        public string GetDisplayAddress()
        {
            return this.hostName + "," + this.portNo.ToString();
        }

        public virtual bool IsOpen()
        {
            return this.opened;
        }

        /// <summary>
        /// Returns true only when this call made the connection; while already open it returns
        /// false and leaves the existing socket alone. A failed Connect is logged and opened stays
        /// false.
        /// </summary>
        public virtual bool Open()
        {
            bool result = false;
            if (!this.opened)
            {
                try
                {
                    this.socket = new Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
                    // Timeouts are set before Connect so that each later blocking Send or Receive
                    // gives up after this many milliseconds instead of waiting without end.
                    this.socket.ReceiveTimeout = this.timeout;
                    this.socket.SendTimeout = this.timeout;
                    this.socket.Connect(this.hostName, this.portNo);
                    this.opened = true;
                    result = true;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Open socket port. Param:{0}, Result:{1}", this.GetDisplayAddress(), result));
                }
                catch (System.Exception ex)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to open socket port. Param:{0}, Exception:{1}", this.GetDisplayAddress(), ex.Message));
                }
            }
            return result;
        }

        /// <summary>
        /// Shutdown can throw when the peer has already dropped the link; that is ignored, and
        /// Close in the finally block still releases the socket before the state is reset.
        /// </summary>
        public virtual void Close()
        {
            if (this.opened)
            {
                try
                {
                    this.socket.Shutdown(SocketShutdown.Both);
                }
                catch
                {
                }
                finally
                {
                    this.socket.Close();
                }

                this.socket = null;
                this.opened = false;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Close socket port. Param:{0}", this.GetDisplayAddress()));
            }
        }

        /// <summary>
        /// Encodes msg as UTF-8 plus the ending chosen by tMTrimTailSize; with size 2 the command
        /// "*IDN?" goes out as 7 bytes ending 0x0D 0x0A.
        /// </summary>
        public bool Send(string msg)
        {
            byte[] buf = null;
            if (tMTrimTailSize == 1)
            {
                buf = Encoding.UTF8.GetBytes(msg + "\r");
            }
            else if (tMTrimTailSize == 2)
            {
                buf = Encoding.UTF8.GetBytes(msg + "\r\n");
            }
            else
            {
                buf = Encoding.UTF8.GetBytes(msg);
            }

            return this.Send(buf, buf.Length);
        }


        /// <summary>
        /// value is changed only when parseFunc succeeds, so the caller's earlier value survives a
        /// parse failure; the return value reports only whether the send and receive worked, not
        /// the parse.
        /// </summary>
        public bool QueryValue<DataType>(string command, ParseFun<DataType> parseFunc, ref DataType value)
        {
            bool ok = this.Send(command);
            string szReply = "";
            if (ok)
            {
                ok = this.Receive(out szReply);
            }
            if (ok)
            {
                if (szReply.Length > 0)
                {
                    // Length > 1 guards the Length - 2 index; "1.25\r\n" becomes "1.25", and a
                    // lone "\n" falls to the next branch and becomes empty.
                    if (szReply.Length > 1 && szReply[szReply.Length - 2] == '\r' && szReply[szReply.Length - 1] == '\n')
                    {
                        szReply = szReply.Substring(0, szReply.Length - 2);
                    }
                    else if (szReply[szReply.Length - 1] == '\n')
                    {
                        szReply = szReply.Substring(0, szReply.Length - 1);
                    }
                }
                DataType val;
                if (parseFunc(szReply, out val))
                {
                    value = val;
                }
            }
            return ok;
        }

        /// <summary>
        /// Same exchange and trimming as the generic form, but value is always assigned: the
        /// trimmed reply on success, an empty string on any failure.
        /// </summary>
        public bool QueryValue(string command, out string value)
        {
            bool result = this.Send(command);
            string reply = "";
            if (result)
            {
                result = this.Receive(out reply);
            }
            if (result)
            {
                if (reply.Length > 0)
                {
                    if (reply.Length > 1 && reply[reply.Length - 2] == '\r' && reply[reply.Length - 1] == '\n')
                    {
                        reply = reply.Substring(0, reply.Length - 2);
                    }
                    else
                    {
                        if (reply[reply.Length - 1] == '\n')
                        {
                            reply = reply.Substring(0, reply.Length - 1);
                        }
                    }
                }
                value = reply;
            }
            else
            {
                value = "";
            }
            return result;
        }

        /// <summary>
        /// Succeeds only if the socket accepted all length bytes in one call; exceptions, such as a
        /// send timeout, are logged and give false.
        /// </summary>
        public virtual bool Send(byte[] buf,int length)
        {
            bool result = false;
            if (this.opened)
            {
                try
                {

                    DumpBuf("Send", buf,0, length);
                    result = (this.socket.Send(buf, length, SocketFlags.None) == length);
                }
                catch (System.Exception ex)
                {
                    LogWriter.Instance.WriteToLog(ex);
                }
            }
            return result;
        }
        /// <summary>
        /// Swaps in a temporary send timeout and restores the previous one afterwards; it reads
        /// this.socket directly, so it needs an open link.
        /// </summary>
        public virtual bool Send(byte[] buf, int length, int timeout)
        {
            int sendTimeout = this.socket.SendTimeout;
            this.socket.SendTimeout = timeout;
            bool result = this.Send(buf, length);
            this.socket.SendTimeout = sendTimeout;
            return result;
        }

        /// <summary>
        /// The returned text keeps its end mark, because RecvString decodes every received byte;
        /// msg stays empty on failure or while closed.
        /// </summary>
        public bool Receive(out string msg)
        {
            msg = "";

            bool result = false;
            if (this.opened)
            {
                byte[] endMarks = null;
                if (tMTrimTailSize == 1)
                {
                    endMarks = Encoding.UTF8.GetBytes("\r");
                }
                else if (tMTrimTailSize == 2)
                {
                    endMarks = Encoding.UTF8.GetBytes("\r\n");
                }
                else
                {
                    // With a null end mark, RecvString ends the reply at LF.
                    endMarks = null;
                }
                // Text replies skip no leading bytes.
                byte[] headTrimChars = null;
                result = this.RecvString(out msg, endMarks, headTrimChars);
            }
            return result;
        }


        /// <summary>
        /// Fills buf from index 0 until a received chunk ends with endMarks, asking the socket for
        /// at most 10 KiB per read; length returns the bytes kept.
        /// </summary>
        public bool Receive(byte[] buf, ref int length, byte[] endMarks, byte[] headTrimChars = null)
        {

            bool result = false;
            if (this.opened)
            {
                result = SyncSocketHelper.Receive(this, buf, ref length, 1024 * 10, endMarks, headTrimChars);
            }
            return result;
        }

        /// <summary>
        /// Reads an IEEE 488.2 definite-length block into a new array; the bytes consumed after the
        /// data follow this instance's tMTrimTailSize.
        /// </summary>
        public bool ReceiveSCPIBlock(ref byte[] buf, int trimTailSize = 0, int batchDataSize = 2048)
        {
            buf = null;
            return this.opened && SyncSocketHelper.ReceiveSCPIBlock(this, out buf, tMTrimTailSize, batchDataSize);
        }

        /// <summary>
        /// Reads up to length bytes into a new array, asking the socket for at most batchDataSize
        /// bytes at a time.
        /// </summary>
        public bool ReceivePA5000Block(out byte[] buf, int length, int batchDataSize = 2048)
        {
            buf = null;
            return this.opened && SyncSocketHelper.ReceivePA5000Block(this, out buf, length, batchDataSize);
        }

        /// <summary>
        /// Blocks until exactly size bytes have arrived at buf[offset] onward, or until one read
        /// fails.
        /// </summary>
        public bool Receive(byte[] buf, int offset, int size)
        {
            return this.opened && SyncSocketHelper.Receive(this, buf, offset, size);
        }
        /// <summary>
        /// Same save-and-restore as the send overload, applied to ReceiveTimeout; it also needs an
        /// open link.
        /// </summary>
        public virtual bool Receive(byte[] buf, ref int length, int timeout, byte[] endMarks, byte[] headTrimChars = null)
        {
            int receiveTimeout = this.socket.ReceiveTimeout;
            this.socket.ReceiveTimeout = timeout;
            bool result = this.Receive(buf, ref length, endMarks, headTrimChars);
            this.socket.ReceiveTimeout = receiveTimeout;
            return result;
        }
        /// <summary>
        /// The single socket read behind every helper loop: true only if at least one byte arrived,
        /// and a closed peer, a timeout or any exception leaves length at 0 and gives false.
        /// </summary>
        public virtual bool Receive(byte[] buf, int offset, int size, ref int length)
        {
            length = 0;
            if (this.opened)
            {
                try
                {
                    length = this.socket.Receive(buf, offset,size,SocketFlags.None);

                    DumpBuf("Recv", buf, offset, length);
                }
                catch (System.Exception ex)
                {
                    LogWriter.Instance.WriteToLog(ex);
                }
            }
            return length>0;
        }
        /// <summary>
        /// Unlike Send(string), appends no line ending and encodes as ASCII, so characters outside
        /// ASCII are sent as '?'.
        /// </summary>
        public bool SendString(string s)
        {
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(s);
            return this.Send(bytes, bytes.Length);
        }

        /// <summary>
        /// Replies are limited to the 5 KiB buffer, and a longer reply makes the helper fail. The
        /// bytes are decoded as ASCII and include the end mark.
        /// </summary>
        public bool RecvString(out string s, byte[] endMarks = null, byte[] headTrimChars = null)
        {
            // With no end marks the reply ends at LF, the SCPI message terminator.
            endMarks = endMarks ?? new byte[] { 0x0a };
            byte[] buf = new byte[1024 * 5];
            int length = 0;
            bool flag = this.Receive(buf, ref length, endMarks, headTrimChars);
            if (flag && length > 0)
            {
                s = System.Text.Encoding.ASCII.GetString(buf.Take(length).ToArray());
                return flag;
            }
            s = "";
            return flag;
        }
        /// <summary>
        /// Prints at most the first 1000 bytes from offset, each as uppercase hex without padding,
        /// so 0x0A prints as "A".
        /// </summary>
        protected void DumpBuf(string title, byte[] buf, int offset, int length)
        {
            if (EnableDumpData)
            {
                string s = title + ": ";
                int l = length < 1000 ? length : 1000;
                for (int i = 0; i < l; i++)
                {
                    s += string.Format("{0:X}", buf[i + offset]) + " ";
                }
                Console.WriteLine(s);
            }
        }

    }
}
