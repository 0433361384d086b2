/*
 * Backs the settings panel for note marks: a list of selectable waves with their channel labels,
 * the note text and four show flags, all bound to the panel itself. The two constructors differ
 * only in how each wave's tag is found: from a plain tag list, or from data providers that also
 * take the monitor group number. Both drop waves that have no tag and select the row whose index
 * equals waveNo. WaveSettingDisp formats each row, and both it and the panel read the shared
 * static editMode while being built.
 */
using MelviRix.Data.Core;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>
    /// MarkNoteSettingPanel.xaml 的交互逻辑
    /// </summary>
    public partial class MarkNoteSettingPanel : UserControl
    {
        public static int   stcWaveNo    = -1;
        public static bool  stcShowChNo  = true;
        public static bool  stcShowChName= true;
        public static bool  stcShowValue = true;
        public static bool  stcShowTime  = true;
        /// <summary>
        /// Shared by every panel and every WaveSettingDisp and read only during construction, so it
        /// must be set before a panel is created to take effect.
        /// </summary>
        public static MarkNoteEditMode editMode = MarkNoteEditMode.Normal;

        public List<WaveSettingDisp> waveSettingDispList { get; set; }
        public WaveSettingDisp waveSettingDisp { get; set; }
        public string text { get; set; }
        public bool showChNo { get; set; }
        public bool showChName { get; set; }
        public bool showValue { get; set; }
        public bool showTime { get; set; }


        public MarkNoteSettingPanel(List<TagInfo> tagInfoList, List<WaveSetting> waveSettingList, int waveNo, string text, bool showChNo, bool showChName, bool showValue, bool showTime)
        {
            InitializeComponent();
            this.waveSettingDispList = new List<WaveSettingDisp>();
            if (null != waveSettingList)
            {
                foreach (WaveSetting waveSetting in waveSettingList)
                {
                    TagInfo tagInfo = DataHelper.FindTag(tagInfoList, waveSetting.logicalChNo, waveSetting.tagID);
                    if (null != tagInfo)
                    {
                        int no = (tagInfo.devChNo > 0) ? tagInfo.devChNo : tagInfo.channelInfo.no;
                        WaveSettingDisp waveSettingDisp = new WaveSettingDisp(waveSetting, no, tagInfo.tagComment, tagInfo);
                        this.waveSettingDispList.Add(waveSettingDisp);
                    }
                }
            }
            this.waveSettingDisp = this.waveSettingDispList.Find(item => { return item.index == waveNo; });
            this.text = text;
            this.showChNo = showChNo;
            this.showChName = showChName;
            this.showValue = showValue;
            this.showTime = showTime;
            // Must follow InitializeComponent, which creates the named controls that SetMode
            // changes.
            this.SetMode(editMode);

            this.DataContext = this;
        }

        public MarkNoteSettingPanel(List<IDataProvider> providers, List<WaveSetting> waveSettingList, int waveNo, string text, bool showChNo, bool showChName, bool showValue, bool showTime)
        {
            InitializeComponent();
            this.waveSettingDispList = new List<WaveSettingDisp>();
            if (null != waveSettingList)
            {
                foreach (WaveSetting waveSetting in waveSettingList)
                {
                    TagInfo tagInfo = DataHelper.GetProviderTag(providers, waveSetting.monitorGroupNo, waveSetting.logicalChNo, waveSetting.tagID);
                    if (null != tagInfo)
                    {
                        int no = (tagInfo.devChNo > 0) ? tagInfo.devChNo : tagInfo.channelInfo.no;
                        WaveSettingDisp waveSettingDisp = new WaveSettingDisp(waveSetting, no, tagInfo.tagComment, tagInfo);
                        this.waveSettingDispList.Add(waveSettingDisp);
                    }
                }
            }
            this.waveSettingDisp = this.waveSettingDispList.Find(item => { return item.index == waveNo; });
            this.text = text;
            this.showChNo = showChNo;
            this.showChName = showChName;
            this.showValue = showValue;
            this.showTime = showTime;
            this.SetMode(editMode);

            this.DataContext = this;
        }

        /// <summary>
        /// Only Compact changes the layout: it swaps the full wave combo for the simple one, hides
        /// the channel-number and time boxes, and moves the value box to grid row 4. Normal leaves
        /// the layout as the XAML defines it.
        /// </summary>
        private void SetMode(MarkNoteEditMode mode)
        {
            if(mode == MarkNoteEditMode.Compact)
            {
                this.cbFullWaveSelect.Visibility = Visibility.Collapsed;
                this.cbSimpleWaveSelect.Visibility = Visibility.Visible;
                this.cbChannelNo.Visibility = Visibility.Collapsed;
                this.cbTime.Visibility = Visibility.Collapsed;
                Grid.SetRow(this.cbValue, 4);
            }
        }
    }
    /// <summary>
    /// One entry in a panel's wave list; its strings are fixed at construction.
    /// </summary>
    public class WaveSettingDisp
    {
        public short index                    { get; set; }
        public string chIndex                 { get; set; }
        public string chNo                    { get; set; }
        public string tagNo                   { get; set; }
        public string tagComment              { get; set; }

        /// <summary>
        /// Worked example with wave index 0, no 12, tag number T1 and comment abc: chIndex is "W01:
        /// ", chNo is "CH0012" unless ChannelNoConvertor is set, and tagComment is " : abc". In
        /// Compact mode the comparison and concatenation below use the tagComment parameter, not
        /// the property, giving "T1 : abc", or just the comment when it equals the tag number.
        /// </summary>
        public WaveSettingDisp(WaveSetting waveSetting, int no, string tagComment, TagInfo tagInfo)
        {
            this.index = waveSetting.index;
            this.chIndex = "W" + (waveSetting.index + 1).ToString("00") + ": ";
            if(null != TagInfoUtility.ChannelNoConvertor)
            {
                this.chNo = TagInfoUtility.ChannelNoConvertor(tagInfo);
            }
            else
            {
                this.chNo = "CH" + no.ToString("0000");
            }
            if (null != tagComment && tagComment.Length > 0)
            {
                this.tagComment = " : " + tagComment;
            }
            else
            {
                this.tagComment = "";
            }
            this.tagNo = tagInfo.tagNo;
            // In Compact mode an empty or null comment still yields "T1 : ".
            if(MarkNoteSettingPanel.editMode == MarkNoteEditMode.Compact)
            {
                if(tagNo == tagComment)
                {
                    this.tagComment = tagComment;
                }
                else
                {
                    this.tagComment = (tagNo + " : " + tagComment);
                }
            }
        }
    }
}
