/*
 * Checks two static helper groups without a server. DeviceHelper.ConvertDevType maps device type
 * numbers to oscilloscope models. The status helpers and extension methods classify TestRunStatus
 * values as pausing, running, finished or stopped by condition.
 */
using MelviRix.Osci;
using MelviRix.Test.Base;
using Xunit;

namespace TestBase.Tests
{
    public class StatusAndTypeTests
    {
        [Fact]
        public void ConvertDevTypeGivesTheModelTheControllersOpen()
        {
            // Each DeviceType is cast to int before conversion. Modbus has no oscilloscope model,
            // so it maps to OsciDeviceType.None.
            Assert.Equal(OsciDeviceType.DTM_SL1000, DeviceHelper.ConvertDevType((int)DeviceHelper.DeviceType.SL1000));
            Assert.Equal(OsciDeviceType.DPO4000ND, DeviceHelper.ConvertDevType((int)DeviceHelper.DeviceType.DHO4804));
            Assert.Equal(OsciDeviceType.DTM_DL950, DeviceHelper.ConvertDevType((int)DeviceHelper.DeviceType.DL850E));
            Assert.Equal(OsciDeviceType.None, DeviceHelper.ConvertDevType((int)DeviceHelper.DeviceType.Modbus));
        }

        [Fact]
        public void ServerAndPanelStatusNamesFollowTheStatusRules()
        {
            Assert.True(TestRunStatus.PauseByUser.IsTestPausing());
            Assert.True(TestRunnerStatusHelper.IsTestFinished(TestRunStatus.StoppedByCondition));
            Assert.True(TestRunnerStatusHelper.IsTestStopConditionMatched(TestRunStatus.StoppedByCondition));
            Assert.True(TestRunStatus.CONFIRMING.IsTestRunning());
            // Masking PauseByUser with kMask must not give kStopped, so a user pause never reads
            // as stopped.
            Assert.NotEqual(TestRunStatus.kStopped, TestRunStatus.PauseByUser & TestRunStatus.kMask);
        }
    }
}
