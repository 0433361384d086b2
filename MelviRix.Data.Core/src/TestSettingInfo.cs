/*
 * Test settings: work name, comment, acquisition and record intervals (both 5 by default), and
 * groups of channels that each name a device id, its channel number and channel info.
 */
using System;


namespace MelviRix.Data.Core
{
    /// <summary>
    /// テスト用の設定情報
    /// </summary>
    public class TestSettingInfo
    {
        public struct TestChannelSetting
        {
            public Guid devId;
            public int devChNo;
            public ChannelInfo channelInfo;
        }

        public struct TestGroupSetting
        {
            public TestChannelSetting[] testChannels;
        }

        public TestSettingInfo()
        {
            WorkName = "";
            Comment = "";
            AcquisitionInterval = 5;
            RecordInterval = 5;
        }

        public string WorkName;
        public string Comment;
        public double AcquisitionInterval;
        public double RecordInterval;
        /// <summary>
        /// The constructor leaves this null.
        /// </summary>
        public TestGroupSetting[] testGroups;
    }
}
