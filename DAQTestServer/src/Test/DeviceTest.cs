/*
 * A DAQ test tied to a session ID and a supplied setting, built with an empty data folder. It
 * builds its display setting at construction. It does nothing on scan updates and returns null
 * where a file data provider is requested.
 */
using System;
using MelviRix.Log;
using MelviRix.Data.Core;
using MelviRix.Data.Engine;
using MelviRix.Data.Provider;
using MelviRix.Driver;
using MelviRix.Math;
using MelviRix.Message;
using MelviRix.Server.Base;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;
using MelviRix.Test.Logic;

namespace MelviRix.Server.Test
{
    public class DeviceTest : DAQTestBase
    {
        public Guid SessionID { get; private set; }

        public DeviceTest(DataEngine engine, Guid sessionID, TestSetting mockSetting, DeviceSetting[] devices)
            : base(engine, string.Empty, devices)
        {
            SessionID = sessionID;
            Setting = mockSetting;
            ConstructDisplaySetting();
        }

        protected override void UpdateData(long counter)
        {
        }

        protected override IDataProvider CreateFileDataProvider(IDataProvider data)
        {
            return null;
        }
        
    }
}
