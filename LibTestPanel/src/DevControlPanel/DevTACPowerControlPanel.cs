/*
 * Gives manual control of an AC power supply: the constructor reads AC voltage, current limit,
 * power limit and frequency from phase PH1 and announces them to the view. On and Off switch the
 * output with no phase argument. Apply sets the supply's modes and writes all values to
 * PhaseSelection.PH123, and a false result opens an error dialog over the main window.
 */
using MelviRix.DriverEx;
using MelviRix.Message;
using System.Windows;
using System.Windows.Controls;
using MelviRix.Data.Core;

namespace MelviRix.Test.Panel.DevControlPanel
{
    /// <summary>
    /// DevTACPowerControlPanel.xaml 的交互逻辑
    /// </summary>
    public partial class DevTACPowerControlPanel : DevControlPanelBase
    {
        /// <summary>
        /// 交流电源设备
        /// </summary>
        private IDevTACPower _devTACPower;

        /// <summary>
        /// 交流输出电压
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
        /// 输出交流频率
        /// </summary>
        public double FrequencySet { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="devTACPower"></param>
        public DevTACPowerControlPanel(IDevTACPower devTACPower)
        {
            InitializeComponent();
            _devTACPower = devTACPower;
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
            // Values come from PH1 only, and a failed read leaves the property at its default of
            // 0.
            double acVoltage;
            if (_devTACPower.GetPowerACVoltage(PhaseSelection.PH1, out acVoltage))
            {
                VoltSet = acVoltage;
            }

            double currentLimit;
            if (_devTACPower.GetPowerCurrentLimit(PhaseSelection.PH1, out currentLimit))
            {
                CurrentLimit = currentLimit;
            }

            double powerLimit;
            if (_devTACPower.GetPowerPowerLimit(PhaseSelection.PH1, out powerLimit))
            {
                PowerLimit = powerLimit;
            }

            double acFrequency;
            if (_devTACPower.GetPowerACFrequency(PhaseSelection.PH1, out acFrequency))
            {
                FrequencySet = acFrequency;
            }

            // The strings must match the property names exactly, since the auto-properties raise
            // no notice of their own.
            OnPropertyChanged("VoltSet");
            OnPropertyChanged("CurrentLimit");
            OnPropertyChanged("PowerLimit");
            OnPropertyChanged("FrequencySet");
        }

        private void ButtonOn_Click(object sender, RoutedEventArgs e)
        {
            if (!_devTACPower.SetPowerStatus(StatusMode.On))
            {
                MessageDialog.ShowError(Application.Current.MainWindow, "设置失败!");
            }
        }

        private void ButtonOff_Click(object sender, RoutedEventArgs e)
        {
            if (!_devTACPower.SetPowerStatus(StatusMode.Off))
            {
                MessageDialog.ShowError(Application.Current.MainWindow, "设置失败!");
            }
        }

        private void ButtonApply_Click(object sender, RoutedEventArgs e)
        {
            // Mode calls run before the values, and the `&=` chain keeps going after a failure so
            // all writes are attempted; a false result from the function mode, the AC/DC mode or
            // any value write leads to a single error.
            bool ret = _devTACPower.SetPowerFuncMode(PowerFuncMode.AC);
            _devTACPower.SetPowerOutputMode(PowerOutputMode.Sour);
            ret &= _devTACPower.SetPowerACDCMode(ACDCMode.AC);
            // Values read from PH1 are written to PH123, so applying copies them across that whole
            // selection.
            ret &= _devTACPower.SetPowerACVoltage(PhaseSelection.PH123, VoltSet);
            // The DC voltage is written as 0 on PH123 rather than taken from the device or from a
            // property.
            ret &= _devTACPower.SetPowerDCVoltage(PhaseSelection.PH123, 0);
            ret &= _devTACPower.SetPowerCurrentLimit(PhaseSelection.PH123, CurrentLimit);
            ret &= _devTACPower.SetPowerPowerLimit(PhaseSelection.PH123, PowerLimit);
            ret &= _devTACPower.SetPowerACFrequency(PhaseSelection.PH123, FrequencySet);

            if (!ret)
                MessageDialog.ShowError(Application.Current.MainWindow, "设置失败!");
        }
    }
}
