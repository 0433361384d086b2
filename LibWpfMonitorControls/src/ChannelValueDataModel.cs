/*
 * Builds a flat and a grouped WPF view of monitored channel values from a display setting and
 * refreshes them from a data provider. Setup stores the provider and builds one ChannelValue per
 * usable wave whose tag and channel the provider can resolve. UpdateSetting rebuilds that list
 * with the stored provider. UpdateData, UpdateCursor and LoadData read the value at one data
 * position, the max/min and the time for every channel and push them into each ChannelValue. Stop
 * and Start gate only UpdateData, and every ChannelValue property change is re-raised as this
 * model's own event.
 */
using System;
using System.Collections.Generic;
using MelviRix.Data.Core;
using System.ComponentModel;
using System.Windows.Data;

namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>
    /// 大窓モニターコントロールのデータモデル
    /// </summary>
    public class ChannelValueDataModel : IMonitor, INotifyPropertyChanged
    {
        #region 変数
        /// <summary>
        /// データプロバイダ
        /// </summary>
        private IDataProvider dataProvider;

        /// <summary>
        /// 一時停止フラグ
        /// </summary>
        private bool paused;

        /// <summary>
        /// 監視チャンネル
        /// </summary>
        private List<ChannelValue> channels;
        #endregion

        /// <summary>
        /// プロパティ変更イベント
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// コレクションビュー(全体)
        /// </summary>
        public ICollectionView ChannelView { get; private set; }

        /// <summary>
        /// コレクションビュー(グループ)
        /// </summary>
        public ICollectionView GroupedChannelView { get; private set; }

        /// <summary>
        /// 監視チャンネル
        /// </summary>
        public List<ChannelValue> Channels
        {
            get
            {
                return this.channels;
            }
            // Assigning a list here does not rebuild ChannelView or GroupedChannelView, which keep
            // wrapping the list built by Setup or UpdateSetting, while Reset and UpdateCursor then
            // work on the assigned list.
            set
            {
                this.channels = value;
            }
        }

        #region コンストラクタ
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ChannelValueDataModel()
        {
            // Everything starts null, so Reset does nothing and UpdateData and UpdateCursor skip
            // all work until Setup supplies a provider and builds the channel list.
            this.dataProvider = null;

            // コレクションビューの初期化
            this.ChannelView = null;
            this.GroupedChannelView = null;
            this.Channels = null;
            this.paused = false;
        }
        #endregion

        /// <summary>
        /// クリア処理
        /// </summary>
        public void Reset()
        {
            if (this.channels != null)
            {
                this.channels.Clear();
                // List<T> raises no change notifications, so both views must be refreshed after
                // Clear or bound controls would keep showing the removed rows.
                this.ChannelView.Refresh();
                this.GroupedChannelView.Refresh();
            }
        }

        /// <summary>
        /// 設定
        /// </summary>
        public void Setup(IDataProvider dataProvider, DisplaySetting displaySetting, int groupNo = -1)
        {
            this.dataProvider = dataProvider;

            // チャンネル
            this.channels = new List<ChannelValue>();

            // A negative groupNo collects waves from every group whose use flag is set. Any other
            // value must index into displaySetting.groups and limits the list to that group.
            if (groupNo < 0)
            {
                for (int g = 0; g < displaySetting.groups.Length; g++)
                {
                    GroupSetting group = displaySetting.groups[g];
                    if (group.use)
                    {
                        for (int c = 0; c < group.waves.Length; c++)
                        {
                            WaveSetting wv = group.waves[c];
                            // In this branch only IsValid filters a wave. c stays the wave's index
                            // within group.waves: if waves[0] is invalid, the first ChannelValue
                            // added for that group gets c = 1.
                            if (!wv.IsValid()) continue;

                            TagInfo tagInfo = DataHelper.GetProviderTag(dataProvider, wv.logicalChNo, wv.tagID);
                            // A wave is kept only when both the tag lookup and the provider's
                            // channel at that tag's index succeed; otherwise it is silently
                            // skipped.
                            IChannel channel = tagInfo != null ? dataProvider.GetChannel((int)tagInfo.index) : null;

                            if (tagInfo != null && channel != null)
                            {
                                ChannelValue channelValue = new ChannelValue(tagInfo, displaySetting, g, c, dataProvider.Interval);
                                // Subscribing here lets channelValue_PropertyChanged re-raise each
                                // value change through this model.
                                channelValue.PropertyChanged += new PropertyChangedEventHandler(channelValue_PropertyChanged);
                                this.channels.Add(channelValue);
                            }
                        }
                    }
                }
            }
            else
            {
                GroupSetting group = displaySetting.groups[groupNo];
                if (group.use)
                {
                    for (int c = 0; c < group.waves.Length; c++)
                    {
                        WaveSetting wv = group.waves[c];
                        // This single-group branch also drops waves whose use flag is false, which
                        // the all-groups branch does not check.
                        if (!wv.use || !wv.IsValid()) continue;

                        TagInfo tagInfo = DataHelper.GetProviderTag(dataProvider, wv.logicalChNo, wv.tagID);
                        IChannel channel = tagInfo != null ? dataProvider.GetChannel((int)tagInfo.index) : null;

                        if (tagInfo != null && channel != null)
                        {
                            ChannelValue channelValue = new ChannelValue(tagInfo, displaySetting, groupNo, c, dataProvider.Interval);
                            channelValue.PropertyChanged += new PropertyChangedEventHandler(channelValue_PropertyChanged);
                            this.channels.Add(channelValue);
                        }
                    }
                }
            }
            // collectionview
            this.ChannelView = System.Windows.Data.CollectionViewSource.GetDefaultView(this.channels);
            // The grouped view is a separate ListCollectionView, so adding the GroupName grouping
            // here leaves the flat ChannelView ungrouped.
            this.GroupedChannelView = new ListCollectionView(this.channels);
            this.GroupedChannelView.GroupDescriptions.Add(new PropertyGroupDescription("GroupName"));
        }
        #region コマンド処理
        /// <summary>
        /// 開始
        /// </summary>
        public void Start()
        {
            // Clearing paused re-enables UpdateData; UpdateCursor and LoadData never check the
            // flag.
            this.paused = false;
        }
        #endregion

        /// <summary>
        /// 終了
        /// </summary>
        public void Stop()
        {
            this.paused = true;
        }


        #region IMonitor メンバ
        /// <summary>
        /// データ更新
        /// </summary>
        public void UpdateData(bool flush = true)
        {
            // Nothing happens before Setup or while paused, so a stopped monitor keeps its last
            // values until LoadData or UpdateCursor is called.
            if (this.dataProvider != null && !this.paused)
            {
                long dataBegin;
                long dataEnd;
                this.dataProvider.GetDataRange(out dataBegin, out dataEnd);
                if (dataEnd >= 0)
                {
                    // The newest position dataEnd is passed as both cursors, so live updates
                    // always show the latest sample. A negative end skips the update.
                    this.UpdateCursor(dataEnd, dataEnd);
                }
            }
        }

        /// <summary>
        /// 設定更新
        /// </summary>
        /// <param name="displaySetting"></param>
        public void UpdateSetting(DisplaySetting displaySetting, int groupNo = -1, bool flush = true)
        {
            // チャンネル
            this.channels = new List<ChannelValue>();

            // The tag lookup uses the provider stored by Setup, so Setup must have run first.
            if (groupNo < 0)
            {
                for (int g = 0; g < displaySetting.groups.Length; g++)
                {
                    GroupSetting group = displaySetting.groups[g];
                    if (group.use)
                    {
                        for (int c = 0; c < group.waves.Length; c++)
                        {
                            WaveSetting wv = group.waves[c];
                            if (!wv.IsValid()) continue;

                            TagInfo tagInfo = DataHelper.GetProviderTag(dataProvider, wv.logicalChNo, wv.tagID);
                            IChannel channel = tagInfo != null ? dataProvider.GetChannel((int)tagInfo.index) : null;

                            if (channel != null)
                            {
                                // Unlike Setup, tag info comes from the channel itself, and 1 is
                                // passed where Setup passes dataProvider.Interval.
                                ChannelValue channelValue = new ChannelValue(channel.GetTagInfo(), displaySetting, g, c, 1);
                                channelValue.PropertyChanged += new PropertyChangedEventHandler(channelValue_PropertyChanged);
                                this.channels.Add(channelValue);
                            }
                        }
                    }
                }
            }
            else
            {
                GroupSetting group = displaySetting.groups[groupNo];
                if (group.use)
                {
                    for (int c = 0; c < group.waves.Length; c++)
                    {
                        WaveSetting wv = group.waves[c];
                        if (!wv.use || !wv.IsValid()) continue;

                        TagInfo tagInfo = DataHelper.GetProviderTag(dataProvider, wv.logicalChNo, wv.tagID);
                        IChannel channel = tagInfo != null ? dataProvider.GetChannel((int)tagInfo.index) : null;

                        if (channel != null)
                        {
                            ChannelValue channelValue = new ChannelValue(channel.GetTagInfo(), displaySetting, groupNo, c, 1);
                            channelValue.PropertyChanged += new PropertyChangedEventHandler(channelValue_PropertyChanged);
                            this.channels.Add(channelValue);
                        }
                    }
                }
            }
            // collectionview
            this.ChannelView = System.Windows.Data.CollectionViewSource.GetDefaultView(this.channels);
            this.GroupedChannelView = new ListCollectionView(this.channels);
            this.GroupedChannelView.GroupDescriptions.Add(new PropertyGroupDescription("GroupName"));
            // The views were replaced with new instances, so bindings are told to re-read both
            // properties. Without this they would keep showing the old list.
            this.OnPropertyChanged("ChannelView");
            this.OnPropertyChanged("GroupedChannelView");
        }

        /// <summary>
        /// カーソル移動してから一度も更新していない場合の表示更新
        /// </summary>
        /// <param name="cursorA"></param>
        /// <param name="cursorB"></param>
        public void UpdateCursor(long cursorA, long cursorB)
        {
            if (this.dataProvider != null)
            {
                // Every channel is read at cursorB. The provider's max and min supply the value
                // pair given to SetMaxMin, and their data numbers are discarded.
                foreach (ChannelValue channelValue in this.channels)
                {
                    // 値更新
                    double value;
                    ushort status;
                    long maxDataNo, minDataNo;
                    double maxValue, minValue;

                    dataProvider.GetData(channelValue.TagIndex, cursorB, out value, out status);
                    dataProvider.GetMax(channelValue.TagIndex, out maxDataNo, out maxValue);
                    dataProvider.GetMin(channelValue.TagIndex, out minDataNo, out minValue);
                    channelValue.SetMaxMin(maxValue, minValue);

                    // 時刻
                    DateTime dataDate;
                    // The time depends only on cursorB, so every channel receives the same
                    // timestamp for one call.
                    dataProvider.GetTime(cursorB, out dataDate);
                    channelValue.UpdateData(cursorB, dataDate, value, status);
                }
            }
        }

        /// <summary>
        /// モニターのカーソル位置を変更
        /// </summary>
        /// <param name="dataNo"></param>
        public void LoadData(long dataNo)
        {
            // The single data number is passed as both cursors and is applied even while the model
            // is paused.
            this.UpdateCursor(dataNo, dataNo);
        }
        #endregion

        /// <summary>
        /// プロパティ変更の通知
        /// </summary>
        /// <param name="name"></param>
        protected void OnPropertyChanged(string name)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// プロパティ変更のイベント処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void channelValue_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The child's event args are forwarded unchanged with this model as sender, so
            // listeners see ChannelValue property names as if raised by the model.
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, e);
        }
    }
}
