/*
 * Gives manual control of a DC electronic load: construction reads the current, resistance, power
 * and work mode from the device into properties, On and Off switch the load input, and Apply
 * writes the chosen mode and then the one value that mode uses. Device calls report success as a
 * bool, and a failure opens an error dialog over the main window instead of throwing. The
 * properties are plain auto-properties, so values reach the view only through the explicit
 * OnPropertyChanged calls.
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
    /// DevDCLoadControlPanel.xaml 的交互逻辑
    /// </summary>
    public partial class DevDCLoadControlPanel : DevControlPanelBase
    {
        /// <summary>
        /// 直流电子负载设备
        /// </summary>
        private IDevDCLoad _devDCLoad;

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
            new LoadModeItem(){ Mode = LoadWorkMode.CurrentMode, Label = "定电流" },
            new LoadModeItem(){ Mode = LoadWorkMode.ResistanceMode, Label = "定电阻" },
            new LoadModeItem(){ Mode = LoadWorkMode.PowerMode, Label = "定功率" }
        };

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="devDCLoad"></param>
        public DevDCLoadControlPanel(IDevDCLoad devDCLoad)
        {
            InitializeComponent();
            _devDCLoad = devDCLoad;
            DataContext = this;
            // The device is queried right here, so it must be non-null when the panel is built.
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
            // Since this runs only from the constructor, a failed read leaves that property at its
            // default of 0 rather than the device's value.
            double current;
            if (_devDCLoad.GetLoadCurrent(out current))
            {
                CurrentSet = current;
            }

            double resistance;
            if (_devDCLoad.GetLoadResistance(out resistance))
            {
                ResistanceSet = resistance;
            }

            double power;
            if (_devDCLoad.GetLoadPower(out power))
            {
                PowerSet = power;
            }

            LoadWorkMode loadWorkMode;
            if (_devDCLoad.GetLoadWorkMode(out loadWorkMode))
            {
                // FirstOrDefault yields null when the reported mode is not one of the three in
                // LoadModeList, so SelLoadMode stays null both then and when the read fails.
                SelLoadMode = LoadModeList.FirstOrDefault(x => x.Mode == loadWorkMode);
            }

            // The strings must match the property names exactly; these calls are all that tell the
            // view the values read above have changed.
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
            if (!_devDCLoad.SetLoadStatus(StatusMode.On))
            {
                MessageDialog.ShowError(Application.Current.MainWindow, "设置失败!");
                return;
            }
        }

        /// <summary>
        /// 关闭负载输入
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonOff_Click(object sender, RoutedEventArgs e)
        {
            if (!_devDCLoad.SetLoadStatus(StatusMode.Off))
            {
                MessageDialog.ShowError(Application.Current.MainWindow, "设置失败!");
                return;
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
                // The mode is written first. `&=` uses the non-short-circuit &, so the value is
                // still sent after a failed mode change; for example, mode false and current true
                // leaves ret false and shows one error.
                bool ret = _devDCLoad.SetLoadWorkMode(SelLoadMode.Mode);
                // Only the value belonging to the chosen mode is sent; the other two fields are
                // not written to the device.
                switch (SelLoadMode.Mode)
                {
                    case LoadWorkMode.CurrentMode:
                        ret &= _devDCLoad.SetLoadCurrent(CurrentSet);
                        break;
                    case LoadWorkMode.ResistanceMode:
                        ret &= _devDCLoad.SetLoadResistance(ResistanceSet);
                        break;
                    case LoadWorkMode.PowerMode:
                        ret &= _devDCLoad.SetLoadPower(PowerSet);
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
                // Reached when no mode could be matched at construction and none has been picked
                // since.
                MessageDialog.ShowError(Application.Current.MainWindow, "未选择有效模式!");
            }
        }

        /// <summary>
        /// 负载模式选择项
        /// </summary>
        public class LoadModeItem
        {
            public string Label { get; set; }

            public LoadWorkMode Mode { get; set; }
        }
    }
}
