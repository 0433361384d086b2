using System;
using Newtonsoft.Json;

namespace MelviRix.Test.Logic {
    /// <summary>
    /// Kinds of channel a statistic can refer to.
    /// </summary>
    // Bench and Devcie: the names the panels (045) use.
    public enum ChannelKind { BenchTerminal, DeviceChannel, Bench = BenchTerminal, Devcie = DeviceChannel };
    public struct StatisticChIndex {
        public int groupChlNum;
        public int[] chIndexs;
        public int[] ambientChIndexs;
    }

    /// <summary>
    /// One group of statistic channels along with the ambient temperature channel indexes used with
    /// them.
    /// </summary>
    public struct StatisticGroup {
        public String  groupName;
        public int[] ambientTemperChIndexs;
        public StatisticChannel[] statisticChannels;
    }

    public struct StatisticResult {
        public String TestName;
        public StatisticGroup[] statisticGroups;
    }
}
