/*
 * Edits math channel settings in a WPF grid: Setup fills the channel rows and constant rows from a
 * MathSetting, saves its JSON so IsModified can detect changes, and binds a MathCalculation to an
 * in-memory provider holding the measured tags followed by the math tags. The grid's toolbar
 * handlers copy one field from the first selected row to the other selected rows, or number TagNo
 * and TagComment in sequence from it. The expression button opens an editor built from the same
 * calculator and tag lists, so Setup must run before it is clicked. Static helpers build, parse
 * and check math setting strings, and convert objects to and from JSON with
 * DataContractJsonSerializer.
 */
using Microsoft.Win32;
using MelviRix.Data;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Log;
using MelviRix.Math;
using MelviRix.Message;
using MelviRix.Test.Base;
using CustomWindow;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelviRix.Test.Editor
{
    /// <summary>
    /// WMathChannelSettingPanel.xaml 的交互逻辑
    /// </summary>
    public partial class WMathChannelSettingPanel : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Measured channels set by Setup or SetMeasTags; the expression editor lists them before
        /// the math channels and shifts math channel indexes by their count.
        /// </summary>
        private List<TagInfo> measTags = null;
        /// <summary>
        /// Supplied by Setup and null until then; OnMathExpressionClicked takes its function list
        /// from it and passes it to the editor.
        /// </summary>
        private MathCalculation calculator = null;
        /// <summary>
        /// rawProvider holds only the measured tags; fullProvider is built from it with the math
        /// tags appended after them.
        /// </summary>
        private IDataProvider rawProvider = null, fullProvider = null;
        /// <summary>
        /// mathSetting is the live object IsModified serializes; originMathSetting is a copy read
        /// back from the JSON saved in Setup.
        /// </summary>
        private MathSetting mathSetting = null, originMathSetting = null;
        /// <summary>
        /// JSON of mathSetting as it stood when Setup ran; it is empty before Setup or if
        /// serialization failed.
        /// </summary>
        private string originMathSettingStr = "";

        /// <summary>
        /// Decimal-position choices 0 through 6, where each label is the text of its own value.
        /// </summary>
        public static List<NameValuePair<int>> DeciPosItems = new List<NameValuePair<int>>
        {
            new NameValuePair<int>("0", 0),
            new NameValuePair<int>("1", 1),
            new NameValuePair<int>("2", 2),
            new NameValuePair<int>("3", 3),
            new NameValuePair<int>("4", 4),
            new NameValuePair<int>("5", 5),
            new NameValuePair<int>("6", 6)
        };

        /// <summary>
        /// Alarm type choices with short values: 0 "None", 1 "H", 2 "L".
        /// </summary>
        public static List<NameValuePair<short>> AlarmTypeItems = new List<NameValuePair<short>>
        {
            new NameValuePair<short>("None", 0),
            new NameValuePair<short>("H", 1),
            new NameValuePair<short>("L", 2),
        };

        /// <summary>
        /// Static, so every constructor writes the same resource string into it again.
        /// </summary>
        public static string VaildNumType = Resource.IDS_DeciPos;

        public ObservableCollection<MathTagInfoSettingViewItem> ChannelViewItems { get; set; }
        public ObservableCollection<VariableViewItem> ConstViewItems { get; set; }
        public Action OKClickEvent = null;
        public Window Dialog = null;
        /// <summary>
        /// This property has no setter and always returns Visible.
        /// </summary>
        public Visibility BtnExpressionEditVisible { get { return Visibility.Visible; } }

        /// <summary>
        /// Defaults to false; a change runs OnIsSupportPredictChanged, which shows or collapses the
        /// predict column.
        /// </summary>
        public static readonly DependencyProperty IsSupportPredictProperty =
                         DependencyProperty.Register("IsSupportPredict", typeof(bool), typeof(WMathChannelSettingPanel),
                             new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsArrange,
                                 new PropertyChangedCallback(WMathChannelSettingPanel.OnIsSupportPredictChanged)));
        public bool IsSupportPredict
        {
            get { return (bool)GetValue(IsSupportPredictProperty); }
            set { SetValue(IsSupportPredictProperty, value); }
        }
        /// <summary>
        /// Ignores senders that are not this panel type, so only a real panel refreshes its predict
        /// column.
        /// </summary>
        private static void OnIsSupportPredictChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            WMathChannelSettingPanel p = d as WMathChannelSettingPanel;
            if (p != null)
            {
                p.UpdatePredictSupportStatus();
            }
        }

        /// <summary>
        /// DataContext is set last, after both collections exist, so XAML bindings to
        /// ChannelViewItems and ConstViewItems resolve to live collections.
        /// </summary>
        public WMathChannelSettingPanel()
        {
            InitializeComponent();

            ChannelViewItems = new ObservableCollection<MathTagInfoSettingViewItem>();
            ConstViewItems = new ObservableCollection<VariableViewItem>();

            VaildNumType = Resource.IDS_DeciPos;
            this.DataContext = this;
        }

        /// <summary>
        /// Clears only the rows; the calculator, the providers and the JSON snapshot from Setup are
        /// left as they are.
        /// </summary>
        public void Initialize()
        {
            ChannelViewItems.Clear();
            ConstViewItems.Clear();
        }

        /// <summary>
        /// Sets the grid's read-only state and the IsEnabled flag of each row with a change
        /// notification; the copy and increase tools also check IsReadOnly, so a disabled panel
        /// turns them off as well.
        /// </summary>
        public void EnablePanel(bool enable)
        {
            dgTestGroup.IsReadOnly = !enable;
            foreach (var item in ChannelViewItems)
            {
                item.IsEnabled = enable;
                item.Changed("IsEnabled");
            }
        }

        /// <summary>
        /// Clears the channel and constant rows and rebuilds them from mathSetting. It keeps a reference to
        /// mathSetting, which IsModified later serializes. The calculator is bound to a small
        /// in-memory provider made from the measured tags plus math channels.
        /// </summary>
        public void Setup(MathCalculation calculator, List<TagInfo> measTags, MathSetting mathSetting)
        {
            this.calculator = calculator;
            this.measTags = measTags;
            this.ChannelViewItems.Clear();
            this.ConstViewItems.Clear();
            foreach (var tag in mathSetting.Tags)
            {
                this.ChannelViewItems.Add(new MathTagInfoSettingViewItem(tag, true));
            }
            foreach (var value in mathSetting.Values)
            {
                this.ConstViewItems.Add(new VariableViewItem(value));
            }
            this.mathSetting = mathSetting;
            // The snapshot is taken before any edits so that IsModified has a baseline; the string
            // is then read back into a separate copy.
            WMathChannelSettingPanel.ObjectToJsonString(mathSetting, out originMathSettingStr);
            WMathChannelSettingPanel.JsonStringToObject(originMathSettingStr, out originMathSetting);

            MathConfig config = new MathConfig();
            config.TagList = mathSetting.Tags;
            // The arguments follow the order CreateFullDataProvider fills from OriginNo,
            // OriginTime, Interval, a data-count limit and a data-status flag.
            this.rawProvider = new MemDataProvider(measTags, 0, DateTime.Now, 1, 10, true, false);
            this.fullProvider = CreateFullDataProvider(this.rawProvider, config, 10);
            // The calculator reads data through fullProvider, which holds both measured and math
            // tags, but is given the raw provider's TagNum, and the math tags in fullProvider
            // start right after the raw tags.
            calculator.Setup(mathSetting.Tags, new DataProviderAccess(this.fullProvider),
                new TLOGCalculation(), new AlarmCalculator(), this.rawProvider.TagNum);
        }

        /// <summary>
        /// Serializes mathSetting again and compares the text with the snapshot, so only changes
        /// that reached the mathSetting objects count as modifications.
        /// </summary>
        public bool IsModified()
        {
            string curSettingString = "";
            WMathChannelSettingPanel.ObjectToJsonString(this.mathSetting, out curSettingString);
            return originMathSettingStr != curSettingString;
        }

        /// <summary>
        /// Only replaces the list the expression editor shows; the providers and calculator set up
        /// by Setup are not rebuilt.
        /// </summary>
        public void SetMeasTags(List<TagInfo> tags)
        {
            this.measTags = tags;
        }

        /// <summary>
        /// 生成测试的设定字符串
        /// </summary>
        public static string MakeMathSetting(List<TagConfig> tags, double predictTimeLen = 0.0)
        {
            MathConfig math = new MathConfig()
            {
                TagList = tags
            };
            foreach (var rTag in math.TagList)
            {
                ChannelPredictConfig config = ChannelPredictConfig.LoadConfigStr(rTag.predictConfig);
                if (config != null)
                {
                    config.PredictTimeLen = predictTimeLen;
                    rTag.predictConfig = config.MakeConfigStr();
                }
            }
            return math.SaveToJsonString((TagConfig tag) =>
            {
                return !string.IsNullOrEmpty(tag.expression) && !string.IsNullOrEmpty(tag.tagInfo.tagNo);
            });
        }

        /// <summary>
        /// 解析运算设定字符串
        /// </summary>
        /// <param name="mathSetting">运算设定字符串</param>
        /// <returns></returns>
        public static List<TagConfig> ParseMathSetting(string mathSetting)
        {
            MathConfig config = new MathConfig();
            config.LoadMathSetting(mathSetting);
            return config.TagList;
        }

        /// <summary>
        /// Builds the same pair of providers Setup uses, with a raw limit of 10000 instead of 10,
        /// sets up a MathCalculationEx, and checks every non-empty expression; it returns true with
        /// an empty message only if all of them are valid.
        /// </summary>
        public static bool CheckMath(List<TagInfo> measTags, List<TagConfig> mathTags, out string message)
        {
            MathConfig config = new MathConfig();
            config.TagList = mathTags;

            IDataProvider rawProvider = new MemDataProvider(measTags, 0, DateTime.Now, 1, 10000, true, false);
            IDataProvider fullProvider = CreateFullDataProvider(rawProvider, config, 10);

            MathCalculationEx calculator = new MathCalculationEx();
            calculator.Setup(mathTags, new DataProviderAccess(fullProvider),
                new TLOGCalculation(), new AlarmCalculator(), rawProvider.TagNum);

            // Holds 1-based tag numbers; for example, failures at tagInfo.index 0 and 2 give the
            // list "1, 3" in the message.
            List<int> indexs = new List<int>();
            string errStr = "";
            // errStr, hasConst and result are shared by every check and ignored afterwards; only
            // the pass or fail result is used.
            bool hasConst = false;
            object result = null;
            foreach (TagConfig tag in mathTags)
            {
                if (tag.expression.Length > 0)
                {
                    if (!calculator.ValidMathExpression(tag.expression, ref errStr, ref hasConst, ref result))
                    {
                        indexs.Add(tag.tagInfo.index + 1);
                    }
                }
            }

            bool ok = (indexs.Count == 0);
            if (!ok)
            {
                message = string.Format("运算通道设定页里面，第{0}运算的运算式错误，请检查后再试。",
                    string.Join(", ", indexs));
            }
            else
            {
                message = "";
            }
            return ok;
        }

        /// <summary>
        /// 返回包含运算的所有数据
        /// </summary>
        /// <returns></returns>
        private static IDataProvider CreateFullDataProvider(IDataProvider provider, MathConfig config, int maxDataNum)
        {
            List<TagInfo> tagInfos = new List<TagInfo>();

            // CH
            int chNum = 0;
            foreach (TagInfo tag in provider.Tags)
            {
                tagInfos.Add(tag.Clone() as TagInfo);
                ++chNum;
            }

            // MATH
            int index = 1;
            foreach (var tag in config.TagList)
            {
                if (tag.expression.Length > 0)
                {
                    TagInfo info = tag.tagInfo.Clone() as TagInfo;
                    info.index = (short)chNum;
                    info.devChNo = 0x40000000 + (index++);
                    // The channel number is kept equal to devChNo so both identify the math
                    // channel the same way.
                    info.channelInfo.no = info.devChNo;

                    tagInfos.Add(info);
                    ++chNum;
                }
            }

            // The data-status flag comes from the first raw channel; with no raw channels it
            // defaults to true.
            bool hasDataStatus = true;
            if (provider.Tags.Count > 0)
                hasDataStatus = provider.GetChannel(0).DataStatusExist;

            // The new provider keeps the raw provider's origin number, origin time and interval,
            // so the math tags line up with the measured data.
            return new MemDataProvider(tagInfos, provider.OriginNo, provider.OriginTime,
                provider.Interval, maxDataNum, hasDataStatus, false);
        }

        #region UI事件处理
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Handles the Delete command so that selected rows are reset instead of removed. Each row
        /// gets defaults based on its index; for example, index 4 becomes TagNo "A5" and comment
        /// "CHA005", with no expression, range -100 to 100, no alarms and 3 decimal places. Marking
        /// the event handled stops the grid's own delete.
        /// </summary>
        private void dgTestGroup_PreviewCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            DataGrid grid = (DataGrid)sender;
            if (e.Command == DataGrid.DeleteCommand)
            {
                for (int ii = 0; ii < grid.SelectedItems.Count; ii++)
                {
                    MathTagInfoSettingViewItem item = grid.SelectedItems[ii] as MathTagInfoSettingViewItem;
                    item.TagNo = string.Format("A{0}", item.TagInfo.index + 1);
                    item.TagComment = string.Format("CHA{0:D3}", item.TagInfo.index + 1);
                    item.MathExpression = "";
                    item.Unit = "";
                    item.Min = -100;
                    item.Max = 100;
                    item.TLogTime = 3600;
                    item.AlarmType01 = 0;
                    item.AlarmType02 = 0;
                    item.AlarmValue01 = 0;
                    item.AlarmValue02 = 0;
                    item.DecimalPoint = 3;
                    item.Changed("DecimalPoint");
                    item.Changed("Unit");
                    item.Changed("MathExpression");
                    item.Changed("TLogTime");
                    item.Changed("AlarmType01");
                    item.Changed("AlarmType02");
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Lists the measured tags first, then clones of the math rows with their indexes shifted
        /// past them; for example, with 8 measured tags, math index 0 becomes 8. The constants are
        /// passed as variables.
        /// </summary>
        private void OnMathExpressionClicked(object sender, RoutedEventArgs e)
        {
            MathTagInfoSettingViewItem item = (sender as Button).DataContext as MathTagInfoSettingViewItem;
            if (item != null)
            {
                List<TagInfo> channels = new List<TagInfo>();
                channels.AddRange(measTags);
                foreach (MathTagInfoSettingViewItem rItem in ChannelViewItems)
                {
                    TagInfo tInfo = rItem.TagInfo.Clone() as TagInfo;
                    tInfo.index += (short)(measTags.Count);
                    channels.Add(tInfo);
                }

                List<Variable> variables = new List<Variable>();
                foreach (VariableViewItem constVar in ConstViewItems)
                {
                    variables.Add(constVar.Value);
                }

                MathExpressionEditor panel = new MathExpressionEditor();
                List<IFunction> functions = calculator.MakeFunctionList();
                panel.Setup(calculator, channels, variables, functions, item.MathExpression);
                string title = Resource.IDS_CustomExpression + " " + item.No;
                // The validation callback shows the error and returns false when the expression
                // does not pass the editor's own check.
                CustomDialog dialog = new CustomDialog(Application.Current.MainWindow, title, true, panel, result =>
                {
                    string message = "";
                    bool ok = panel.ValidMathExpression(out message);
                    if (!ok)
                    {
                        MessageDialog.ShowError(Application.Current.MainWindow, String.Format(Resource.IDS_InvalidExpression, message));
                    }
                    return ok;
                })
                {
                    Width = 900,
                    Height = 550
                };

                // ShowDialog returns a nullable bool; the expression is written back only when it
                // is true.
                bool? isOk = dialog.ShowDialog();
                if (isOk.Value == true)
                {
                    item.MathExpression = panel.GetMathExpression();
                    item.Changed("MathExpression");
                }
            }
        }

        /// <summary>
        /// Commits the row being edited first, so the first selected row's pending edit is what
        /// gets copied. CommandParameter selects the field to copy from SelectedItems[0] to every
        /// other selected row.
        /// </summary>
        private void toolCopyClicked(object sender, RoutedEventArgs e)
        {
            if (!dgTestGroup.IsReadOnly)
            {
                dgTestGroup.CommitEdit(DataGridEditingUnit.Row, true);

                Button tool = sender as Button;
                if (dgTestGroup.SelectedItems.Count > 0)
                {
                    MathTagInfoSettingViewItem item = dgTestGroup.SelectedItems[0] as MathTagInfoSettingViewItem;
                    if (tool.CommandParameter.ToString() == "Unit")
                    {
                        for (int ii = 1; ii < dgTestGroup.SelectedItems.Count; ii++)
                        {
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[ii]).Unit = item.Unit;
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[ii]).Changed("Unit");
                        }
                    }
                    else if (tool.CommandParameter.ToString() == "DeciPos")
                    {
                        for (int ii = 1; ii < dgTestGroup.SelectedItems.Count; ii++)
                        {
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[ii]).DecimalPoint = item.DecimalPoint;
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[ii]).Changed("DecimalPoint");
                        }
                    }
                    else if (tool.CommandParameter.ToString() == "Max")
                    {
                        // Max, Min and the alarm values raise change notices under their display
                        // property names, such as MaxDisp and AlarmValueDisp01, not under the
                        // field just set.
                        for (int ii = 1; ii < dgTestGroup.SelectedItems.Count; ii++)
                        {
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[ii]).Max = item.Max;
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[ii]).Changed("MaxDisp");
                        }
                    }
                    else if (tool.CommandParameter.ToString() == "Min")
                    {
                        for (int ii = 1; ii < dgTestGroup.SelectedItems.Count; ii++)
                        {
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[ii]).Min = item.Min;
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[ii]).Changed("MinDisp");
                        }
                    }
                    else if (tool.CommandParameter.ToString() == "Math")
                    {
                        for (int ii = 1; ii < dgTestGroup.SelectedItems.Count; ii++)
                        {
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[ii]).MathExpression = item.MathExpression;
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[ii]).Changed("MathExpression");
                        }
                    }
                    else if (tool.CommandParameter.ToString() == "Predict")
                    {
                        for (int ii = 1; ii < dgTestGroup.SelectedItems.Count; ii++)
                        {
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[ii]).PredictConfig = item.PredictConfig;
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[ii]).Changed("PredictConfig");
                        }
                    }
                    else if (tool.CommandParameter.ToString() == "AlarmType01")
                    {
                        for (int ii = 1; ii < dgTestGroup.SelectedItems.Count; ii++)
                        {
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[ii]).AlarmType01 = item.AlarmType01;
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[ii]).Changed("AlarmType01");
                        }
                    }
                    else if (tool.CommandParameter.ToString() == "AlarmValue01")
                    {
                        for (int ii = 1; ii < dgTestGroup.SelectedItems.Count; ii++)
                        {
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[ii]).AlarmValue01 = item.AlarmValue01;
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[ii]).Changed("AlarmValueDisp01");
                        }
                    }
                    else if (tool.CommandParameter.ToString() == "AlarmType02")
                    {
                        for (int ii = 1; ii < dgTestGroup.SelectedItems.Count; ii++)
                        {
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[ii]).AlarmType02 = item.AlarmType02;
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[ii]).Changed("AlarmType02");
                        }
                    }
                    else if (tool.CommandParameter.ToString() == "AlarmValue02")
                    {
                        for (int ii = 1; ii < dgTestGroup.SelectedItems.Count; ii++)
                        {
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[ii]).AlarmValue02 = item.AlarmValue02;
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[ii]).Changed("AlarmValueDisp02");
                        }
                    }
                    else if (tool.CommandParameter.ToString() == "TLogTime")
                    {
                        for (int ii = 1; ii < dgTestGroup.SelectedItems.Count; ii++)
                        {
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[ii]).TLogTime = item.TLogTime;
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[ii]).Changed("TLogTime");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Splits the first selected row's value into a base and a number at its end, then gives
        /// each later selected row the next number. For example, "TAG07" yields "TAG08", "TAG09"
        /// and so on; TagNo is cut to 16 characters and TagComment to 32.
        /// </summary>
        private void toolIncreaseClicked(object sender, RoutedEventArgs e)
        {
            if (!dgTestGroup.IsReadOnly)
            {
                dgTestGroup.CommitEdit(DataGridEditingUnit.Row, true);

                Button tool = sender as Button;
                if (dgTestGroup.SelectedItems.Count > 0)
                {
                    MathTagInfoSettingViewItem item = dgTestGroup.SelectedItems[0] as MathTagInfoSettingViewItem;
                    if (tool.CommandParameter.ToString() == "TagNo")
                    {
                        string baseStr;
                        int digitNum, value;
                        ParseStringEndDigit(item.TagNo, out baseStr, out digitNum, out value);

                        int step = 1;
                        for (int ii = 1; ii < dgTestGroup.SelectedItems.Count; ii++)
                        {
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[ii]).TagNo
                                = MakeNameByPattern(baseStr, digitNum, value + (step++), 16);
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[ii]).Changed("TagNo");
                        }
                    }
                    else if (tool.CommandParameter.ToString() == "TagComment")
                    {
                        string baseStr;
                        int digitNum, value;
                        ParseStringEndDigit(item.TagComment, out baseStr, out digitNum, out value);

                        int step = 1;
                        for (int ii = 1; ii < dgTestGroup.SelectedItems.Count; ii++)
                        {
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[ii]).TagComment
                                = MakeNameByPattern(baseStr, digitNum, value + (step++), 32);
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[ii]).Changed("TagComment");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Grows a suffix from the right end as long as int.TryParse accepts it, keeping the last
        /// suffix that parsed. For example, "CH012" parses "2", "12" and "012", then stops at
        /// "H012", giving base "CH", digitNum 3 and value 12. With no digits at the end, the base
        /// is the whole string and both numbers are 0. Because TryParse allows a sign and spaces,
        /// "A-5" gives base "A" and value -5, and a run of digits too long for an int stops the
        /// parse early.
        /// </summary>
        public static void ParseStringEndDigit(string str, out string baseStr, out int digitNum, out int value)
        {
            baseStr = str;
            digitNum = 0; value = 0;

            for (int ii = 0; ii < str.Length; ii++)
            {
                string tempS = str.Substring(str.Length - ii - 1);
                int tmp;
                if (!int.TryParse(tempS, out tmp))
                {
                    break;
                }
                else
                {
                    digitNum = tempS.Length;
                    baseStr = str.Substring(0, str.Length - digitNum);
                    value = tmp;
                }
            }
        }
        /// <summary>
        /// The "D" format pads the number with zeros to at least digitNum digits: base "TAG", 2
        /// digits and number 8 give "TAG08", while 100 gives "TAG100"; a digitNum of 0 adds no
        /// padding.
        /// </summary>
        public string MakeNameByPattern(string baseName, int digitNum, int no, int length)
        {
            string strFormat = string.Format("D{0}", digitNum);
            string strEnd = no.ToString(strFormat);
            return CutString(baseName + strEnd, length);
        }

        /// <summary>
        /// Cuts the string to at most length characters from the start; shorter strings are
        /// returned as they are.
        /// </summary>
        protected static string CutString(string str, int length)
        {
            string result;
            if (str.Length > length)
            {
                result = str.Substring(0, length);
            }
            else
            {
                result = str;
            }
            return result;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Returns -1 when the item is not in ChannelViewItems.
        /// </summary>
        private int GetChannelIndex(MathTagInfoSettingViewItem item)
        {
            return ChannelViewItems.IndexOf(item);
        }
        #endregion 用户事件处理

        #region 两个数据的转换
        /// <summary>
        /// Serializes using the static type T; on an exception it logs the error, returns false and
        /// leaves jsonStr empty.
        /// </summary>
        public static bool ObjectToJsonString<T>(T data, out string jsonStr)
        {
            bool result = false;
            jsonStr = "";
            try
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
                using (MemoryStream ms = new MemoryStream())
                {
                    serializer.WriteObject(ms, data);
                    jsonStr = Encoding.UTF8.GetString(ms.ToArray());
                    result = true;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Error, string.Format(
                    "Error happened in ObjectToJsonString(). Detail:{0}", ex.Message));
            }
            return result;
        }
        /// <summary>
        /// data starts as a new T, so a failed parse hands back a default-constructed object
        /// instead of null and returns false after logging.
        /// </summary>
        public static bool JsonStringToObject<T>(string jsonStr, out T data) where T : new()
        {
            bool result = false;
            data = new T();
            try
            {
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(jsonStr)))
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
                    data = (T)serializer.ReadObject(ms);
                    result = true;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Error, string.Format(
                    "Error happened in JsonStringToObject(). Detail:{0}", ex.Message));
            }
            return result;
        }
        #endregion

        #region 预测
        /// <summary>
        /// Shows the dgcPredict column only while IsSupportPredict is true; otherwise the column is
        /// collapsed and takes no space.
        /// </summary>
        private void UpdatePredictSupportStatus()
        {
             dgcPredict.Visibility = IsSupportPredict ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        #endregion

        #region 通用委托
        public delegate void GetCursorEventHandler(out long cursorA, out long cursorB);
        #endregion
    }
}
