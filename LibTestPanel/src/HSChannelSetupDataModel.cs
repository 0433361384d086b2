/*
 * Holds the state behind a channel setup view: a device, its channels wrapped as view items, and
 * the option lists that drop-downs bind to. Setup picks a sample rate cap from the end of the
 * device type string, builds the allowed sample rates and record lengths, then wraps each device
 * channel. Setting SampleRate writes through to the device and clamps the rate to the allowed
 * list. It then rebuilds the record lengths that fit that rate and snaps RecordSplitTime onto one
 * of them, raising change notifications for both. The coupling, probe, range, trigger and channel
 * relation option lists are static, shared by all instances and built once by the static
 * constructor.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using MelviRix.Osci;
using MelviRix.Test.Base;
using System;
using System.Linq;

namespace MelviRix.Test.Panel
{
    public class HSChannelSetupDataModel : INotifyPropertyChanged
    {
        #region properties
        /// <summary>
        /// Assigned by Setup and may be null; while it is null the SampleRate getter returns a
        /// fixed default and the setter does nothing.
        /// </summary>
        public OsciDevice Device { get; set; }
        public int SampleRate
        {
            // The 100000 default matches the fallback cap Setup uses when no device is given.
            get { return (Device == null) ? 100000 : (int)Device.SampleRate; }
            set
            {
                // With no device or an empty rate list the setter writes nothing and raises no
                // notification. The list is empty when the requested minimum rate is above every
                // rate Setup allows.
                if (Device != null && SampleRateItems != null && SampleRateItems.Count > 0)
                {
                    // The clamp treats the first and last entries as the minimum and maximum, so
                    // it relies on SampleRateItems being ascending. InitializeComboBoxItems keeps
                    // that order by filtering the ascending table and then appending higher rates
                    // in increasing order. A value between two entries is kept as is, not snapped:
                    // with entries 10000 to 200000, 300000 becomes 200000 and 150000 stays 150000.
                    if (value < SampleRateItems[0].DataValue)
                    {
                        Device.SampleRate = SampleRateItems[0].DataValue;
                    }
                    else if (value > SampleRateItems[SampleRateItems.Count - 1].DataValue)
                    {
                        Device.SampleRate = SampleRateItems[SampleRateItems.Count - 1].DataValue;
                    }
                    else
                    {
                        Device.SampleRate = value;
                    }
                    OnPropertyChanged("SampleRate");

                    // Uses the value actually stored on Device, so the clamped rate decides which
                    // record lengths remain.
                    UpdateRecordLengthItems(Device.SampleRate);
                    // If no record length fits the new rate, RecordSplitTime is left unchanged and
                    // no notification is raised for it.
                    if (RecordLengthItems != null && RecordLengthItems.Count > 0)
                    {
                        if (RecordSplitTime < RecordLengthItems[0].DataValue)
                        {
                            RecordSplitTime = RecordLengthItems[0].DataValue;
                        }
                        else if (RecordSplitTime > RecordLengthItems[RecordLengthItems.Count - 1].DataValue)
                        {
                            RecordSplitTime = RecordLengthItems[RecordLengthItems.Count - 1].DataValue;
                        }
                        // Rounds down to the nearest listed length. Example: with 600 and 1200 in
                        // the list, 700 becomes 600. A value equal to the last entry is never
                        // matched here, but the clamp above has already made it valid.
                        for (int i = 0; i < RecordLengthItems.Count - 1; i++)
                        {
                            if (RecordSplitTime >= RecordLengthItems[i].DataValue && RecordSplitTime < RecordLengthItems[i + 1].DataValue)
                            {
                                RecordSplitTime = RecordLengthItems[i].DataValue;
                            }
                        }
                        // RecordSplitTime is a plain auto-property with no notification of its
                        // own, so this is where bound controls learn of the snapped value.
                        OnPropertyChanged("RecordSplitTime");
                    }
                }
            }
        }
        /// <summary>
        /// Seconds, on the same scale as the record length items. Assigning it directly does no
        /// validation; it is only clamped and snapped when SampleRate is set.
        /// </summary>
        public int RecordSplitTime { get; set; }

        public ObservableCollection<HSChannelSettingViewItem> ChannelViewItems { get; set; }
        /// <summary>
        /// Replaced with a new list on every Setup call rather than refilled, so bindings must be
        /// refreshed after Setup.
        /// </summary>
        public List<StringValuePair> SampleRateItems { get; set; }
        public List<StringValuePair> TrigTypeItems { get; set; }
        /// <summary>
        /// Full set of record lengths in seconds, ascending, rebuilt by InitializeComboBoxItems.
        /// RecordLengthItems is the subset that fits the current rate.
        /// </summary>
        private ObservableCollection<StringValuePair> AllRecordLengthItems { get; set; }
        /// <summary>
        /// Created once here and only cleared and refilled afterwards, so a control bound to it
        /// keeps the same collection.
        /// </summary>
        public ObservableCollection<StringValuePair> RecordLengthItems { get; set; } = new ObservableCollection<StringValuePair>();
        /// <summary>
        /// Ascending by DataValue. The base filter in InitializeComboBoxItems depends on this
        /// order, and its First lookups need 200000, 500000, 1000000, 2000000 and 5000000 to stay
        /// in the table.
        /// </summary>
        private static readonly List<StringValuePair> AllSampleRateOptions = new List<StringValuePair>()
        {
            new StringValuePair{ DataValue = 10000, StringValue = "10kS/s" },
            new StringValuePair{ DataValue = 20000, StringValue = "20kS/s" },
            new StringValuePair{ DataValue = 50000, StringValue = "50kS/s" },
            new StringValuePair{ DataValue = 100000, StringValue = "100kS/s" },

            new StringValuePair{ DataValue = 200000, StringValue = "200kS/s" },
            new StringValuePair{ DataValue = 500000, StringValue = "500kS/s" },

            new StringValuePair{ DataValue = 1000000, StringValue = "1MS/s" },
            new StringValuePair{ DataValue = 2000000, StringValue = "2MS/s" },
            new StringValuePair{ DataValue = 5000000, StringValue = "5MS/s" },
        };

        #endregion

        #region static properties
        /// <summary>
        /// Static, so every instance and every bound grid shares these collections; they are filled
        /// once by the static constructor.
        /// </summary>
        public static ObservableCollection<StringValuePair> CouplingViewItems { get; set;}
        public static ObservableCollection<StringValuePair> ProbeViewItems { get; set; }
        public static ObservableCollection<StringValuePair> RangeViewItems { get; set; }
        public static ObservableCollection<StringValuePair> OrTriggerViewItems { get; set; }
        public static ObservableCollection<StringValuePair> AndTriggerViewItems { get; set; }
        public static ObservableCollection<StringValuePair> ChannelRelationViewItems { get; set; }
        #endregion

        #region public functions
        public HSChannelSetupDataModel()
        {
            ChannelViewItems = new ObservableCollection<HSChannelSettingViewItem>();
        }
        /// <summary>
        /// Must run before SampleRate is set, because the setter needs both Device and
        /// SampleRateItems. devType must be non-null since its Length is read. The device type is
        /// matched by suffix, first matching branch wins, and the effective maximum is the smaller
        /// of that branch's cap and supportSampleRateMax.
        /// </summary>
        public void Setup(string devType, OsciDevice device, int supportSampleRateMin, int supportSampleRateMax)
        {
            Device = device;

            if (devType.Length > 0 && device != null)
            {
                if(devType.EndsWith("DL850E"))
                {
                    InitializeComboBoxItems(supportSampleRateMin, System.Math.Min(200000, supportSampleRateMax), device.Channels.Count);
                }
                else if (devType.EndsWith("WT5000DS"))
                {
                    InitializeComboBoxItems(supportSampleRateMin, System.Math.Min(200000, supportSampleRateMax), device.Channels.Count);
                }
                else if (devType.EndsWith("DL350"))
                {
                    InitializeComboBoxItems(supportSampleRateMin, System.Math.Min(100000, supportSampleRateMax), device.Channels.Count);
                }
                else if (devType.EndsWith("DL950"))
                {
                    InitializeComboBoxItems(supportSampleRateMin, System.Math.Min(1000000, supportSampleRateMax), device.Channels.Count);
                }
                else if (devType.EndsWith("PICO2000"))
                {
                    InitializeComboBoxItems(supportSampleRateMin, System.Math.Min(5000000, supportSampleRateMax), device.Channels.Count, DeviceHelper.DeviceType.PICO2000);
                }
                else if (devType.EndsWith("PICO4000"))
                {
                    InitializeComboBoxItems(supportSampleRateMin, System.Math.Min(2000000, supportSampleRateMax), device.Channels.Count, DeviceHelper.DeviceType.PICO4000);
                }
                else
                {
                    InitializeComboBoxItems(supportSampleRateMin, System.Math.Min(100000, supportSampleRateMax), device.Channels.Count);
                }
            }
            else
            {
                // With no device or an empty type string, the cap is 100000 and 8 channels are
                // assumed when choosing rates; BindChannels then leaves the channel list empty.
                InitializeComboBoxItems(supportSampleRateMin, System.Math.Min(100000, supportSampleRateMax), 8);
            }
            // Runs last so the items reflect the Device just stored. Clearing first keeps repeated
            // Setup calls from duplicating rows.
            BindChannels();
        }
        #endregion

        #region private functions
        /// <summary>
        /// The limit is 1000000000 divided by the channel count using integer division, then
        /// divided by the rate as a double. Example: 8 channels at 100000 gives 125000000 / 100000
        /// = 1250, which keeps every length up to 1200. With zero channels the list is left
        /// untouched. Device is read without a check; the only caller, the SampleRate setter, has
        /// already ensured it is set.
        /// </summary>
        private void UpdateRecordLengthItems(Int64 sampleRate)
        {
            if(Device.Channels.Count > 0)
            {
                double maxRecordTime = (1000000000 / Device.Channels.Count) * 1.0 / sampleRate;
                RecordLengthItems.Clear();
                for(int i = 0; i < AllRecordLengthItems.Count; i++)
                {
                    if(AllRecordLengthItems[i].DataValue <= maxRecordTime)
                    {
                        RecordLengthItems.Add(AllRecordLengthItems[i]);
                    }
                }
            }
        }
        private void BindChannels()
        {
            ChannelViewItems.Clear();
            if (Device != null)
            {
                foreach(OsciChannel channel in Device.Channels)
                {
                    // One item per channel in device order. An item's position here is the channel
                    // index the panel reads and writes.
                    ChannelViewItems.Add(new HSChannelSettingViewItem(channel));
                }
            }
        }

        /// <summary>
        /// The base list takes table entries between minSampleRate and the smaller of 100000 and
        /// maxSampleRate. Higher rates are then appended by cap, channel count and device type.
        /// Example: max 200000 with 16 channels gives 10k to 100k plus 200k, while 17 channels
        /// leaves 200k out. 500k needs at most 4 channels, 1M needs at most 2 channels or either
        /// special type, 2M needs either special type, and 5M needs the first.
        /// </summary>
        private void InitializeComboBoxItems(int minSampleRate, int maxSampleRate, int chNum, DeviceHelper.DeviceType devType = DeviceHelper.DeviceType.None)
        {
            SampleRateItems = new List<StringValuePair>();
            for(int i = 0; i < AllSampleRateOptions.Count; i++)
            {
                if(AllSampleRateOptions[i].DataValue >= minSampleRate && AllSampleRateOptions[i].DataValue <= System.Math.Min(100000, maxSampleRate))
                {
                    SampleRateItems.Add(AllSampleRateOptions[i]);
                }
            }

            if(maxSampleRate >= 200000 && chNum <= 16)
            {
                // First throws InvalidOperationException if the value is not in
                // AllSampleRateOptions, so these lookups depend on that table's contents.
                SampleRateItems.Add(AllSampleRateOptions.First(p=>p.DataValue == 200000));
            }
            if(maxSampleRate >= 500000 && chNum <= 4)
            {
                SampleRateItems.Add(AllSampleRateOptions.First(p => p.DataValue == 500000));
            }
            if(maxSampleRate >= 1000000)
            {
                if(chNum <= 2 || devType == DeviceHelper.DeviceType.PICO2000 || devType == DeviceHelper.DeviceType.PICO4000)
                {
                    SampleRateItems.Add(AllSampleRateOptions.First(p => p.DataValue == 1000000));
                }
            }
            if(maxSampleRate >= 2000000)
            {
                if(devType == DeviceHelper.DeviceType.PICO2000 || devType == DeviceHelper.DeviceType.PICO4000)
                {
                    SampleRateItems.Add(AllSampleRateOptions.First(p => p.DataValue == 2000000));
                }
            }
            if(maxSampleRate >= 5000000)
            {
                if(devType == DeviceHelper.DeviceType.PICO2000)
                {
                    SampleRateItems.Add(AllSampleRateOptions.First(p => p.DataValue == 5000000));
                }
            }

            // Two trigger combination entries with values 0 and 1, rebuilt on each call.
            TrigTypeItems = new List<StringValuePair>()
            {
                {new StringValuePair(0, "或")},
                {new StringValuePair(1, "与")}
            };

            string sec = "秒";
            string min = "分钟";
            string hour = "小时";
            string day = "天";
            // Values are seconds in ascending order; both UpdateRecordLengthItems and the snapping
            // loop in SampleRate depend on that order.
            AllRecordLengthItems = new ObservableCollection<StringValuePair>()
            {
                {new StringValuePair(20, "20"+sec)},
                {new StringValuePair(30, "30"+sec)},
                {new StringValuePair(60, "1"+min)},
                {new StringValuePair(120, "2"+min)},
                {new StringValuePair(300, "5"+min)},
                {new StringValuePair(600, "10"+min)},
                {new StringValuePair(1200, "20"+min)},
                {new StringValuePair(1800, "30"+min)},
                {new StringValuePair(3600, "1"+hour)},
                {new StringValuePair(7200, "2"+hour)},
                {new StringValuePair(3600*3, "3"+hour)},
                {new StringValuePair(3600*4, "4"+hour)},
                {new StringValuePair(3600*6, "6"+hour)},
                {new StringValuePair(3600*8, "8"+hour)},
                {new StringValuePair(3600*12, "12"+hour)},
                {new StringValuePair(3600*24, "1"+day)},
            };
        }
        #endregion

        #region notify implementation
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Does nothing when there are no subscribers.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion

        #region static functions
        /// <summary>
        /// Runs once, before the type is first used, so the static option lists exist before any
        /// instance is bound.
        /// </summary>
        static HSChannelSetupDataModel()
        {
            InitializeStaticComboBoxItems();
        }
        private static void InitializeStaticComboBoxItems()
        {
            CouplingViewItems = new ObservableCollection<StringValuePair>
            {
                new StringValuePair{ DataValue=(int)CouplingMode.AC, StringValue=CouplingMode.AC.ToString() },
                new StringValuePair{ DataValue=(int)CouplingMode.DC, StringValue=CouplingMode.DC.ToString() },
                new StringValuePair{ DataValue=(int)CouplingMode.Ground, StringValue=CouplingMode.Ground.ToString() },
            };
            // Negative values mark the entries whose labels carry an A; the magnitude of the value
            // equals the ratio shown.
            ProbeViewItems = new ObservableCollection<StringValuePair>
            {
                new StringValuePair{ DataValue=1, StringValue="1:1" },
                new StringValuePair{ DataValue=10, StringValue="10:1" },
                new StringValuePair{ DataValue=100, StringValue="100:1" },
                new StringValuePair{ DataValue=1000, StringValue="1000:1" },
                new StringValuePair{ DataValue=-1, StringValue="1A:1" },
                new StringValuePair{ DataValue=-10, StringValue="10A:1" },
                new StringValuePair{ DataValue=-100, StringValue="100A:1" },
            };
            // DataValue is the range in millivolts, as the enum names show: for example r1V is
            // 1000 and r2000V is 2000000.
            RangeViewItems = new ObservableCollection<StringValuePair>
            {
                new StringValuePair{ DataValue=200, StringValue=ExtractRangeTypeString(RangeType.r200mV) },
                new StringValuePair{ DataValue=500, StringValue=ExtractRangeTypeString(RangeType.r500mV) },
                new StringValuePair{ DataValue=1000, StringValue=ExtractRangeTypeString(RangeType.r1V) },
                new StringValuePair{ DataValue=2000, StringValue=ExtractRangeTypeString(RangeType.r2V) },
                new StringValuePair{ DataValue=5000, StringValue=ExtractRangeTypeString(RangeType.r5V) },
                new StringValuePair{ DataValue=10000, StringValue=ExtractRangeTypeString(RangeType.r10V) },
                new StringValuePair{ DataValue=20000, StringValue=ExtractRangeTypeString(RangeType.r20V) },
                new StringValuePair{ DataValue=50000, StringValue=ExtractRangeTypeString(RangeType.r50V) },
                new StringValuePair{ DataValue=100000, StringValue=ExtractRangeTypeString(RangeType.r100V) },
                new StringValuePair{ DataValue=200000, StringValue=ExtractRangeTypeString(RangeType.r200V) },
                new StringValuePair{ DataValue=500000, StringValue=ExtractRangeTypeString(RangeType.r500V) },
                new StringValuePair{ DataValue=1000000, StringValue=ExtractRangeTypeString(RangeType.r1000V) },
                new StringValuePair{ DataValue=2000000, StringValue=ExtractRangeTypeString(RangeType.r2000V) },
            };
            // Listed order is not value order (2 comes before 1), so controls must bind by
            // DataValue rather than by index.
            OrTriggerViewItems = new ObservableCollection<StringValuePair>
            {
                new StringValuePair{ DataValue=0, StringValue="不使用" },
                new StringValuePair{ DataValue=2, StringValue="上升沿" },
                new StringValuePair{ DataValue=1, StringValue="下降沿" },
                new StringValuePair{ DataValue=3, StringValue="跃入" },
                new StringValuePair{ DataValue=4, StringValue="跃出" },
            };
            AndTriggerViewItems = new ObservableCollection<StringValuePair>
            {
                new StringValuePair{ DataValue=0, StringValue="不使用" },
                new StringValuePair{ DataValue=1, StringValue="H" },
                new StringValuePair{ DataValue=2, StringValue="L" },
                new StringValuePair{ DataValue=3, StringValue="跃入(L)" },
                new StringValuePair{ DataValue=4, StringValue="跃出(L)" },
            };
            // Values come from the enum, and the panel matches each channel's RelationType against
            // them.
            ChannelRelationViewItems = new ObservableCollection<StringValuePair>
            {
                new StringValuePair{ DataValue = (int)ChannelRelationType.Unused, StringValue = "不使用" },

                new StringValuePair{ DataValue = (int)ChannelRelationType.I1, StringValue = "I1" },
                new StringValuePair{ DataValue = (int)ChannelRelationType.I2, StringValue = "I2" },
                new StringValuePair{ DataValue = (int)ChannelRelationType.I3, StringValue = "I3" },
                new StringValuePair{ DataValue = (int)ChannelRelationType.I4, StringValue = "I4" },
                new StringValuePair{ DataValue = (int)ChannelRelationType.I5, StringValue = "I5" },
                new StringValuePair{ DataValue = (int)ChannelRelationType.I6, StringValue = "I6" },
                new StringValuePair{ DataValue = (int)ChannelRelationType.I7, StringValue = "I7" },
                new StringValuePair{ DataValue = (int)ChannelRelationType.I8, StringValue = "I8" },
                new StringValuePair{ DataValue = (int)ChannelRelationType.I9, StringValue = "I9" },
                new StringValuePair{ DataValue = (int)ChannelRelationType.I10, StringValue = "I10" },
                new StringValuePair{ DataValue = (int)ChannelRelationType.I11, StringValue = "I11" },
                new StringValuePair{ DataValue = (int)ChannelRelationType.I12, StringValue = "I12" },

                new StringValuePair{ DataValue = (int)ChannelRelationType.U1, StringValue = "U1" },
                new StringValuePair{ DataValue = (int)ChannelRelationType.U2, StringValue = "U2" },
                new StringValuePair{ DataValue = (int)ChannelRelationType.U3, StringValue = "U3" },
                new StringValuePair{ DataValue = (int)ChannelRelationType.U4, StringValue = "U4" },
                new StringValuePair{ DataValue = (int)ChannelRelationType.U5, StringValue = "U5" },
                new StringValuePair{ DataValue = (int)ChannelRelationType.U6, StringValue = "U6" },
                new StringValuePair{ DataValue = (int)ChannelRelationType.U7, StringValue = "U7" },
                new StringValuePair{ DataValue = (int)ChannelRelationType.U8, StringValue = "U8" },
                new StringValuePair{ DataValue = (int)ChannelRelationType.U9, StringValue = "U9" },
                new StringValuePair{ DataValue = (int)ChannelRelationType.U10, StringValue = "U10" },
                new StringValuePair{ DataValue = (int)ChannelRelationType.U11, StringValue = "U11" },
                new StringValuePair{ DataValue = (int)ChannelRelationType.U12, StringValue = "U12" },
            };
        }
        /// <summary>
        /// Drops the first three characters of the enum name to make the label. Any name shorter
        /// than three characters makes Substring throw ArgumentOutOfRangeException.
        /// </summary>
        private static string ExtractRangeTypeString(RangeType type)
        {
            string rangeTypeString = type.ToString();
            return rangeTypeString.Substring(3, rangeTypeString.Length - 3);
        }
        #endregion

    }
}
