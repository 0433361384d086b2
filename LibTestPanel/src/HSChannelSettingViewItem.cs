/*
 * Adapts one oscilloscope channel setting for display in a list. The integer properties read and
 * write straight through to the wrapped OsciChannel, casting to and from its enum types, so the
 * wrapped object holds the only copy of those values. The channel label and RelationType are set
 * once in the constructor.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

using MelviRix.Test.Base;
using MelviRix.Osci;

namespace MelviRix.Test.Panel
{
    public class HSChannelSettingViewItem:INotifyPropertyChanged
    {
        public OsciChannel OsciChSetting { get; set; }
        public string DeviceName { get; set; }
        public string ChannelNo { get; set; }
        /// <summary>
        /// Casting an int to CouplingMode does not check the range, so an int with no matching enum
        /// member is stored as is. The same holds for the other int properties below.
        /// </summary>
        public int Coupling
        {
            get
            {
                return (int)OsciChSetting.Coupling;
            }
            set
            {
                OsciChSetting.Coupling = (CouplingMode)value;
            }
        }
        public int Probe
        {
            get
            {
                return (int)OsciChSetting.Probe;
            }
            set
            {
                OsciChSetting.Probe = (ProbeType)value;
            }
        }
        public int Range
        {
            get { return (int)OsciChSetting.Range; }
            set
            {
                OsciChSetting.Range = (RangeType)value;
            }
        }
        public int OrTrigger
        {
            get { return (int)OsciChSetting.OrTrigger; }
            set
            {
                OsciChSetting.OrTrigger = (OrTriggerType) value;
            }
        }
        public int AndTrigger
        {
            get { return (int)OsciChSetting.AndTrigger; }
            set
            {
                OsciChSetting.AndTrigger = (AndTriggerType)value;
            }
        }
        public int RelationType { get; set; }

        public HSChannelSettingViewItem(OsciChannel osciChannelSetting)
        {
            OsciChSetting = osciChannelSetting;
            // Example: ChNo 3 with SubChNo 2 gives "CH3_2", while SubChNo 0 or less gives "CH3".
            if (osciChannelSetting.SubChNo > 0)
            {
                ChannelNo = string.Format("CH{0}_{1}", osciChannelSetting.ChNo, osciChannelSetting.SubChNo);
            }
            else
            {
                ChannelNo = string.Format("CH{0}", osciChannelSetting.ChNo);
            }

            RelationType = 0;
        }
        
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the given name only when at least one handler is attached.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
