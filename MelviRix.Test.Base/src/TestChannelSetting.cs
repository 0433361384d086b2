/*
 * Describes one test channel by its device, device-channel, bench, terminal and group IDs, all -1
 * until set. It also holds a name, A and B values defaulting to 1.0 and 0.0, two extra strings,
 * and optional links to a device channel and a bench terminal.
 */
using System;

using MelviRix.Data.Core;

namespace MelviRix.Test.Base
{
    public class TestChannelSetting
    {
        public Int64 ID { get; set; }
        public Int64 DevID { get; set; }
        public Int64 DevChID { get; set; }
        public Int64 BenchID { get; set; }
        public Int64 TerminalID { get; set; }
        public Int64 GroupID { get; set; }
        public string Name { get; set; }
        public bool Scaling { get; set; }
        public double A { get; set; }
        public double B { get; set; }
        public string PredictConfig { get; set; }
        public string Ext { get; set; }
        public DeviceChannelSetting Channel { get; set; }
        public BenchTerminalSetting Terminal { get; set; }

        public TestChannelSetting()
        {
            this.ID = -1;
            this.DevID = -1;
            this.DevChID = -1;
            this.BenchID = -1;
            this.TerminalID = -1;
            this.GroupID = -1;
            this.Name = "terminal";
            this.Scaling = false;
            this.A = 1.0;
            this.B = 0.0;
            this.PredictConfig = "";
            this.Ext = "";
            // TestGroupSetting.GetBytes needs Channel or Terminal to be set, and ToObject always
            // sets Channel.
            this.Channel = null;
            this.Terminal = null;
        }
    }
}
