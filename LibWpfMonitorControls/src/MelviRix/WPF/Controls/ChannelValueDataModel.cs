/*
 * Holds the rows of a WPF channel value table, plus a cursor time text and two Visibility flags
 * that choose which empty-state message is shown. Setup must run first. It reads every provider
 * channel, builds one ChannelValue per enabled, valid wave of the chosen group, links stream-type
 * rows that lack a relation to a framing channel, and then picks the message. UpdateData,
 * UpdateSetting and UpdateCursor then forward to each row, and UpdateCursor also formats the time
 * at cursor A. The property setters raise PropertyChanged so bound controls refresh.
 */
using System;
using System.Collections.Generic;
using MelviRix.Data.Core;
using System.Windows;
using System.ComponentModel;

namespace MelviRix.WPF.Controls
{
    public class ChannelValueDataModel : INotifyPropertyChanged
    {
        /// <summary>
        /// A plain List that raises no change notification, so after Setup the owning control has
        /// to re-read the ItemsSource binding itself.
        /// </summary>
        public List<ChannelValue> Channels { get; set; }
        /// <summary>
        /// Set by UpdateCursor to the formatted time of cursor A, or to empty when the provider
        /// gives no time; Reset also empties it.
        /// </summary>
        public string CursorTime
        {
            get { return cursorTime; }
            set { cursorTime = value; notifyPropertyChanged("CursorTime"); }
        }

        public Visibility EmptyChannelMessageVisible
        {
            get { return emptyChannelMessageVisible; }
            set { emptyChannelMessageVisible = value; notifyPropertyChanged("EmptyChannelMessageVisible"); }
        }

        public Visibility EmptyTableMessageVisible
        {
            get { return emptyTableMessageVisible; }
            set { emptyTableMessageVisible = value; notifyPropertyChanged("EmptyTableMessageVisible"); }
        }

        public ChannelValueDataModel()
        {
            Channels = new List<ChannelValue>();
            // Both messages start hidden; only Setup decides whether one of them becomes visible.
            EmptyChannelMessageVisible = Visibility.Hidden;
            EmptyTableMessageVisible = Visibility.Hidden;            
        }

        public void Reset()
        {
            Channels.Clear();
            EmptyChannelMessageVisible = Visibility.Hidden;
            EmptyTableMessageVisible = Visibility.Hidden;
            CursorTime = string.Empty;
        }

        public void Setup(IDataProvider dataProvider, DisplaySetting displaySetting, int groupNo)
        {
            bool relationExists = false;
            int channelNum = dataProvider.TagNum;
            // Indexed by provider tag index and kept with null entries, so a wave index can be
            // tried directly as a tag index below.
            IChannel[] channels = new IChannel[channelNum];
            List<IChannel> streamChannels = new List<IChannel>();
            for (int i = 0; i < channelNum; i++)
            {
                IChannel ch = dataProvider.GetChannel(i);
                channels[i] = ch;
                // Framing channels are also collected separately; they are the candidates for
                // linking stream rows in the second pass.
                if (ch != null && ch.IsFraming)
                {
                    streamChannels.Add(ch);
                }
            }

            Channels.Clear();
            // groupNo must be a valid index into displaySetting.groups, otherwise this line
            // throws.
            WaveSetting[] waves = displaySetting.groups[groupNo].waves;
            for (int i = 0; i < waves.Length; i++)
            {
                WaveSetting ws = waves[i];
                if (ws.use && ws.IsValid())
                {
                    // The wave position is tried first as a provider tag index. When it is past
                    // the end or that slot is null, the channel is looked up by logical channel
                    // number and tag id instead. For example, wave 3 with a provider of 2 tags
                    // always takes the lookup path.
                    IChannel ch = i < channels.Length ? channels[i] : null;
                    if (ch == null) ch = DataHelper.GetChannel(channels, (int)ws.logicalChNo, ws.tagID);

                    // The row keeps the wave index i, not its position in Channels, so row
                    // positions and wave numbers differ once any wave is disabled.
                    ChannelValue cv = new ChannelValue(groupNo, i, dataProvider, ws);
                    cv.Setup(ch);
                    // Only relations set by cv.Setup count here; links added by the pass below do
                    // not change relationExists.
                    if(cv.Relation != null) relationExists = true;
                    Channels.Add(cv);
                }
            }

            // Each row that still has no relation and whose ChannelType is the stream tag type
            // gets the first framing channel collected above. Rows of other types stay without a
            // relation.
            for(int i=0; i < Channels.Count; i++)
            {
                ChannelValue cv = Channels[i];
                if (cv.Relation == null)
                {
                    for (int j = 0; j < streamChannels.Count; j++)
                    {
                        IChannel ch = streamChannels[j];
                        if (ch != null && cv.ChannelType == TagInfo.TAG_TYPE_STREAM)
                        {
                            cv.Relation = ch;
                            break;
                        }
                    }
                }
            }

            // There are three outcomes. With no rows, the channel message shows. With rows but no
            // relation from Setup, the table message shows. Otherwise both messages are hidden.
            if (Channels.Count == 0)
            {
                EmptyChannelMessageVisible = Visibility.Visible;
                EmptyTableMessageVisible = Visibility.Hidden;
            }
            else if (!relationExists)
            {
                EmptyChannelMessageVisible = Visibility.Hidden;
                EmptyTableMessageVisible = Visibility.Visible;
            }
            else {
                EmptyChannelMessageVisible = Visibility.Hidden;
                EmptyTableMessageVisible = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Start and Stop do nothing here; rows change only through Setup, UpdateData,
        /// UpdateSetting and UpdateCursor.
        /// </summary>
        public void Start()
        {
            
        }

        public void Stop()
        {
            
        }

        /// <summary>
        /// flush is not used; each row refreshes its own value.
        /// </summary>
        public void UpdateData(bool flush)
        {
            for(int i = 0; i < Channels.Count; i++)
            {
                Channels[i].UpdateData();
            }
        }

        /// <summary>
        /// Only the setting reaches the rows; groupNo and flush are ignored, so rows keep the group
        /// chosen in Setup.
        /// </summary>
        public void UpdateSetting(DisplaySetting setting, int groupNo, bool flush=true)
        {
            for (int i = 0; i < Channels.Count; i++) {
                Channels[i].UpdateSetting(setting);
            }
        }

        public void UpdateCursor(long cursorA, long cursorB)
        {
            // Any exception stops the loop: rows already updated keep their new value, CursorTime
            // is left unchanged, and the stack trace goes to debug output.
            try
            {
                for (int i = 0; i < Channels.Count; i++)
                {
                    ChannelValue c = Channels[i];
                    IChannel ch = c.GetChannel();

                    // XY-axis rows always follow cursor B, whatever their tag type.
                    if (c.IsXYAxisMode()) { c.UpdateCursorValue(cursorB); }
                    else if (ch != null)
                    {
                        TagInfo info = ch.GetTagInfo();
                        // This is a separate if, not part of the chain below, so a transient tag
                        // is given cursor B here and may then be given another cursor by the
                        // matching branch below.
                        if (info.IsTransient())
                        {
                            c.UpdateCursorValue(cursorB);
                        }
                        if (info.IsStream()) c.UpdateCursorValue(cursorA);
                        else if (info.IsBit())
                        {
                            // Latching bit tags follow cursor B, and other bit tags follow cursor
                            // A.
                            bool latch = info.IsLatch();
                            c.UpdateCursorValue((latch ? cursorB : cursorA));
                        }
                        else if (info.IsEvent()) c.UpdateCursorValue(cursorA);
                        else if (info.IsStatus()) c.UpdateCursorValue(cursorA);
                        else if (info.IsNormal()) c.UpdateCursorValue(cursorA);
                        else if (info.IsRelative()) c.UpdateCursorValue(cursorA);
                    }
                    else
                    {
                        // Rows with no resolved channel fall back to cursor A.
                        c.UpdateCursorValue(cursorA);
                    }
                }
                DateTime cursorTimeValue = new DateTime();
                // A negative cursor A leaves CursorTime as it was. The time comes from the first
                // row's provider, which is the provider every row got in Setup.
                if (cursorA >= 0)
                {
                    if (Channels.Count > 0 && Channels[0].GetDataProvider().GetTime(cursorA, out cursorTimeValue))
                    {
                        // Formats as year/month/day followed by 24-hour time, with milliseconds
                        // after a colon instead of a dot.
                        CursorTime = ((DateTime)cursorTimeValue).ToString("yyyy/MM/dd HH:mm:ss:fff");
                    }
                    else
                    {
                        CursorTime = string.Empty;
                    }
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e.StackTrace);
            }
        }

        #region Member 
        protected void notifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private string cursorTime;
        private Visibility emptyChannelMessageVisible;
        private Visibility emptyTableMessageVisible;
        #endregion
    }
}
