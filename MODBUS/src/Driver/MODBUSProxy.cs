using MelviRix.Driver.LibDriverProxyClient;
using System;

namespace MelviRix.Driver
{
    /// <summary>
    /// Runs MODBUS.dll's MODBUS driver out of process (DriverProxy.exe), one proxy per link.
    /// It offers no device types of its own, so DriverHelper registers only MODBUS itself.
    /// </summary>
    public class MODBUSProxy : ProxyDeviceBase
    {
        public MODBUSProxy() : base("MODBUS.dll", "MODBUS", false, false)
        { }

        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[0];
            portNos = new ushort[0];
            configUrl = "";
            id = 0;
            return false;
        }

        protected override string MakeCommIdForPipeAddr(IComm comm)
        {
            return "MODBUS_" + comm.GetDisplayAddress();
        }
    }
}
