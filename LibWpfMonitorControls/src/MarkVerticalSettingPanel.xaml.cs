/*
 * Backs the settings panel for vertical marks: the mark text, a show-difference flag and a list of
 * waves to attach it to, all bound to the panel itself. The two constructors build the list the
 * same way and differ only in tag lookup: by tag list alone, or through data providers that also
 * take the wave's monitor group number. Waves with no matching tag are left out.
 */
using MelviRix.Data.Core;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>
    /// MarkVerticalSettingPanel.xaml 的交互逻辑
    /// </summary>
    public partial class MarkVerticalSettingPanel : UserControl
    {
        public static int stcWaveNo = -1;

        public string                     text                { get; set; }
        public bool                       showDiffInfo        { get; set; }
        public List<WaveSettingDisp>      waveSettingDispList { get; set; }
        public WaveSettingDisp            waveSettingDisp     { get; set; }

        /// <summary>
        /// Each row's labels depend on MarkNoteSettingPanel.editMode at the time of this call,
        /// since WaveSettingDisp reads it.
        /// </summary>
        public MarkVerticalSettingPanel(List<TagInfo> tagInfoList, List<WaveSetting> waveSettingList, int waveNo, string text, bool showDiffInfo)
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
                        // Uses the device channel number when it is positive, otherwise the
                        // logical channel number.
                        int no = (tagInfo.devChNo > 0) ? tagInfo.devChNo : tagInfo.channelInfo.no;
                        WaveSettingDisp waveSettingDisp = new WaveSettingDisp(waveSetting, no, tagInfo.tagComment, tagInfo);
                        this.waveSettingDispList.Add(waveSettingDisp);
                    }
                }
            }
            // Null when no remaining row has index waveNo, for example when that wave's tag was
            // not found.
            this.waveSettingDisp = this.waveSettingDispList.Find(item => { return item.index == waveNo; });
            this.text = text;
            this.showDiffInfo = showDiffInfo;

            this.DataContext = this;
        }
        public MarkVerticalSettingPanel(List<IDataProvider> providers, List<WaveSetting> waveSettingList, int waveNo, string text, bool showDiffInfo)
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
            // Same fallback as above: null when the wave at waveNo was dropped for lack of a tag.
            this.waveSettingDisp = this.waveSettingDispList.Find(item => { return item.index == waveNo; });
            this.text = text;
            this.showDiffInfo = showDiffInfo;

            this.DataContext = this;
        }
    }
}
