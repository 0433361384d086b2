using System.Runtime.Serialization;

namespace MelviRix.Driver.LibDriverProxyContract
{
    /// <summary>
    /// Carries a comm's display address across the proxy pipe. Inside the proxy it is the
    /// driver's IComm: the proxied drivers only read the address and open their own link, so
    /// every transfer returns false.
    /// </summary>
    [DataContract]
    public class FakeComm : IComm
    {
        public FakeComm(IComm comm)
        {
            DisplayAddress = comm != null ? comm.GetDisplayAddress() : "";
        }

        [DataMember]
        public string DisplayAddress { get; set; }

        public string GetDisplayAddress()
        {
            return DisplayAddress;
        }

        public bool Open()
        {
            return false;
        }

        public void Close()
        {
        }

        public bool IsOpen()
        {
            return false;
        }

        public bool Send(byte[] buf, int length)
        {
            return false;
        }

        public bool Receive(byte[] buf, ref int length, int timeout, byte[] endMarks, byte[] headTrimChars = null)
        {
            return false;
        }

        public bool Receive(byte[] buf, ref int length, byte[] endMarks, byte[] headTrimChars = null)
        {
            return false;
        }

        public bool Receive(byte[] buf, int offset, int size, ref int length)
        {
            return false;
        }

        public bool SendString(string s)
        {
            return false;
        }

        public bool RecvString(out string s, byte[] endMarks = null, byte[] headTrimChars = null)
        {
            s = "";
            return false;
        }

        public bool ReceiveSCPIBlock(ref byte[] buf, int trimTailSize = 0, int batchDataSize = 2048)
        {
            return false;
        }
    }
}
