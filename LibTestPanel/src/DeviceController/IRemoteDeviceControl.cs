/*
 * Declares commands sent to a named device as a JSON string and answered with success or failure;
 * one overload also returns output values.
 */
using Newtonsoft.Json.Linq;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Script;
using System.Collections.Generic;

namespace MelviRix.Test.Panel.DeviceController
{
    public interface IRemoteDeviceControl
    {
        bool ExecuteOnDeviceEx(string devName, string commandJson, out Dictionary<string, object> outParam);
        bool ExecuteOnDeviceEx(string devName, string commandJson);
    }
}
