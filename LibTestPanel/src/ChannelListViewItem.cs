using System.ComponentModel;
using MelviRix.Test.Base;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// One channel in the channel setting panels: a device channel that can be added to a group,
    /// or, with TestChannel set, a channel of a group.
    /// </summary>
    public class ChannelListViewItem : INotifyPropertyChanged
    {
        private bool isAmbient;
        private bool isJudge;

        public DeviceSetting Device { get; private set; }
        public DeviceChannelSetting Channel { get; private set; }
        public TestChannelSetting TestChannel { get; private set; }

        public ChannelListViewItem(DeviceSetting device, DeviceChannelSetting channel, TestChannelSetting testChannel = null)
        {
            Device = device;
            Channel = channel;
            TestChannel = testChannel;
        }

        public string DeviceName { get { return Device != null ? Device.Name : string.Empty; } }
        public int ChannelNo { get { return Channel != null && Channel.Channel != null ? Channel.Channel.no : 0; } }
        public string TagNo { get { return Channel != null && Channel.Channel != null ? Channel.Channel.tagNo : string.Empty; } }
        public string TagComment { get { return Channel != null && Channel.Channel != null ? Channel.Channel.tagComment : string.Empty; } }
        public string Unit { get { return Channel != null && Channel.Channel != null ? Channel.Channel.unit : string.Empty; } }

        public string Name
        {
            get { return TestChannel != null ? TestChannel.Name : TagNo; }
            set { if (TestChannel != null) { TestChannel.Name = value; OnPropertyChanged("Name"); } }
        }

        /// <summary>The channel measures the ambient temperature of its group.</summary>
        public bool IsAmbient
        {
            get { return isAmbient; }
            set { isAmbient = value; OnPropertyChanged("IsAmbient"); }
        }

        /// <summary>The channel is one of its group's judgement channels.</summary>
        public bool IsJudge
        {
            get { return isJudge; }
            set { isJudge = value; OnPropertyChanged("IsJudge"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
