/*
 * Gives manual control of a DC power supply: the constructor reads output voltage, current limit
 * and power limit from the device into properties and announces them to the view. On and Off
 * switch the output, and Apply rewrites the supply's modes and all three values in one pass. A
 * false result from the device opens an error dialog over the main window.
 */
using MelviRix.DriverEx;
using MelviRix.Message;
using System.Windows;
using System.Windows.Controls;
using MelviRix.Data.Core;

namespace MelviRix.Test.Panel.DevControlPanel
{
    /// <summary>
    /// DevDCPowerControlPanel.xaml 的交互逻辑
    /// </summary>
    public partial class DevDCPowerControlPanel : DevControlPanelBase
    {
        /// <summary>
        /// 直流电源设备
        /// </summary>
        private IDevDCPower _devDCPower;

        /// <summary>
        /// 直流输出电压
        /// </summary>
        public double VoltSet { get; set; }

        /// <summary>
        /// 过流保护值
        /// </summary>
        public double CurrentLimit { get; set; }

        /// <summary>
        /// 功率截止值
        /// </summary>
        public double PowerLimit { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="devDCPower"></param>
        public DevDCPowerControlPanel(IDevDCPower devDCPower)
        {
            InitializeComponent();
            _devDCPower = devDCPower;
            DataContext = this;
            // The device is read immediately, so it must be non-null when the panel is built.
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
            // Since this runs only from the constructor, a failed read leaves that property at 0
            // and the view shows 0 rather than the device's value.
            double dcVoltage;
            if (_devDCPower.GetPowerVoltage(out dcVoltage))
            {
                VoltSet = dcVoltage;
            }

            double currentLimit;
            if (_devDCPower.GetPowerCurrent(out currentLimit))
            {
                CurrentLimit = currentLimit;
            }

            double powerLimit;
            if (_devDCPower.GetPowerPower(out powerLimit))
            {
                PowerLimit = powerLimit;
            }

            // The strings must match the property names exactly, as the auto-properties raise no
            // notice of their own.
            OnPropertyChanged("VoltSet");
            OnPropertyChanged("CurrentLimit");
            OnPropertyChanged("PowerLimit");
        }

        private void ButtonOn_Click(object sender, RoutedEventArgs e)
        {
            if (!_devDCPower.SetPowerStatus(StatusMode.On))
            {
                MessageDialog.ShowError(Application.Current.MainWindow, "设置失败!");
            }
        }

        private void ButtonOff_Click(object sender, RoutedEventArgs e)
        {
            if (!_devDCPower.SetPowerStatus(StatusMode.Off))
            {
                MessageDialog.ShowError(Application.Current.MainWindow, "设置失败!");
            }
        }

        private void ButtonApply_Click(object sender, RoutedEventArgs e)
        {
            // Three mode calls are written before the three values. `&=` evaluates each call even
            // after a failure, so all six settings are attempted and a single error covers any
            // that returned false.
            bool ret = _devDCPower.SetPowerFuncMode(PowerFuncMode.AC);
            ret &= _devDCPower.SetPowerOutputMode(PowerOutputMode.Sour);
            ret &= _devDCPower.SetPowerACDCMode(ACDCMode.DC);
            ret &= _devDCPower.SetPowerVoltage(VoltSet);
            ret &= _devDCPower.SetPowerCurrent(CurrentLimit);
            ret &= _devDCPower.SetPowerPower(PowerLimit);

            if (!ret)
                MessageDialog.ShowError(Application.Current.MainWindow, "设置失败!");
        }
    }
}
