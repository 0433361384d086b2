using System;

namespace MelviRix.Data.Core
{
    /// <summary>
    /// One alarm episode for a single tag and level, from the sample where its bit was set until
    /// the sample where it cleared.
    /// </summary>
    public class AlarmInfo
    {
        public TagInfo TagInfo { get; set; }
        public int ChannelNo
        {
            // Throws if TagInfo or its channelInfo is null; the parameterless constructor leaves
            // TagInfo unset.
            get { return TagInfo.channelInfo.no; }
        }
        /// <summary>
        /// 알람 발생한 이벤트 번호
        /// </summary>
        public long AlarmOnDataNo { get; set; }

        /// <summary>
        /// 알람이 복귀된 이벤트 번호
        /// </summary>
        public long AlarmOffDataNo { get; set; }

        /// <summary>
        /// 데이터 간격(초 단위)
        /// </summary>
        public double Interval { get; set; }

        /// <summary>
        /// 알람 레벨 (1~4).
        /// </summary>
        public int AlarmLevel { get; set; }

        /// <summary>
        /// 알람 타입
        /// </summary>
        public AlarmType AlarmType { get; set; }

        /// <summary>
        /// 알람 발생한 시간
        /// </summary>
        public DateTime AlarmOnTime { get; set; }

        /// <summary>
        /// 알람 복귀된 시간
        /// </summary>
        public DateTime AlarmOffTime { get; set; }

        /// <summary>
        /// 알람 지속 중
        /// </summary>
        public bool AlarmOnGoing { get; set; }

        public AlarmInfo(TagInfo tagInfo, long dataNo, double interval, int alarmLevel, AlarmType alarmType, DateTime alarmOnTime)
        {
            this.TagInfo = tagInfo;
            this.AlarmOnDataNo = dataNo;
            // Off number starts equal to the on number, so an episode still in progress reports a
            // zero-sample span.
            this.AlarmOffDataNo = dataNo;
            this.AlarmLevel = alarmLevel;
            this.AlarmType = alarmType;
            this.AlarmOnTime = alarmOnTime;
            // DateTime.MinValue marks "not yet cleared"; ByAlarmTime therefore sorts ongoing
            // alarms before cleared ones with the same on time.
            this.AlarmOffTime = DateTime.MinValue;
            this.AlarmOnGoing = true;
            this.Interval = interval;
        }
        public AlarmInfo()
        {
        }
    }
}
