/*
 * Forwards text commands to one named device through an IRemoteDeviceControl handle. Each call
 * builds a request string with DeviceTools.GetMethodInfo from the current method and its
 * arguments, then passes it to ExecuteOnDeviceEx. Both methods return false without sending
 * anything when the handle is null.
 */
using MelviRix.DriverEx;
using System.Reflection;

namespace MelviRix.Test.Panel.DeviceController
{
    public class DeviceCommon : IDevCommon
    {
        protected IRemoteDeviceControl iDevice;
        protected string devName = "";
        public DeviceCommon(IRemoteDeviceControl iDevice, string devName)
        {
            this.iDevice = iDevice;
            this.devName = devName;
        }

        public bool ExecuteAndRecv(string command, out string recvMessage)
        {
            bool bRet = false;
            recvMessage = null;
            if (iDevice != null)
            {
                var res = new System.Collections.Generic.Dictionary<string, object>();
                // recvMessage is still null here; the reply only arrives through the result
                // dictionary.
                var str = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), command, recvMessage);
                bRet = iDevice.ExecuteOnDeviceEx(devName, str, out res);
                if (bRet)
                {
                    // The device may report success without returning a "recvMessage" entry; that
                    // case is turned into failure, and recvMessage stays null.
                    if (res.ContainsKey("recvMessage"))
                    {
                        recvMessage = (string)res["recvMessage"];
                    }
                    else
                    {
                        bRet = false;
                    }
                }
            }

            return bRet;
        }
        public bool ExecuteOnDevice(string command)
        {
            bool bRet = false;
            if (iDevice != null)
            {
                var str = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), command);
                bRet = iDevice.ExecuteOnDeviceEx(devName, str);
            }

            return bRet;
        }
    }
}
