/*
 * Holds the controllable channel values shown by a monitor panel and links them to a data provider
 * and an output device. Setup or UpdateSetting builds one CtrlChannelValue for each used wave
 * whose logical channel the provider returns, attaching a value translation table matched by tag
 * comment. Each then rebuilds a flat view and a GroupName-grouped view over that same list.
 * UpdateData, unless Stop has paused it, reads the provider's next sample number and passes each
 * channel's value and time through UpdateCursor. SendData writes pending set values to a device.
 * SetValueTransTables must run before Setup, because table lookup reads those lists.
 */
using MelviRix.Data.Core;
using MelviRix.Test.Base;
using MelviRix.Test.Script;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;

namespace MelviRix.Monitor {
    public class CtrlChannelValueDataModel : IMonitor, INotifyPropertyChanged {

        /// <summary>
        /// Source of channels and samples. It stays null until Setup, and while it is null
        /// UpdateData and UpdateCursor do nothing.
        /// </summary>
        private IDataProvider dataProvider;
        /// <summary>
        /// Set by Stop and cleared by Start. Only UpdateData checks it, so a direct UpdateCursor
        /// call still refreshes values while paused.
        /// </summary>
        private bool paused;

        /// <summary>
        /// Backing list shared by both views. Setup and UpdateSetting replace it rather than clear
        /// it, so the views must be recreated over the new list.
        /// </summary>
        private List<CtrlChannelValue> channels;
        public ICollectionView ChannelView { get; private set; }
        /// <summary>
        /// A separate ListCollectionView over the same list, grouped by each row's GroupName, so it
        /// is a different object from the default view in ChannelView.
        /// </summary>
        public ICollectionView GroupedChannelView { get; private set; }

        // event for INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        // private fields
        private List<string> transChNameList;
        /// <summary>
        /// Parallel to transChNameList: entry i here names the table used for the channel named at
        /// entry i there.
        /// </summary>
        private List<string> transTbNameList;
        /// <summary>
        /// Candidate tables, looked up by TableName using a name taken from transTbNameList.
        /// </summary>
        private List<NameValueTable> transTableList;

        /// <summary>
        /// Constructor
        /// </summary>
        public CtrlChannelValueDataModel() {
            this.dataProvider = null;
            this.ChannelView = null;
            this.GroupedChannelView = null;
            this.paused = false;
        }

        /// <summary>
        /// Reset the data
        /// </summary>
        public void Reset() {
            // Before Setup the list is null and nothing happens. After Setup the views exist, and
            // Refresh lets bound controls see the emptied list.
            if (this.channels != null) {
                this.channels.Clear();
                this.ChannelView.Refresh();
                this.GroupedChannelView.Refresh();
            }
        }

        /// <summary>
        /// Set value transformation setting
        /// </summary>
        /// <param name="transChNameList"></param>
        /// <param name="transTbNameList"></param>
        /// <param name="transTableList"></param>
        public void SetValueTransTables(List<string> transChNameList, List<string> transTbNameList, List<NameValueTable> transTableList) {
            this.transChNameList = transChNameList;
            this.transTbNameList = transTbNameList;
            this.transTableList = transTableList;
        }

        /// <summary>
        /// Output all the channel value settings
        /// </summary>
        /// <param name="dev"></param>
        /// <returns></returns>
        public bool SendData(IVirtualDevice dev) {
            bool ret = true;
            // The loop stops at the first failed output, so later channels keep their set values
            // and false is returned.
            for (int i = 0; ret && i < this.channels.Count; i++) {
                var ch = this.channels[i];
                double doubleValue = 0;
                bool bSend = false;
                // Enum channels hold a selected value where -1 means nothing is chosen. Other
                // channels hold text that must parse as a double: "12.5" sends 12.5, while "" or
                // "abc" is skipped.
                if (ch.EnumValueMode) {
                    doubleValue = ch.SetValueInt;
                    bSend = (ch.SetValueInt != -1);
                }
                else {
                    bSend = (ch.SetValueStr.Length > 0 && double.TryParse(ch.SetValueStr, out doubleValue));
                }
                if (bSend) {
                    ret = dev.OutputCh(ch.TagIndex, doubleValue);
                    if (ret) {
                        // Only values that were sent are cleared, and the matching property is
                        // raised so the bound editor shows the cleared entry.
                        ch.ClearSetValue();
                        if (!ch.EnumValueMode) {
                            ch.OnPropertyChanged("SetValueStr");
                        }
                        else {
                            ch.OnPropertyChanged("SetValueInt");
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Output relay protection
        /// </summary>
        /// <param name="dev"></param>
        /// <returns></returns>
        public bool SendProtect(IVirtualDevice dev) {
            // Writes 0 to the channel with this fixed tag name and returns the device's result.
            return dev.OutputCh("电源输出继电器", 0);
        }

        /// <summary>
        /// Setup display channel list according to IDataProvider; 
        /// </summary>
        /// <param name="dataProvider"></param>
        /// <param name="displaySetting"></param>
        /// <param name="groupNo"></param>
        public void Setup(IDataProvider dataProvider, DisplaySetting displaySetting, int groupNo = -1) {
            this.dataProvider = dataProvider;

            // A fresh list. Any views still bound to the old list keep it until the views below
            // are replaced.
            this.channels = new List<CtrlChannelValue>();

            // setup channel value
            if (groupNo < 0) {
                // A negative groupNo takes every group marked use and keeps each channel's own
                // group index. Otherwise only the given group is read, and a groupNo past the
                // array end throws.
                for (int gIdx = 0; gIdx < displaySetting.groups.Length; gIdx++) {
                    GroupSetting g = displaySetting.groups[gIdx];
                    if (g.use) {
                        for (int wIdx = 0; wIdx < g.waves.Length; wIdx++) {
                            WaveSetting w = g.waves[wIdx];
                            // Negative logical numbers mark waves with no channel. Channels the
                            // provider cannot return are skipped too.
                            if (w.logicalChNo >= 0) {
                                IChannel ch = dataProvider.GetChannel((int)w.logicalChNo);
                                if (ch != null) {
                                    var tagInfo = ch.GetTagInfo();
                                    var transTable = FindTransTable(tagInfo.tagComment);
                                    CtrlChannelValue chV = new CtrlChannelValue(tagInfo, displaySetting, gIdx, wIdx, transTable);
                                    // Forwarding each row's changes lets listeners of this model
                                    // react to edits in any row.
                                    chV.PropertyChanged += new PropertyChangedEventHandler(channelValue_PropertyChanged);
                                    this.channels.Add(chV);
                                }
                            }
                        }
                    }
                }
            }
            else {
                GroupSetting g = displaySetting.groups[groupNo];
                if (g.use) {
                    for (int wIdx = 0; wIdx < g.waves.Length; wIdx++) {
                        WaveSetting w = g.waves[wIdx];
                        if (w.logicalChNo >= 0) {
                            IChannel ch = dataProvider.GetChannel((int)w.logicalChNo);
                            if (ch != null) {
                                var tagInfo = ch.GetTagInfo();
                                var transTable = FindTransTable(tagInfo.tagComment);
                                CtrlChannelValue chV = new CtrlChannelValue(tagInfo, displaySetting, groupNo, wIdx, transTable);
                                chV.PropertyChanged += new PropertyChangedEventHandler(channelValue_PropertyChanged);
                                this.channels.Add(chV);
                            }
                        }
                    }
                }
            }

            // setup view
            this.ChannelView = CollectionViewSource.GetDefaultView(this.channels);
            // ChannelView is the default view WPF keeps for this list, while the grouped view is a
            // new instance. Unlike UpdateSetting, nothing is raised here.
            this.GroupedChannelView = new ListCollectionView(this.channels);
            this.GroupedChannelView.GroupDescriptions.Add(new PropertyGroupDescription("GroupName"));
        }

        /// <summary>
        /// Start the data provider
        /// </summary>
        public void Start() {
            this.paused = false;
        }
        /// <summary>
        /// Stop the data provider
        /// </summary>
        public void Stop() {
            this.paused = true;
        }

        /// <summary>
        /// Update the channel value data
        /// </summary>
        /// <param name="flush"></param>
        public void UpdateData(bool flush = true) {
            // Does nothing before Setup or while paused.
            if (this.dataProvider != null && !this.paused) {
                long originNum;
                long nextNum;

                // Only the next sample number is used. A negative value means no data, and
                // otherwise both cursors are set to it; for example, nextNum 100 makes each
                // channel read sample 100.
                this.dataProvider.GetDataRange(out originNum, out nextNum);

                if (nextNum >= 0) {
                    this.UpdateCursor(nextNum, nextNum);
                }
            }
        }

        /// <summary>
        /// Update the setting of the channel value
        /// </summary>
        /// <param name="displaySetting"></param>
        /// <param name="groupNo"></param>
        public void UpdateSetting(DisplaySetting displaySetting, int groupNo = -1, bool flush = true) {
            // clear channel data
            this.channels = new List<CtrlChannelValue>();

            // setup channel value
            if (groupNo < 0) {
                // Same construction as Setup, but it uses the provider that Setup stored, so Setup
                // has to run first.
                for (int gIdx = 0; gIdx < displaySetting.groups.Length; gIdx++) {
                    GroupSetting g = displaySetting.groups[gIdx];
                    if (g.use) {
                        for (int wIdx = 0; wIdx < g.waves.Length; wIdx++) {
                            WaveSetting w = g.waves[wIdx];
                            if (w.logicalChNo >= 0) {
                                IChannel ch = this.dataProvider.GetChannel((int)w.logicalChNo);
                                if (ch != null) {
                                    var tagInfo = ch.GetTagInfo();
                                    var transTable = FindTransTable(tagInfo.tagComment);
                                    CtrlChannelValue chV = new CtrlChannelValue(tagInfo, displaySetting, gIdx, wIdx, transTable);
                                    chV.PropertyChanged += new PropertyChangedEventHandler(channelValue_PropertyChanged);
                                    this.channels.Add(chV);
                                }
                            }
                        }
                    }
                }
            }
            else {
                GroupSetting g = displaySetting.groups[groupNo];
                if (g.use) {
                    for (int wIdx = 0; wIdx < g.waves.Length; wIdx++) {
                        WaveSetting w = g.waves[wIdx];
                        if (w.logicalChNo >= 0) {
                            IChannel ch = this.dataProvider.GetChannel((int)w.logicalChNo);
                            if (ch != null) {
                                var tagInfo = ch.GetTagInfo();
                                var transTable = FindTransTable(tagInfo.tagComment);
                                CtrlChannelValue chV = new CtrlChannelValue(tagInfo, displaySetting, groupNo, wIdx, transTable);
                                chV.PropertyChanged += new PropertyChangedEventHandler(channelValue_PropertyChanged);
                                this.channels.Add(chV);
                            }
                        }
                    }
                }
            }

            // setup view
            this.ChannelView = CollectionViewSource.GetDefaultView(this.channels);
            this.GroupedChannelView = new ListCollectionView(this.channels);
            this.GroupedChannelView.GroupDescriptions.Add(new PropertyGroupDescription("GroupName"));
            // Bindings still hold the old view objects, so both names are raised for them to
            // switch to the views over the new list.
            this.OnPropertyChanged("ChannelView");
            this.OnPropertyChanged("GroupedChannelView");
        }

        /// <summary>
        /// update cursor setting
        /// </summary>
        public void UpdateCursor(long cursorA, long cursorB) {
            // Each channel receives its value and status at cursorB together with that sample's
            // time, and the time is fetched once per channel.
            if (this.dataProvider != null) {
                // set channel value
                double val;
                UInt16 status;
                DateTime okTime;

                foreach (var ch in this.channels) {
                    this.dataProvider.GetData(ch.TagIndex, cursorB, out val, out status);
                    this.dataProvider.GetTime(cursorB, out okTime);

                    ch.UpdateData(cursorB, okTime, val, status);
                }
            }
        }

        /// <summary>
        /// Event handler for INotifyPropertyChanged
        /// </summary>
        /// <param name="name"></param>
        protected void OnPropertyChanged(string name) {
            // The event is raised only when something is subscribed.
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Event handler for INotifyPropertyChanged of CtrlChannelValue
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void channelValue_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            // Re-raises a row's change with this model as sender and the row's property name
            // unchanged, so the event alone does not say which row changed.
            if (PropertyChanged != null) {
                PropertyChanged(this, e);
            }
        }

        /// <summary>
        /// Find the translation table according to the given channel name 
        /// </summary>
        /// <param name="chName"></param>
        /// <returns></returns>
        private NameValueTable FindTransTable(string chName) {
            // The suffix is trimmed before matching, so names that differ only in that suffix
            // share a table.
            string chNameTrim = CtrlChannelValue.TrimChannelNameSuffix(chName);

            NameValueTable table = null;
            // Walks only the length of the shorter name list and takes the first name match. It
            // returns null when no name matches or when no table has the matched name.
            for(int i = 0; i < this.transChNameList.Count && i < this.transTbNameList.Count; i++) {
                if (this.transChNameList[i] == chNameTrim) {
                    var tableName = this.transTbNameList[i];
                    table = this.transTableList.Where(t => t.TableName == tableName).FirstOrDefault();
                    break;
                }
            }
            return table;
        }
    }
}
