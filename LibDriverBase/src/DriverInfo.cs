/*
 * Records one registered driver: its class name, the Type that CreateDeviceComm instantiates, the
 * device types and port numbers from GetDriverInfo, and its configuration URL.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace MelviRix.Driver
{
    public class DriverInfo
    {
        /// <summary>
        /// Type starts null, so an entry made by hand needs Type set before CreateDeviceComm can
        /// return a driver for it.
        /// </summary>
        public DriverInfo()
        {
            Name = "";
            Type = null;
            SupportedDeviceTypeList = new List<string>();
            SupportedDevicePortNoList = new List<ushort>();
            Url = "";
        }
        public string Name { get; set; }

        public System.Type Type { get; set; }

        public List<string> SupportedDeviceTypeList { get; set; }

        public List<ushort> SupportedDevicePortNoList { get; set; }

        public string Url { get; set; }
    }
}
