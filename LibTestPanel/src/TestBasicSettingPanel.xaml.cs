/*
 * A WPF panel that shows and edits a test's basic settings: name, times, owner, tester, confirmor,
 * comment, sampling interval, trigger oscilloscope device and predict time. The constructor fills
 * the interval combo box and trims it together with intervalList, so a combo index always maps to
 * the same list index. Setup must run before Finish. It stores the server model, setting and mode,
 * builds the device list, copies the setting into the controls and sets which controls are
 * enabled. Finish writes the controls back into that same setting object, and two dependency
 * properties show or hide the predict and trigger rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Interaction logic for TestBasicSettingPanel.xaml
    /// </summary>
    public partial class TestBasicSettingPanel : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Set by Setup and read by ConvertDataToFrame for the user list, so the panel needs Setup
        /// before any data is shown.
        /// </summary>
        private IServerDataModel serverDataModel;

        private TestSetting setting;

        private WorkPanelMode panelMode;

        /// <summary>
        /// Interval values in seconds, kept parallel to the comboboxInterval items, e.g. "0.1 ms"
        /// is 0.0001 and "1 min" is 60.
        /// </summary>
        protected List<double> intervalList = new List<double> { 0.0001, 0.0005, 0.001, 0.005, 0.01, 0.05, 0.1, 0.2, 0.5, 1,  2, 5, 10, 20, 30, 60, 120, 300, 600 };

        /// <summary>
        /// Copies of the server users without the all-users entry, shared by both user combo boxes;
        /// their SelectedIndex is used directly as an index into this list.
        /// </summary>
        private ObservableCollection<User> userList = new System.Collections.ObjectModel.ObservableCollection<User>();

        /// <summary>
        /// Index 0 is always a blank placeholder with ID -1, so comboDevice index 0 means no
        /// device.
        /// </summary>
        private ObservableCollection<DeviceSetting> deviceSettings = new System.Collections.ObjectModel.ObservableCollection<DeviceSetting>();

        /// <summary>
        /// The chosen trigger device, or null when the placeholder or nothing is selected.
        /// </summary>
        public DeviceSetting DevSetting { get; private set; }

        public static readonly DependencyProperty IsSupportPredictProperty = DependencyProperty.Register(
            "IsSupportPredict", typeof(bool), typeof(TestBasicSettingPanel),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsArrange, new PropertyChangedCallback(OnIsSupportPredictChanged)));
        public bool IsSupportPredict
        {
            set { SetValue(IsSupportPredictProperty, value); }
            get { return (bool)GetValue(IsSupportPredictProperty); }
        }

        /// <summary>
        /// WPF calls this only when the value actually changes, so the default false does not
        /// trigger it.
        /// </summary>
        private static void OnIsSupportPredictChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TestBasicSettingPanel panel = d as TestBasicSettingPanel;
            if (panel != null)
            {
                panel.UpdatePredictSupportStatus();
            }
        }

        /// <summary>
        /// Defaults to true, so the trigger rows start in their shown state unless a caller sets
        /// false.
        /// </summary>
        public static readonly DependencyProperty ShowTriggerSettingProperty = DependencyProperty.Register(
            "ShowTriggerSetting", typeof(bool), typeof(TestBasicSettingPanel),
                new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsArrange, new PropertyChangedCallback(OnShowTriggerSettingChanged)));
        public bool ShowTriggerSetting
        {
            set { SetValue(ShowTriggerSettingProperty, value); }
            get { return (bool)GetValue(ShowTriggerSettingProperty); }
        }

        private static void OnShowTriggerSettingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TestBasicSettingPanel panel = d as TestBasicSettingPanel;
            if (panel != null)
            {
                panel.UpdateShowTriggerSettingStatus();
            }
        }

        public TriggerSetting Trigger { get; set; } = new TriggerSetting();

        public TestBasicSettingPanel()
        {
            InitializeComponent();

            //time interval combo box data
            string unitms = Resource.IDS_MSecond;
            string unit = Resource.IDS_Second;
            string unitmin = Resource.IDS_Minute;
            comoboxInterval.Items.Add("0.1 " + unitms);
            comoboxInterval.Items.Add("0.5 " + unitms);
            comoboxInterval.Items.Add("1 " + unitms);
            comoboxInterval.Items.Add("5 " + unitms);
            comoboxInterval.Items.Add("10 " + unitms);
            comoboxInterval.Items.Add("50 " + unitms);
            comoboxInterval.Items.Add("100 " + unitms);
            comoboxInterval.Items.Add("200 " + unitms);
            comoboxInterval.Items.Add("500 " + unitms);
            comoboxInterval.Items.Add("1 " + unit);
            comoboxInterval.Items.Add("2 " + unit);
            comoboxInterval.Items.Add("5 " + unit);
            comoboxInterval.Items.Add("10 " + unit);
            comoboxInterval.Items.Add("20 " + unit);
            comoboxInterval.Items.Add("30 " + unit);
            comoboxInterval.Items.Add("1 " + unitmin);
            comoboxInterval.Items.Add("2 " + unitmin);
            comoboxInterval.Items.Add("5 " + unitmin);
            comoboxInterval.Items.Add("10 " + unitmin);

            // A missing or non-integer HighSpeedMode setting leaves the mode at 0.
            int highSpeedMode = 0;
            int outvalue;
            if (int.TryParse(ConfigurationManager.AppSettings["HighSpeedMode"], out outvalue))
            {
                highSpeedMode = outvalue;
            }

            // Mode 0 drops the six fastest entries, so the first option is 100 ms (0.1); any other
            // value drops two, so the first is 1 ms (0.001).
            int removeCount = highSpeedMode == 0 ? 6 : 2;
            // The same count is removed from the front of both lists so combo indexes stay aligned
            // with intervalList.
            this.intervalList.RemoveRange(0, removeCount);
            for (int i = 0; i < removeCount; i++)
            {
                this.comoboxInterval.Items.RemoveAt(0);
            }
        }


        public void Setup(IServerDataModel serverDataModel, TestSetting setting, WorkPanelMode panelMode,
            bool showHighSpeedDev = false, ObservableCollection<TestParamItem> paramSource = null)
        {
            this.serverDataModel = serverDataModel;
            this.setting = setting;
            this.panelMode = panelMode;
            ObservableCollection<DeviceSetting> devs = new ObservableCollection<DeviceSetting>();
            // Placeholder at index 0 lets the user choose no device; comboDevice_SelectionChanged
            // maps it to null.
            devs.Add(new DeviceSetting() { ID = -1, Name = " " });
            foreach (DeviceSetting dev in serverDataModel.OsciloscopeDeviceList)
            {
                // int.Parse throws if a device's DeviceType is not a number.
                if (DeviceHelper.IsTriggerOscilloscopeDevice(int.Parse(dev.DeviceType)))
                {
                    devs.Add(dev);
                }
            }

            // Replaced before ConvertDataToFrame binds comboDevice to it.
            deviceSettings = devs;

            if (paramSource != null)
            {
                paramGrid.ItemsSource = paramSource;
                // An empty parameter source hides the grid, and the label below follows the grid.
                paramGrid.Visibility = paramSource.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                paramGrid.Visibility = Visibility.Collapsed;
            }

            lbTestParam.Visibility = paramGrid.Visibility;

            ConvertDataToFrame();

            gbHighSpeedDev.Visibility = showHighSpeedDev ? Visibility.Visible : Visibility.Collapsed;


            SetFrameEnable();
            // The panel is its own binding source.
            this.DataContext = this;
        }
       
        /// <summary>
        /// Writes the edited values back into the setting passed to Setup.
        /// </summary>
        public void Finish()
        {
            ConvertFrameToData();
        }

        public void SetCommentLabel(string label)
        {
            this.label15.Content = label;
        }

        public double GetPredictTimeLenSetting()
        {
            return spPredict.GetPredictTimeSetting();
        }

        private void ConvertDataToFrame()
        {
            tbTestName.Text = setting.Name;
            // DateTime.MinValue marks an unset time and is shown as an empty box.
            tbStartTime.Text = setting.StartTime != DateTime.MinValue ? setting.StartTime.ToString() : string.Empty;
            tbEndTime.Text = setting.EndTime != DateTime.MinValue ? setting.EndTime.ToString() : string.Empty;
            tbCreateTime.Text = setting.CreateTime.ToString("yyyy/MM/dd HH:mm:ss");
            tbComment.Text = setting.Comment;

            // Owner name is looked up by ID; with no match the box gets null.
            tbOwner.Text = serverDataModel.UserList.Where((user) => { return user.ID == setting.OwnerID; }).Select((user) => { return user.Name; }).FirstOrDefault();

            userList.Clear();
            foreach (User user in serverDataModel.UserList)
            {
                userList.Add(new User() { ID = user.ID, Name = user.Name });
            }

            // If no all-users entry exists, FirstOrDefault yields null and nothing is removed.
            userList.Remove(userList.Where((u) => u.ID == User.AllUserID).FirstOrDefault());

            cbTester.ItemsSource = userList;
            cbConfirmor.ItemsSource = userList;

            // Reset first so a tester or confirmor name with no match leaves the box empty; the
            // loops below pick the first user with an equal name.
            cbTester.SelectedIndex = -1;
            cbConfirmor.SelectedIndex = -1;

            for (int i = 0; i < userList.Count; i++)
            {
                if (userList[i].Name == setting.Tester)
                {
                    cbTester.SelectedIndex = i;
                    break;
                }
            }

            for (int i = 0; i < userList.Count; i++)
            {
                if (userList[i].Name == setting.Confirmor)
                {
                    cbConfirmor.SelectedIndex = i;
                    break;
                }
            }

            // Picks the interval nearest to the stored one; the strict < keeps the earlier entry
            // on a tie. E.g. 0.7 s gives diffs 0.2 to 0.5 and 0.3 to 1, so 0.5 is chosen. A value
            // more than 10000 away from every entry leaves index 0.
            double minDiff = 10000;
            int minNum = 0;
            for (int i = 0; i < intervalList.Count; i++)
            {
                if (System.Math.Abs(intervalList[i] - setting.Interval) < minDiff)
                {
                    minDiff = System.Math.Abs(intervalList[i] - setting.Interval);
                    minNum = i;
                }
            }

            comoboxInterval.SelectedIndex = minNum;

            comboDevice.ItemsSource = deviceSettings;

            List<long> devIds = setting.GetDeviceIdList();
            if (devIds != null && devIds.Count > 0)
            {
                // Takes the first device in list order whose ID appears in the setting's ID list.
                // Setting SelectedIndex raises comboDevice_SelectionChanged, and DevSetting is
                // then set again directly.
                DeviceSetting setDev = deviceSettings.FirstOrDefault((dev) => { return devIds.Contains(dev.ID); });
                if (setDev != null)
                {
                    int index = deviceSettings.IndexOf(setDev);
                    comboDevice.SelectedIndex = index;
                }
                else
                {
                    // No listed device is available, so the placeholder is shown and DevSetting
                    // becomes null.
                    comboDevice.SelectedIndex = 0;
                }

                DevSetting = setDev;
            }

            double predictTimeLenSetting = 0;
            setting.GetPredictTimeLengthSetting(out predictTimeLenSetting);
            // Math.Round uses banker's rounding, so 2.5 becomes 2 and 3.5 becomes 4.
            int predictTimeLen = (int)System.Math.Round(predictTimeLenSetting);
            this.spPredict.Setup(predictTimeLen);
        }

        private void ConvertFrameToData()
        {
            setting.Name = tbTestName.Text;
            // Tester and confirmor are only overwritten when a user is selected; otherwise the
            // stored names stay.
            if (cbTester.SelectedIndex != -1)
            {
                setting.Tester = userList[cbTester.SelectedIndex].Name;
            }

            if (cbConfirmor.SelectedIndex != -1)
            {
                setting.Confirmor = userList[cbConfirmor.SelectedIndex].Name;
            }

            // Owner ID is found again by the displayed name. With no match, FirstOrDefault gives
            // the default value of the ID type.
            setting.OwnerID = userList.Where((user) => user.Name == tbOwner.Text).Select((user) => user.ID).FirstOrDefault();
            setting.Comment = tbComment.Text;
            // Relies on the index alignment between comboboxInterval and intervalList set up in
            // the constructor.
            setting.Interval = intervalList[comoboxInterval.SelectedIndex];

            int predictTimeLenSetting = this.spPredict.GetPredictTimeSetting();
            setting.UpdatePredictTimeLengthSetting(predictTimeLenSetting);
        }

        /// <summary>
        /// Called with true when the sanitized name is non-empty.
        /// </summary>
        public ValidChangedEventHandler TestNameValidChangedEvent;

        private void tbTestName_TextChanged(object sender, TextChangedEventArgs e)
        {
            string validName = FileHelper.GetSafeFilename(tbTestName.Text);
            if (validName != this.tbTestName.Text)
            {
                int oldSelectionStart = this.tbTestName.SelectionStart;
                // The replacement is deferred to ContextIdle so the text is not changed inside its
                // own TextChanged. The later change runs this handler again on the sanitized text,
                // and the caret is put back at its old offset.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.tbTestName.Text = validName;
                    this.tbTestName.SelectionStart = oldSelectionStart;
                }), System.Windows.Threading.DispatcherPriority.ContextIdle, null);
            }

            if (TestNameValidChangedEvent != null)
            {
                // Validity comes from the sanitized name, even before the deferred replacement has
                // run.
                TestNameValidChangedEvent(validName.Length > 0);
            }
        }

        private void SetFrameEnable()
        {
            // In Create and Edit modes, the confirmor is editable only once the test is finished,
            // and the name only while it is not. In other modes both stay disabled.
            this.cbConfirmor.IsEnabled = (panelMode == WorkPanelMode.Create || panelMode == WorkPanelMode.Edit) && TestRunnerStatusHelper.IsTestFinished(setting.Status);
            bool isEditMode = (panelMode == WorkPanelMode.Create || panelMode == WorkPanelMode.Edit) && !TestRunnerStatusHelper.IsTestFinished(setting.Status);
            this.tbTestName.IsEnabled = isEditMode;
        }

        private void comboDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 0 is the placeholder and -1 means no selection; both give a null DevSetting.
            if (comboDevice.SelectedIndex > 0)
            {
                this.DevSetting = deviceSettings[comboDevice.SelectedIndex];
            }
            else
            {
                this.DevSetting = null;
            }
        }

        /// <summary>
        /// 更新预测支持状态
        /// </summary>
        private void UpdatePredictSupportStatus()
        {
            labelPredict.Visibility = this.IsSupportPredict ? Visibility.Visible : Visibility.Collapsed;
            spPredict.Visibility = this.IsSupportPredict ? Visibility.Visible : Visibility.Collapsed;

        }

        /// <summary>
        /// 更新是否显示触发设定
        /// </summary>
        private void UpdateShowTriggerSettingStatus()
        {
            // The group box shrinks from 103 to 45, and the two trigger rows collapse from 29 px
            // to zero height.
            this.gbHighSpeedDev.Height = this.ShowTriggerSetting ? 103 : 45;
            this.triggerRow1.Height = this.ShowTriggerSetting ? new GridLength(29, GridUnitType.Pixel) : new GridLength(0, GridUnitType.Pixel);
            this.triggerRow2.Height = this.ShowTriggerSetting ? new GridLength(29, GridUnitType.Pixel) : new GridLength(0, GridUnitType.Pixel);
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 属性变更通知
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            // Raises PropertyChanged for the given name; nothing happens when no handler is
            // attached.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            }
        }
    }
}
