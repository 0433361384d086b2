using System;
using MelviRix.Data.Engine;
using MelviRix.Test.Base;

namespace MelviRix.Server.Test
{
    /// <summary>
    /// Picks the test class from the test's setting class (TestSetting.ClassName, as the test
    /// settings of LibTestLogic and the work panels name it). A test of no special class is a
    /// DefaultTest.
    /// </summary>
    public static class TestFactory
    {
        public static DAQTestBase Create(TestSetting setting, DataEngine engine, string dataFolder, DeviceSetting[] devices)
        {
            switch (setting.ClassName)
            {
                // Temperature rise: stops itself when its stop condition is met.
                case "TempUpTestSetting":
                    return new TempUpTest(engine, dataFolder, devices);

                // Fast and slow recording at the same time, into two files.
                case "DualIntervalTestSetting":
                    return new DualIntervalTest(engine, dataFolder, devices);

                // Manual and offline tests record nothing from devices: the data is entered or
                // imported.
                case "ManualTestSetting":
                case "HighSpeedOfflineManualTestSetting":
                    return new ManualTest(engine, dataFolder, devices);

                default:
                    return new DefaultTest(engine, dataFolder, devices);
            }
        }
    }
}
