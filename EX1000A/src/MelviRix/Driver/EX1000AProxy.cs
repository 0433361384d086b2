/*
 * Hosts the EX1000A driver out of process: the base class is given the driver DLL and class name
 * to load. The proxy reports the same device type, port and URL template as the in-process driver,
 * but with a nonzero id, and derives a per-host pipe id.
 */
using MelviRix.Driver.LibDriverProxyClient;
using System;

namespace MelviRix.Driver
{
    public class EX1000AProxy : ProxyDeviceBase
    {
        public EX1000AProxy() : base("EX1000A.dll", "EX1000A", false, false)
        { }

        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[] { "AMETEK-EX1000A" };
            portNos = new ushort[] { 80 };
            configUrl = "http://{0}";
            id = 40060;
            return true;
        }

        protected override string MakeCommIdForPipeAddr(IComm comm)
        {
            // A fixed prefix plus the first comma-separated item of the address, so each host gets
            // its own pipe.
            string address = comm.GetDisplayAddress().Split(',')[0];
            return "AMETEK_EX1000A_" + address;
        }
    }
}
