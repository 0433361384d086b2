using System;
using MelviRix.Data.Core;
using MelviRix.Message;
using MelviRix.Server.Base;
using MelviRix.Test.Base;

namespace MelviRix.Server.Test
{
    /// <summary>
    /// The alarm state of one test channel. The engine puts a bit per alarm level (bits 0-3, one
    /// per alarm slot) into the low byte of each scan's status; a change from no alarm bit to some
    /// raises the test's alarm-on message, and back to none the alarm-off message.
    /// </summary>
    public class ChannelAlarmStatus
    {
        private const ushort AlarmBits = (1 << AlarmHelper.NUM_Alarm) - 1;

        private readonly long testID;
        private readonly string testName;
        private readonly TestChannelSetting channel;

        public ChannelAlarmStatus(long testID, string testName, TestChannelSetting channel)
        {
            this.testID = testID;
            this.testName = testName;
            this.channel = channel;
            AlarmStatus = 0;
        }

        /// <summary>
        /// The alarm bits of the last scan.
        /// </summary>
        public ushort AlarmStatus { get; private set; }

        public void UpdateData(ushort status)
        {
            ushort alarm = (ushort)(status & AlarmBits);
            if (alarm != 0 && AlarmStatus == 0)
            {
                MessageManager.Manager.AppendMessage(testID, InstantMessageCode.IMTestAlarmOn, testName, channel.Name);
            }
            else if (alarm == 0 && AlarmStatus != 0)
            {
                MessageManager.Manager.AppendMessage(testID, InstantMessageCode.IMTestAlarmOff, testName, channel.Name);
            }
            AlarmStatus = alarm;
        }
    }
}
