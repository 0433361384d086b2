namespace MelviRix.Driver
{
    /// <summary>
    /// A link to one instrument (socket, serial port, TMCTL). Every call returns false instead of
    /// throwing when the link is not open or the transfer fails.
    /// </summary>
    public interface IComm
    {
        bool Open();
        void Close();
        bool IsOpen();

        /// <summary>
        /// The address as "host,port" (or the link's own address form); callers take the part
        /// before the first comma as the device's address.
        /// </summary>
        string GetDisplayAddress();

        bool Send(byte[] buf, int length);

        /// <summary>
        /// Receives until one of endMarks arrives; length returns the bytes received, the end
        /// mark included. Leading bytes found in headTrimChars are removed.
        /// </summary>
        bool Receive(byte[] buf, ref int length, int timeout, byte[] endMarks, byte[] headTrimChars = null);
        bool Receive(byte[] buf, ref int length, byte[] endMarks, byte[] headTrimChars = null);

        /// <summary>
        /// One read of at most size bytes into buf at offset; length returns the bytes read.
        /// </summary>
        bool Receive(byte[] buf, int offset, int size, ref int length);

        /// <summary>
        /// Sends the ASCII bytes of s; no terminator is added.
        /// </summary>
        bool SendString(string s);

        /// <summary>
        /// Receives one reply as ASCII text up to an end mark; with no end marks the reply ends at
        /// LF, the SCPI message terminator.
        /// </summary>
        bool RecvString(out string s, byte[] endMarks = null, byte[] headTrimChars = null);

        /// <summary>
        /// Receives an IEEE 488.2 definite-length block "#&lt;n&gt;&lt;n digits length&gt;&lt;data&gt;".
        /// </summary>
        bool ReceiveSCPIBlock(ref byte[] buf, int trimTailSize = 0, int batchDataSize = 2048);
    }
}
