using System;

namespace MelviRix.Driver
{
    /// <summary>
    /// IComm over a TMCTL session, which moves whole messages: TMCTL adds the terminator on send
    /// and ends a reply at the terminator. Byte reads are served from the last reply.
    /// SyncTMComm runs TMCTL in this process, SyncTMCommProxy in the proxy process.
    /// </summary>
    public abstract class SyncTMCommBase : IComm
    {
        protected CommParam param = new CommParam();
        protected int timeout = 5000;
        protected bool opened = false;

        // The part of the last reply that byte reads have not taken yet.
        private byte[] pending = new byte[0];
        private int pendingOffset = 0;

        public void Setup(CommParam param, int timeout)
        {
            this.param = param;
            this.timeout = timeout;
        }

        /// <summary>
        /// The TMCTL wire number of the link; 0 when CommType is no TMCTL link.
        /// </summary>
        public static int GetWireType(CommType commType)
        {
            switch (commType)
            {
                case CommType.TM_CTL_GPIB: return 1;
                case CommType.TM_CTL_RS232: return 2;
                // CommParam keeps one USB setting (TMUsb) for TM_CTL_USB and plain USB.
                case CommType.TM_CTL_USB: return 3;
                case CommType.USB: return 3;
                case CommType.TM_CTL_ETHER: return 4;
                case CommType.TM_CTL_VXI11: return 8;
                case CommType.TM_CTL_VISAUSB: return 10;
                case CommType.TM_CTL_SOCKET: return 11;
                default: return 0;
            }
        }

        protected abstract bool TMOpen(string address, int wire);
        protected abstract void TMClose();
        protected abstract bool TMSend(string msg);
        protected abstract bool TMReceive(out string msg);
        protected abstract bool TMReceiveBlockData(out byte[] buf, int trimTailSize, int batchDataSize);

        public string GetDisplayAddress()
        {
            return param.MakeConnectionString();
        }

        public bool IsOpen()
        {
            return opened;
        }

        public bool Open()
        {
            int wire = GetWireType(param.CommType);
            if (!opened && wire > 0)
            {
                opened = TMOpen(param.MakeConnectionString(), wire);
            }
            return opened;
        }

        public void Close()
        {
            if (opened)
            {
                TMClose();
                opened = false;
            }
            pending = new byte[0];
            pendingOffset = 0;
        }

        /// <summary>
        /// Sends buf as one message; a trailing CR/LF is left to TMCTL, which adds its own.
        /// </summary>
        public bool Send(byte[] buf, int length)
        {
            string msg = System.Text.Encoding.ASCII.GetString(buf, 0, length).TrimEnd('\r', '\n');
            return opened && TMSend(msg);
        }

        public bool SendString(string s)
        {
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(s);
            return Send(bytes, bytes.Length);
        }

        public bool Receive(byte[] buf, int offset, int size, ref int length)
        {
            length = 0;
            if (opened && pendingOffset >= pending.Length)
            {
                string msg;
                if (TMReceive(out msg))
                {
                    pending = System.Text.Encoding.ASCII.GetBytes(msg);
                    pendingOffset = 0;
                }
            }
            if (opened && pendingOffset < pending.Length)
            {
                length = Math.Min(size, pending.Length - pendingOffset);
                Array.Copy(pending, pendingOffset, buf, offset, length);
                pendingOffset += length;
            }
            return length > 0;
        }

        public bool Receive(byte[] buf, ref int length, byte[] endMarks, byte[] headTrimChars = null)
        {
            return opened && CommHelper.Receive(this, buf, ref length, 1024 * 10, endMarks, headTrimChars);
        }

        /// <summary>
        /// TMCTL keeps the timeout set at Open; the timeout argument is not used.
        /// </summary>
        public bool Receive(byte[] buf, ref int length, int timeout, byte[] endMarks, byte[] headTrimChars = null)
        {
            return Receive(buf, ref length, endMarks, headTrimChars);
        }

        /// <summary>
        /// One reply as TMCTL ends it (at the terminator); the end marks are not needed.
        /// </summary>
        public bool RecvString(out string s, byte[] endMarks = null, byte[] headTrimChars = null)
        {
            s = "";
            bool result = false;
            if (opened && pendingOffset < pending.Length)
            {
                byte[] buf = new byte[1024 * 5];
                int length = 0;
                result = Receive(buf, ref length, endMarks ?? new byte[] { 0x0a }, headTrimChars);
                s = result ? System.Text.Encoding.ASCII.GetString(buf, 0, length) : "";
            }
            else if (opened)
            {
                result = TMReceive(out s);
            }
            return result;
        }

        /// <summary>
        /// The tail after the block (the line ending) is param.TMTrimTailSize bytes long.
        /// </summary>
        public bool ReceiveSCPIBlock(ref byte[] buf, int trimTailSize = 0, int batchDataSize = 2048)
        {
            buf = null;
            return opened && TMReceiveBlockData(out buf, param.TMTrimTailSize, batchDataSize);
        }
    }
}
