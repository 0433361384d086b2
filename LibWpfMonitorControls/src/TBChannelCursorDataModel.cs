/*
 * Holds the per-channel cursor readings for one display group, and the readings of one shared
 * cursor summary. Setup builds a ChannelCursor for each usable wave of the group and exposes the
 * list through a default collection view. UpdateCursor then looks up, for cursors A and B, the
 * sample whose timestamp matches exactly. Property changes from every channel's cursors are
 * re-raised from this model, so one listener sees them all. UpdateSetting and GetHideChannelsIndex
 * expect Setup to have run first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using MelviRix.Data.Core;
using MelviRix.Graph.Trend;
using System.Runtime.CompilerServices;

namespace MelviRix.WPF.Controls.Monitor
{
    public class TBChannelCursorDataModel : INotifyPropertyChanged
    {
        private List<ChannelCursor> channels;
        /// <summary>
        /// Replaced by the list passed to Setup, and then used by UpdateCursor to find each
        /// channel's provider.
        /// </summary>
        private List<IDataProvider> dataProviderList = new List<IDataProvider>();

        public ICollectionView ChannelView { get; private set; }
        public DoubleCursorInfo Cursor { get; set; }
        public int GroupNo { get; private set; }

        public TBChannelCursorDataModel()
        {
            dataProviderList = new List<IDataProvider>();
            ChannelView = null;
            Cursor = new DoubleCursorInfo(0);
        }

        /// <summary>
        /// Does nothing before the first Setup. Afterwards it empties the list in place and
        /// refreshes the view, so bound controls show no rows.
        /// </summary>
        public void Reset()
        {
            if (channels != null)
            {
                channels.Clear();
                ChannelView.Refresh();
            }
        }

        /// <summary>
        /// A wave is kept only when it passes IsValid and both its tag and its channel resolve in
        /// the given providers. If the group is not in use, the list is empty, but the cursor times
        /// are still applied.
        /// </summary>
        public void Setup(List<IDataProvider> dataProviders, DisplaySetting displaySetting, int groupNo)
        {
            dataProviderList = dataProviders;
            List<ChannelCursor> _channels = new List<ChannelCursor>();
            GroupNo = groupNo;

            GroupSetting group = displaySetting.groups[groupNo];
            if (group.use)
            {
                for (int waveNo = 0; waveNo < group.waves.Length; waveNo++)
                {
                    WaveSetting wave = group.waves[waveNo];

                    if (!wave.IsValid()) continue;

                    TagInfo channelInfo = DataHelper.GetProviderTag(dataProviders, wave.monitorGroupNo, wave.logicalChNo, wave.tagID);
                    IChannel channel = (channelInfo != null) ? DataHelper.GetProvider(dataProviders, wave.monitorGroupNo)?.GetChannel(channelInfo.index) : null;
                    if (channelInfo != null && channel != null)
                    {
                        ChannelCursor channelValue = new ChannelCursor(channelInfo, displaySetting, groupNo, waveNo);
                        // Both cursors forward their changes through channelValue_PropertyChanged,
                        // so listeners of this model see per-channel edits.
                        channelValue.CursorA.PropertyChanged += channelValue_PropertyChanged;
                        channelValue.CursorB.PropertyChanged += channelValue_PropertyChanged;
                        _channels.Add(channelValue);
                    }

                }
            }

            channels = _channels;
            ChannelView = CollectionViewSource.GetDefaultView(channels);

            // The stored cursor times are converted and applied at once, so the new channels start
            // with data, not blank values.
            UpdateCursor(TBTime.ToDateTime(displaySetting.groups[groupNo].cursorA), TBTime.ToDateTime(displaySetting.groups[groupNo].cursorB));
            Cursor.UpdateTimeMode(displaySetting.timeMode);
            OnPropertyChanged("Cursor");
        }

        public void UpdateSetting(DisplaySetting setting)
        {
            for (int i = 0; i < channels.Count; ++i)
            {
                channels[i].UpdateSetting(setting);
            }
            Cursor.UpdateTimeMode(setting.timeMode);
            OnPropertyChanged("Cursor");
        }

        /// <summary>
        /// If either time is DateTime.MinValue, every channel and the shared cursor are cleared
        /// with data number -1. Otherwise, each cursor asks its provider for the data number at
        /// that time. It keeps the sample only if that number's time equals the request exactly. A
        /// near miss keeps data number -1, value 0 and the initial status.
        /// </summary>
        public void UpdateCursor(DateTime cursorATime, DateTime cursorBTime)
        {
            if (cursorATime != DateTime.MinValue && cursorBTime != DateTime.MinValue)
            {
                for (int i = 0; channels != null && i < channels.Count; ++i)
                {
                    ChannelCursor channel = channels[i];

                    long dataNoA = -1;
                    long dataNoB = -1;

                    double aValue = 0;
                    double bValue = 0;

                    UInt16 aStatus = 768;
                    UInt16 bStatus = 768;

                    IDataProvider provider = DataHelper.GetProvider(dataProviderList, channel.CursorA.MonitorGroupNo);
                    if (provider != null)
                    {
                        long currentNo = provider.GetDataNo(cursorATime);
                        DateTime timeA;
                        if (provider.GetTime(currentNo, out timeA) && timeA == cursorATime)
                        {
                            dataNoA = currentNo;
                            provider.GetData(channel.CursorA.TagIndex, currentNo, out aValue, out aStatus);
                        }
                    }

                    provider = DataHelper.GetProvider(dataProviderList, channel.CursorB.MonitorGroupNo);
                    if (provider != null)
                    {
                        long currentNo = provider.GetDataNo(cursorBTime);
                        DateTime timeB;
                        if (provider.GetTime(currentNo, out timeB) && timeB == cursorBTime)
                        {
                            dataNoB = currentNo;
                            provider.GetData(channel.CursorB.TagIndex, currentNo, out bValue, out bStatus);
                        }
                    }

                    channel.UpdateData(dataNoA, aValue, aStatus, cursorATime, dataNoB, bValue, bStatus, cursorBTime);

                    // The shared Cursor summary mirrors only the first channel's readings.
                    if (i == 0)
                        Cursor.UpdateData(dataNoA, aValue, aStatus, cursorATime, dataNoB, bValue, bStatus, cursorBTime);
                }
                OnPropertyChanged("Cursor");
            }
            else
            {
                for (int i = 0; channels != null && i < channels.Count; ++i)
                {
                    ChannelCursor channel = channels[i];
                    channel.UpdateData(-1, 0, 0, DateTime.MinValue, -1, 0, 0, DateTime.MinValue);
                }
                Cursor.UpdateData(-1, 0, 0, DateTime.MinValue, -1, 0, 0, DateTime.MinValue);
                OnPropertyChanged("Cursor");
            }
        }

        /// <summary>
        /// Returns the tag indexes of the channels whose cursor A is marked not visible, or an
        /// empty list when there are none.
        /// </summary>
        public List<int> GetHideChannelsIndex()
        {
            var results = (from p in channels where p.CursorA.ChannelVisible == false select p);
            if (results.Count() <= 0)
                return new List<int>();
            return (List<int>)results.Select(p => p.CursorA.TagIndex).ToList();
        }
        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Passes the event arguments on unchanged, so the sender becomes this model while the
        /// property name stays the cursor's own.
        /// </summary>
        protected void channelValue_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }
        #endregion Event
    }
}
