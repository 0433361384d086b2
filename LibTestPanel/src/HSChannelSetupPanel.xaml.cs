/*
 * Hosts the channel setup view and moves settings between caller-supplied channel index lists and
 * the model bound as DataContext. Setup creates a fresh model, fills it from the device and stores
 * the record split time. It then maps the current (I) and voltage (U) lists onto channel relation
 * types, which also reapplies the device's sample rate so the record lengths and split time are
 * clamped. GetDevice reverses the mapping, returning one channel index or -1 per relation slot,
 * plus the split time and the model's device.
 */
using MelviRix.Osci;
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.ComponentModel;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Interaction logic for HSChannelSetupPanel.xaml
    /// </summary>
    public partial class HSChannelSetupPanel : UserControl, INotifyPropertyChanged
    {

        private HSChannelSetupDataModel dataModel;
        public HSChannelSetupPanel()
        {
            InitializeComponent();
        }

        public void Setup(string devType, OsciDevice device, List<int> IChList, List<int> UChList)
        {
            // Defaults to a 600-second split time and no extra rate limit, so only the device-type
            // caps in the model apply.
            Setup(devType, device, IChList, UChList, 600, 0, int.MaxValue);
        }
        public void Setup(string devType, OsciDevice device, List<int> IChList, List<int> UChList, int recordSplitTimeSec, int supportSampleRateMin, int supportSampleRateMax)
        {
            dataModel = new HSChannelSetupDataModel();
            dataModel.Setup(devType, device, supportSampleRateMin, supportSampleRateMax);
            // Set before ConvertDataToFrame so the SampleRate assignment there can snap it to a
            // listed record length.
            dataModel.RecordSplitTime = recordSplitTimeSec;
            DataContext = dataModel;
            // Requires a non-null device, because ConvertDataToFrame reads Device.SampleRate.
            ConvertDataToFrame(IChList, UChList);
        }
        public void EnablePanel(bool enable)
        {
            dgcChannelLabel.IsReadOnly = !enable;
            dgcUnit.IsReadOnly = !enable;
            cbSampleRate.IsEnabled = enable;
            cbRecordLength.IsEnabled = enable;
        }
        /// <summary>
        /// Grid edits still in progress are not committed here; call EndEditing first so typed
        /// values reach the channel items.
        /// </summary>
        public OsciDevice GetDevice(out List<int> IChList, out List<int> UChList, out int recordSplitTimeSec)
        {
            ConvertFrameToData(out IChList, out UChList);
            recordSplitTimeSec = dataModel.RecordSplitTime;
            return dataModel.Device;
        }

        public void EndEditing()
        {
            dgTestGroup.CommitEdit(DataGridEditingUnit.Row, true);
        }

        #region private functions
        private void ConvertDataToFrame(List<int> IChList, List<int> UChList)
        {
            // set sample rate
            dataModel.SampleRate = (int)dataModel.Device.SampleRate;

            // Position i in IChList is slot I(i+1), and the value at that position is a channel
            // index. Negative or out-of-range indexes are skipped, as are positions whose slot
            // name does not parse. Example: {3, -1} assigns channel 3 to I1 and leaves I2
            // unassigned.
            for (int i = 0; i < IChList.Count; i++)
            {
                int chIndex = IChList[i];
                ChannelRelationType chType;
                if(chIndex >= 0 && chIndex < dataModel.ChannelViewItems.Count)
                {
                    if (Enum.TryParse(string.Format("I{0}", i + 1), out chType))
                    {
                        dataModel.ChannelViewItems[chIndex].RelationType = (int)chType;
                    }
                }
            }
            // Runs after the current slots, so a channel listed in both lists ends up with its U
            // slot.
            for (int i = 0; i < UChList.Count; i++)
            {
                int chIndex = UChList[i];
                ChannelRelationType chType;
                if (chIndex >= 0 && chIndex < dataModel.ChannelViewItems.Count)
                {
                    if (Enum.TryParse(string.Format("U{0}", i + 1), out chType))
                    {
                        dataModel.ChannelViewItems[chIndex].RelationType = (int)chType;
                    }
                }
            }
        }

        /// <summary>
        /// The numeric loops assume I1 to I12 and U1 to U12 are contiguous enum values; each output
        /// holds one entry per slot, -1 when no channel holds it.
        /// </summary>
        private void ConvertFrameToData(out List<int> IChList, out List<int> UChList)
        {
            IChList = new List<int>();
            UChList = new List<int>();
            for (int i = (int)ChannelRelationType.I1; i <= (int)ChannelRelationType.I12; i++)
            {
                HSChannelSettingViewItem item;
                int index;
                if(GetItem((ChannelRelationType)i, out item, out index))
                {
                    IChList.Add(index);
                }
                else
                {
                    IChList.Add(-1);
                }
            }
            for (int i = (int)ChannelRelationType.U1; i <= (int)ChannelRelationType.U12; i++)
            {
                HSChannelSettingViewItem item;
                int index;
                if (GetItem((ChannelRelationType)i, out item, out index))
                {
                    UChList.Add(index);
                }
                else
                {
                    UChList.Add(-1);
                }
            }
        }

        /// <summary>
        /// Linear search that ends at the first match through the item == null condition, so when
        /// two channels share a slot the lower index wins.
        /// </summary>
        private bool GetItem(ChannelRelationType type, out HSChannelSettingViewItem item, out int index)
        {
            item = null;
            index = -1;
            for(int i = 0; i < dataModel.ChannelViewItems.Count && item == null; i++)
            {
                if(dataModel.ChannelViewItems[i].RelationType == (int)type)
                {
                    item = dataModel.ChannelViewItems[i];
                    index = i;
                }
            }
            return item != null;
        }
        #endregion

        #region notify implementation
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion
    }
}
