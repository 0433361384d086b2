/*
 * Lets the user edit one LVRT mark's parameters and choose the rated value that goes with them.
 * The panel is its own DataContext. Most bound properties are thin wrappers that read and write
 * fields of the private LVRTParam, so they raise no change events themselves, and any code that
 * replaces LVRTParam must raise them by name. Templates come from the static MarkTemplateManager:
 * the constructor preselects a matching one, choosing another loads its Param, and saving writes
 * the current values back under the selected ID. The host reads the results through GetLVRTParams.
 */
using MelviRix.Data.Core;
using MelviRix.Message;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.ComponentModel;
using DColor = System.Drawing.Color;
using WinForms = System.Windows.Forms;
using WpfColor = System.Windows.Media.Color;

namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>
    /// A named parameter set as returned by MarkTemplateManager; every setter raises
    /// PropertyChanged, so anything bound to these objects shows a rename made after saving.
    /// </summary>
    public class LVRTMarkTemplate : INotifyPropertyChanged
    {
        private int _id;
        private string _name;
        private MarkLVRTParam _param;
        public int ID
        {
            get { return _id; }
            set { _id = value; OnPropertyChanged("ID"); }
        }
        public string Name
        {
            get { return _name; }
            set { _name = value; OnPropertyChanged("Name"); }
        }
        public MarkLVRTParam Param
        {
            get { return _param; }
            set { _param = value; OnPropertyChanged("Param"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
    /// <summary>
    /// Interaction logic for MarkLVRTSettingPanel.xaml
    /// </summary>
    public partial class MarkLVRTSettingPanel : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Shared by all panels and read by DefaultLVRTParam and the constructor; while it is null
        /// no templates are loaded and the save button does nothing.
        /// </summary>
        public static ILVRTMarkTemplateManager MarkTemplateManager = null;
        public static int stcWaveNo = -1;
        private static MarkLVRTParam _defaultLVRTParam = new MarkLVRTParam();
        /// <summary>
        /// Resolved lazily: while the dropped, dropping and rising durations are all zero, each
        /// read asks the manager for templates and takes the first one's Param. Otherwise it builds
        /// the built-in set, with bands 105/95, 55/45 and 105/95, durations 1000, 20, 200, 30 and
        /// 2000 ms, and a blue fill at alpha 0x7F. A value assigned here with those three durations
        /// at zero is replaced on the next read.
        /// </summary>
        public static MarkLVRTParam DefaultLVRTParam
        {
            get
            {
                if (_defaultLVRTParam.droppedDurationMS == 0 &&
                    _defaultLVRTParam.droppingDurationMS == 0 &&
                    _defaultLVRTParam.risingDurationMS == 0)
                {
                    List<LVRTMarkTemplate> templateList = null;
                    if (null != MarkTemplateManager)
                    {
                        templateList = MarkTemplateManager.GetTemplates();
                    }
                    if (null != templateList && templateList.Count > 0)
                    {
                        _defaultLVRTParam = templateList.First().Param;
                    }
                    else
                    {
                        _defaultLVRTParam = new MarkLVRTParam
                        {
                            ceilingPercentageBeforeDrop = 105,
                            floorPercentageBeforeDrop = 95,
                            ceilingPercentageWhenDropped = 55,
                            floorPercentageWhenDropped = 45,
                            ceilingPercentageAfterRecover = 105,
                            floorPercentageAfterRecover = 95,
                            beforeDropDurationMS = 1000,
                            droppingDurationMS = 20,
                            droppedDurationMS = 200,
                            risingDurationMS = 30,
                            afterRecoverDurationMS = 2000,
                            fillRegion = true,
                            regionColor = new ColorValue(0x7F, 0x00, 0x00, 0xFF)
                        };
                    }
                    
                }
                return _defaultLVRTParam;
            }
            set { _defaultLVRTParam = value; }
        }

        public ImageSource SampleImage
        {
            // Expects the first merged dictionary of the application's resources to hold an
            // ImageBrush under this key; otherwise reading the property throws.
            get { return (Application.Current.Resources.MergedDictionaries[0]["lvrt_mark_area"] as ImageBrush).ImageSource; }
        }
        public List<WaveSettingDisp> waveSettingDispList               { get; set; }
        public WaveSettingDisp       waveSettingDisp                   { get; set; }
        public double    RatedValue                                    { get; set; }
        public double    CeilingPercentageBeforeDrop
        {
            get { return LVRTParam.ceilingPercentageBeforeDrop; }
            set { LVRTParam.ceilingPercentageBeforeDrop = value; }
        }
        public double    FloorPercentageBeforeDrop
        {
            get { return LVRTParam.floorPercentageBeforeDrop; }
            set { LVRTParam.floorPercentageBeforeDrop = value; }
        }
        public double    CeilingPercentageWhenDropped
        {
            get { return LVRTParam.ceilingPercentageWhenDropped; }
            set { LVRTParam.ceilingPercentageWhenDropped = value; }
        }
        public double    FloorPercentageWhenDropped
        {
            get { return LVRTParam.floorPercentageWhenDropped; }
            set { LVRTParam.floorPercentageWhenDropped = value; }
        }
        public double    CeilingPercentageAfterRecover
        {
            get { return LVRTParam.ceilingPercentageAfterRecover; }
            set { LVRTParam.ceilingPercentageAfterRecover = value; }
        }
        public double    FloorPercentageAfterRecover
        {
            get { return LVRTParam.floorPercentageAfterRecover; }
            set { LVRTParam.floorPercentageAfterRecover = value; }
        }
        public double    BeforeDropDurationMS
        {
            get { return LVRTParam.beforeDropDurationMS; }
            set { LVRTParam.beforeDropDurationMS = value; }
        }
        public double    DroppingDurationMS
        {
            get { return LVRTParam.droppingDurationMS; }
            set { LVRTParam.droppingDurationMS = value; }
        }
        public double    DroppedDurationMS
        {
            get { return LVRTParam.droppedDurationMS; }
            set { LVRTParam.droppedDurationMS = value; }
        }
        public double    RisingDurationMS
        {
            get { return LVRTParam.risingDurationMS; }
            set { LVRTParam.risingDurationMS = value; }
        }
        public double    AfterRecoverDurationMS
        {
            get { return LVRTParam.afterRecoverDurationMS; }
            set { LVRTParam.afterRecoverDurationMS = value; }
        }
        public bool      FillRegion
        {
            get { return LVRTParam.fillRegion; }
            set { LVRTParam.fillRegion = value; }
        }
        /// <summary>
        /// Always built fully opaque from the stored RGB; the stored alpha is shown separately
        /// through RegionColorOpacity, so the swatch shows the hue without its transparency.
        /// </summary>
        public Brush     RegionColorBrush
        {
            get { return new SolidColorBrush(new WpfColor { A = 0xFF, R = (byte)LVRTParam.regionColor.R, G = (byte)LVRTParam.regionColor.G, B = (byte)LVRTParam.regionColor.B }); }
        }
        /// <summary>
        /// Alpha as a double for the slider; the setter rounds to the nearest integer, e.g. 127.6
        /// is stored as 128.
        /// </summary>
        public double    RegionColorOpacity
        {
            get { return LVRTParam.regionColor.A; }
            set { LVRTParam.regionColor.A = (int)Math.Round(value); }
        }

        /// <summary>
        /// Stays null, with TemplateSelectIndex at 0, unless MarkTemplateManager was set when the
        /// panel was built; when set, the index is -1 if no template matches the given parameters.
        /// </summary>
        public List<LVRTMarkTemplate> TemplateList { get; private set; }
        public int TemplateSelectIndex { get; set; }
        public string TemplateSelectName { get; set; }

        /// <summary>
        /// Assigned only by the constructor and by template selection; the wrapper properties and
        /// the color button work on whatever it holds at the time.
        /// </summary>
        private MarkLVRTParam LVRTParam;
        private LVRTRatedValueGetter _LVRTRatedValueGetter = null;

        /// <summary>
        /// Lets the first wave selection change after construction pass without replacing the rated
        /// value the caller supplied.
        /// </summary>
        private bool isInit = true;
        /// <summary>
        /// Builds one display row per wave setting whose logical channel number matches a tag's
        /// channel number. Waves without a tag are dropped, and tagInfoList must be non-null
        /// whenever waveSettingList has entries. The row whose index equals waveNo becomes the
        /// selection, or null if there is none. Template matching runs before LVRTParam is stored,
        /// so it compares against the argument.
        /// </summary>
        public MarkLVRTSettingPanel(List<TagInfo> tagInfoList, List<WaveSetting> waveSettingList, int waveNo, double ratedValue, MarkLVRTParam LVRTParam, LVRTRatedValueGetter ratedValueGetter)
        {
            InitializeComponent();
            this.waveSettingDispList = new List<WaveSettingDisp>();
            if (null != waveSettingList)
            {
                foreach (WaveSetting waveSetting in waveSettingList )
                {
                    TagInfo tag = tagInfoList.Find(item => { return item.channelInfo.no == waveSetting.logicalChNo; });
                    if (null != tag)
                    {
                        // Prefers the device channel number when it is positive: devChNo 0 with
                        // channel 12 gives 12, while devChNo 3 gives 3.
                        int no = (tag.devChNo > 0) ? tag.devChNo : tag.channelInfo.no;
                        WaveSettingDisp waveSettingDisp = new WaveSettingDisp(waveSetting, no, tag.tagComment, tag);
                        this.waveSettingDispList.Add(waveSettingDisp);
                    }
                }
            }
            this.waveSettingDisp = this.waveSettingDispList.Find(item => { return item.index == waveNo; });
            if (null != MarkTemplateManager)
            {
                this.TemplateList = MarkTemplateManager.GetTemplates();
                // GetMatchTemplateIndex reads this.TemplateList, so the list must already be
                // assigned, as it is on the line above.
                this.TemplateSelectIndex = GetMatchTemplateIndex(this.TemplateList, LVRTParam);
            }
            this.RatedValue = ratedValue;
            this.LVRTParam = LVRTParam;
            this._LVRTRatedValueGetter = ratedValueGetter;
            this.DataContext = this;
        }
        /// <summary>
        /// How the host collects the result: the rated value as shown, and the parameter object the
        /// panel holds now, which may be a template's Param after a selection.
        /// </summary>
        public void GetLVRTParams(out double ratedValue, out MarkLVRTParam param)
        {
            ratedValue = this.RatedValue;
            param      = this.LVRTParam;
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            if (null != PropertyChanged)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// Falls back to 100 when there is no getter, no selected wave, or the getter returns
        /// false; the reset after a false return discards whatever the getter wrote to its out
        /// value. The result is rounded to four decimals (230.123456 becomes 230.1235) and
        /// announced by hand, since RatedValue does not notify.
        /// </summary>
        private void BtnUpdateRatedValue_Click(object sender, RoutedEventArgs e)
        {
            double ratedValue = 100;
            if (this._LVRTRatedValueGetter == null || waveSettingDisp == null || !this._LVRTRatedValueGetter(waveSettingDisp.tagNo, out ratedValue)) { ratedValue = 100; }
            this.RatedValue = Math.Round(ratedValue, 4);
            OnPropertyChanged("RatedValue");
        }

        /// <summary>
        /// Static, so custom colors picked in one color dialog are offered again by later dialogs
        /// in any panel for the rest of the process.
        /// </summary>
        static int[] customColors = null;
        /// <summary>
        /// Runs only with an in-range selection and a manager. The local entry's Name and Param are
        /// updated whether or not the manager reports success; only the message shown depends on
        /// that result.
        /// </summary>
        private void BtnSaveTemplate_Click(object sender, RoutedEventArgs e)
        {
            if (this.TemplateSelectIndex >= 0 &&
                null != this.TemplateList && this.TemplateSelectIndex < this.TemplateList.Count && null != MarkTemplateManager)
            {
                bool ret = MarkTemplateManager.SaveTemplate(this.TemplateList[this.TemplateSelectIndex].ID, this.TemplateSelectName, this.LVRTParam);

                this.TemplateList[this.TemplateSelectIndex].Name = this.TemplateSelectName;
                this.TemplateList[this.TemplateSelectIndex].Param = this.LVRTParam;

                if (ret)
                {
                    MessageDialog.ShowMessage(Application.Current.MainWindow, "保存成功");
                }
                else
                {
                    MessageDialog.ShowError(Application.Current.MainWindow, "保存失败！");
                }
                OnPropertyChanged("TemplateList");
            }
        }

        private void BtnRegionColor_Click(object sender, RoutedEventArgs e)
        {
            WinForms.ColorDialog colorDialog = new WinForms.ColorDialog();
            //在创建ColorDialog后立刻获取个性化的颜色值，可以保存用户自定义的颜色
            RestoreCustomColors(colorDialog);
            // ConvertColor keeps the stored alpha; DColor.FromArgb throws if any stored component
            // lies outside 0 to 255.
            colorDialog.Color = ConvertColor(LVRTParam.regionColor);
            if (WinForms.DialogResult.OK == colorDialog.ShowDialog())
            {
                //关闭后立刻记录下个性化的颜色值
                StoreCustomColors(colorDialog);
                // Only RGB comes from the dialog, which has no alpha; the existing alpha is
                // carried over so the opacity value survives a color change.
                LVRTParam.regionColor = new ColorValue(LVRTParam.regionColor.A, colorDialog.Color.R, colorDialog.Color.G, colorDialog.Color.B);
                OnPropertyChanged("RegionColorBrush");
            }
        }

        //定义一个函数用来保存颜色
        void StoreCustomColors(WinForms.ColorDialog dlg)
        {
            customColors = dlg.CustomColors;
        }
        //定义一个函数来恢复颜色
        void RestoreCustomColors(WinForms.ColorDialog dlg)
        {
            if (null != customColors)
            {
                dlg.CustomColors = customColors;
            }
        }
        private DColor ConvertColor(ColorValue c)
        {
            return DColor.FromArgb(c.A, c.R, c.G, c.B);
        }

        private void SliderOpacity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
        }

        /// <summary>
        /// Loads the selected template's Param and name, then raises a change for every wrapper
        /// property, because they do not notify on their own; without this the fields would keep
        /// showing the previous values.
        /// </summary>
        private void CBTemplate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if(this.TemplateSelectIndex >= 0 && 
               this.TemplateSelectIndex < this.TemplateList.Count)
            {
                this.LVRTParam = this.TemplateList[this.TemplateSelectIndex].Param;
                this.TemplateSelectName = this.TemplateList[this.TemplateSelectIndex].Name;
                OnPropertyChanged("CeilingPercentageBeforeDrop");
                OnPropertyChanged("FloorPercentageBeforeDrop");
                OnPropertyChanged("CeilingPercentageWhenDropped");
                OnPropertyChanged("FloorPercentageWhenDropped");
                OnPropertyChanged("CeilingPercentageAfterRecover");
                OnPropertyChanged("FloorPercentageAfterRecover");
                OnPropertyChanged("BeforeDropDurationMS");
                OnPropertyChanged("DroppingDurationMS");
                OnPropertyChanged("DroppedDurationMS");
                OnPropertyChanged("RisingDurationMS");
                OnPropertyChanged("AfterRecoverDurationMS");
                OnPropertyChanged("FillRegion");
                OnPropertyChanged("RegionColorBrush");
                OnPropertyChanged("RegionColorOpacity");
                OnPropertyChanged("TemplateSelectName");
            }
        }

        /// <summary>
        /// Returns the position of the first template whose Param is == to param, or -1 when none
        /// matches or the list is empty.
        /// </summary>
        private int GetMatchTemplateIndex(List<LVRTMarkTemplate> templateList, MarkLVRTParam param)
        {
            int index = -1;
            for(int i = 0; i < templateList.Count;i++)
            {
                if(this.TemplateList[i].Param == param)
                {
                    index = i;
                    break;
                }
            }
            return index;
        }

        /// <summary>
        /// Every wave change after the first re-fetches the rated value for waveSettingDisp's tag
        /// number.
        /// </summary>
        private void CBWave_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.isInit == false)
            {
                BtnUpdateRatedValue_Click(this, null);
            }
            else
            {
                this.isInit = false;
            }
        }
    }
}
