/*
 * Gives manual control of an AC electronic load with phase selection: construction reads current,
 * resistance, power and work mode from phase PH1 only, On and Off switch the load input with no
 * phase argument, and Apply writes the chosen mode and its one value to PhaseSelection.PH123. The
 * values shown therefore come from PH1 while the values sent go to PH123. Device calls report
 * success as a bool, failures open an error dialog over the main window, and the plain
 * auto-properties reach the view only through the explicit OnPropertyChanged calls.
 */
using MelviRix.DriverEx;
using MelviRix.Message;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelviRix.Data.Core;

namespace MelviRix.Test.Panel.DevControlPanel
{
    /// <summary>
    /// DevTACLoadControlPanel.xaml 的交互逻辑
    /// </summary>
    public partial class DevTACLoadControlPanel : DevControlPanelBase
    {
        /// <summary>
        /// 交流电子负载设备
        /// </summary>
        private IDevTACLoad _devTACLoad;

        /// <summary>
        /// 选择的负载工作模式
        /// </summary>
        public LoadModeItem SelLoadMode { get; set; }

        /// <summary>
        /// 当前设置电流
        /// </summary>
        public double CurrentSet { get; set; }

        /// <summary>
        /// 当前设置电阻
        /// </summary>
        public double ResistanceSet { get; set; }

        /// <summary>
        /// 当前设置功率
        /// </summary>
        public double PowerSet { get; set; }

        /// <summary>
        /// 负载工作模式列表
        /// </summary>
        public List<LoadModeItem> LoadModeList { get; private set; } = new List<LoadModeItem>()
        {
            new LoadModeItem(){ Mode = ACLoadWorkMode.CurrentMode, Label = "定电流" },
            new LoadModeItem(){ Mode = ACLoadWorkMode.ResistanceMode, Label = "定电阻" },
            new LoadModeItem(){ Mode = ACLoadWorkMode.PowerMode, Label = "定功率" }
        };

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="devTACLoad"></param>
        public DevTACLoadControlPanel(IDevTACLoad devTACLoad)
        {
            InitializeComponent();
            _devTACLoad = devTACLoad;
            DataContext = this;
            // The device is queried here, so it must be non-null when the panel is built.
            InitOutputParams();
        }

        public override void UpdateData(object sender, IDataProvider dataProvider)
        {
            base.UpdateData(sender, dataProvider);
        }

        /// <summary>
        /// 初始化输出参数
        /// </summary>
        private void InitOutputParams()
        {
            // Each read targets PH1 only; a failed read leaves that property at its default of 0.
            double current;
            if (_devTACLoad.GetACLoadCurrent(PhaseSelection.PH1, out current))
            {
                CurrentSet = current;
            }

            double resistance;
            if (_devTACLoad.GetACLoadResistance(PhaseSelection.PH1, out resistance))
            {
                ResistanceSet = resistance;
            }

            double power;
            if (_devTACLoad.GetACLoadPower(PhaseSelection.PH1, out power))
            {
                PowerSet = power;
            }

            ACLoadWorkMode loadWorkMode;
            if (_devTACLoad.GetACLoadWorkMode(PhaseSelection.PH1, out loadWorkMode))
            {
                // FirstOrDefault returns null when the reported mode is not one of the three
                // listed, and SelLoadMode then stays null just as when the read fails, so Apply
                // shows the no-valid-mode error until the user picks one.
                SelLoadMode = LoadModeList.FirstOrDefault(x => x.Mode == loadWorkMode);
            }

            // The strings must match the property names exactly, since these calls are all that
            // tell the view the values above changed.
            OnPropertyChanged("CurrentSet");
            OnPropertyChanged("ResistanceSet");
            OnPropertyChanged("PowerSet");
            OnPropertyChanged("SelLoadMode");
        }

        /// <summary>
        /// 打开负载输入
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonOn_Click(object sender, RoutedEventArgs e)
        {
            // Status takes no phase argument, unlike every other load call in this panel.
            if (!_devTACLoad.SetACLoadStatus(StatusMode.On))
            {
                MessageDialog.ShowError(Application.Current.MainWindow, "设置失败!");
            }
        }

        /// <summary>
        /// 关闭负载输入
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonOff_Click(object sender, RoutedEventArgs e)
        {
            if (!_devTACLoad.SetACLoadStatus(StatusMode.Off))
            {
                MessageDialog.ShowError(Application.Current.MainWindow, "设置失败!");
            }
        }

        /// <summary>
        /// 应用设置的工作模式及参数
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonApply_Click(object sender, RoutedEventArgs e)
        {
            if (SelLoadMode != null)
            {
                // Mode and value go to PH123, not only the PH1 that was read, so applying copies
                // the shown values to that whole selection. `&=` does not short-circuit, so the
                // value is still written after a failed mode change and one combined error is
                // shown.
                bool ret = _devTACLoad.SetACLoadWorkMode(PhaseSelection.PH123, SelLoadMode.Mode);
                // Only the value of the chosen mode is sent; the other two fields are not written.
                switch (SelLoadMode.Mode)
                {
                    case ACLoadWorkMode.CurrentMode:
                        ret &= _devTACLoad.SetACLoadCurrent(PhaseSelection.PH123, CurrentSet);
                        break;
                    case ACLoadWorkMode.ResistanceMode:
                        ret &= _devTACLoad.SetACLoadResistance(PhaseSelection.PH123, ResistanceSet);
                        break;
                    case ACLoadWorkMode.PowerMode:
                        ret &= _devTACLoad.SetACLoadPower(PhaseSelection.PH123, PowerSet);
                        break;
                }

                if (!ret)
                {
                    MessageDialog.ShowError(Application.Current.MainWindow, "设置失败!");
                    return;
                }
            }
            else
            {
                // Reached when no listed mode was matched at construction and the user has not
                // picked one.
                MessageDialog.ShowError(Application.Current.MainWindow, "未选择有效模式!");
            }
        }

        /// <summary>
        /// 负载模式选择项
        /// </summary>
        public class LoadModeItem
        {
            public string Label { get; set; }

            public ACLoadWorkMode Mode { get; set; }
        }
    }
}
