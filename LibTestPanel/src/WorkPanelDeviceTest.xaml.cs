/*
 * Shows one measuring device's stored connection settings and lets the user connect to it to check
 * the link or watch live channel values. Setup builds a WorkPanelDeviceTestDataModel, fills the
 * form from the device's comma-separated Address string, and subscribes to the model's data and
 * timeout events. The communication-type and device-type selections drive
 * SetUIByDeviceAndCommunication, which shows or collapses the Ethernet, serial, GPIB, USB, Modbus
 * and login sections and resizes their grid rows. Connecting either runs a short open-and-close
 * probe (oscilloscope, insulation, dielectric), treats local devices as connected, or starts a
 * live test whose values reach channelValueCtrl through events. The dataModel and testing fields
 * are shared across these handlers, so Setup must run before Open, Connect or Close.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

using MelviRix.Data.Core;
using MelviRix.DriverEx;
using MelviRix.LibMeasureDevice;
using MelviRix.Message;
using MelviRix.Osci;
using MelviRix.Test.Base;
using MelviRix.Test.Panel.DevControlPanel;

namespace MelviRix.Test.Panel {
    /// <summary>
    /// WorkPanelDeviceTest.xaml 的交互逻辑
    /// </summary>
    public partial class WorkPanelDeviceTest : UserControl, IWorkPanel {
        /// <summary>
        /// Created in Setup and read by every handler, so any use before Setup fails on a null
        /// reference.
        /// </summary>
        private WorkPanelDeviceTestDataModel dataModel;
        /// <summary>
        /// True only after StartTest returns OK_CODE and until StopTest succeeds; Close uses it to
        /// decide whether a disconnect is still needed.
        /// </summary>
        private bool testing;

        /// <summary>
        /// Fills the combo boxes with fixed choices; the stored device values are selected later by
        /// ConvertDataToFrame, once Setup has supplied the device type list.
        /// </summary>
        public WorkPanelDeviceTest() {
            InitializeComponent();
            channelValueCtrl.Editable = false;
            channelValueCtrl.SetChannelColumnWidth(150);

            // The key is the localized display text and the value is the token stored in the
            // address string, so SelectedValue yields "Ethernet", "Serial", "GPIB" or "USB", which
            // the later string comparisons match.
            var communication_item_source = new Dictionary<string, string>() {
                { MelviRix.Message.ResourceHelper2.Helper.GetString("IDS_Ethernet"), "Ethernet" },
                { MelviRix.Message.ResourceHelper2.Helper.GetString("IDS_Serial"), "Serial" },
                { "GPIB","GPIB"},
                { "USB","USB"}
            };

            cbCommunicationType.ItemsSource = communication_item_source;
            cbCommunicationType.SelectedValuePath = "Value";
            cbCommunicationType.DisplayMemberPath = "Key";
            // Index 0 makes Ethernet the default until ConvertDataToFrame selects the stored type.
            cbCommunicationType.SelectedIndex = 0;


            cbModbusInterval.ItemsSource = ComboBoxDataItem.MakeIntervals();
            cbDAQWORXSystemNo.ItemsSource = ComboBoxDataItem.MakeSystemNos();
            cbGPIBAddress.ItemsSource = ComboBoxDataItem.MakeGPIBAddress();

            // Serial codes 1 to 255: i = 0 stores 1 and i = 254 stores 255.
            int[] values = new int[255];
            for (int i = 0; i < values.Length; i++) {
                values[i] = i + 1;
            }
            cbSerialCode.ItemsSource = values;
            //============串口===============
            var communicationTypeSource = new List<string> { "RS-232C", "RS-422/RS-485" };
            // These two literal strings are compared directly in OnSerialCommunicationTypeChanged
            // and SetUIByDeviceAndCommunication to decide whether the serial address row is shown.
            cbSerialCommunicationType.ItemsSource = communicationTypeSource;

            // The value is the integer rate, so ConvertDataToFrame can assign the parsed baud rate
            // to SelectedValue, and 9600 selects the "9600bps" entry.
            var boudRateSource = new Dictionary<string, int>();
            boudRateSource.Add("1200bps", 1200);
            boudRateSource.Add("2400bps", 2400);
            boudRateSource.Add("4800bps", 4800);
            boudRateSource.Add("9600bps", 9600);
            boudRateSource.Add("19200bps", 19200);
            boudRateSource.Add("38400bps", 38400);
            boudRateSource.Add("57600bps", 57600);
            boudRateSource.Add("115200bps", 115200);
            cbSerialBaudRate.ItemsSource = boudRateSource;
            cbSerialBaudRate.SelectedValuePath = "Value";
            cbSerialBaudRate.DisplayMemberPath = "Key";
            cbSerialBaudRate.SelectedIndex = 0;



            // Only the Odd and Even labels are localized; the values match the parity token parsed
            // from the address.
            var paritySource = new Dictionary<string, string>() {
                { "None","None" },
                { Resource.IDS_Odd,"Odd" },
                { Resource.IDS_Even,"Even" }
            };
            cbSerialParity.ItemsSource = paritySource;
            cbSerialParity.SelectedValuePath = "Value";
            cbSerialParity.DisplayMemberPath = "Key";
            cbSerialParity.SelectedIndex = 0;


            // Stop bits are 1 or 2, the only values the insulation and dielectric probes map to
            // StopBits.One and StopBits.Two.
            int[] topositiondata = { 1, 2 };
            cbSerialStopPosition.ItemsSource = topositiondata;
            cbSerialStopPosition.SelectedIndex = 0;


            // Serial device addresses 1 to 99, shown only for RS-422/RS-485 on non-Modbus devices.
            int[] serialAddrValues = new int[99];
            for (int i = 0; i < serialAddrValues.Length; i++) {
                serialAddrValues[i] = i + 1;
            }
            cbSerialAddress.ItemsSource = serialAddrValues;
            cbSerialAddress.SelectedIndex = 0;
        }



        /// <summary>
        /// DeviceType is a numeric string; int.Parse throws if it is not. Each device family is
        /// tested in turn, and the first match handles the request and returns.
        /// </summary>
        private void OnConnect(object sender, RoutedEventArgs e) {
            int iType = int.Parse(dataModel.DevSetting.DeviceType);
            if (DeviceHelper.IsOscilloscopeDevice(iType)) {
                // A probe opens and closes the device at once, so a success shows message 1008 but
                // leaves the buttons and the testing flag unchanged.
                if (TryConnectToOscilloscpeDevice(this.dataModel.DevSetting)) {
                    MessageDialog.ShowMessage(Application.Current.MainWindow, 1008);
                }
                else {
                    MessageDialog.ShowError(Application.Current.MainWindow, (int)ErrorCode.ERROR_NETWORK_FAILED);
                }
                return;
            }

            if (DeviceHelper.IsInsulatoinDevice(iType)) {
                if (TryConnectToInsulationDevice(this.dataModel.DevSetting)) {
                    MessageDialog.ShowMessage(Application.Current.MainWindow, 1008);
                }
                else {
                    MessageDialog.ShowError(Application.Current.MainWindow, (int)ErrorCode.ERROR_NETWORK_FAILED);
                }
                return;
            }

            if (DeviceHelper.IsDielectricDevice(iType)) {
                if (TryConnectToDielectricDevice(this.dataModel.DevSetting)) {
                    MessageDialog.ShowMessage(Application.Current.MainWindow, 1008);
                }
                else {
                    MessageDialog.ShowError(Application.Current.MainWindow, (int)ErrorCode.ERROR_NETWORK_FAILED);
                }
                return;
            }

            // Local devices are reported as connected without any communication.
            if (DeviceHelper.IsLocalDevice(iType)) {
                MessageDialog.ShowMessage(Application.Current.MainWindow, 1008);
                return;
            }

            // Any other device starts a live test; values then arrive through OnDataProviderReady
            // and OnDataUpdated.
            this.dataModel.OpenTest();

            var err_code = this.dataModel.StartTest();
            // The buttons are swapped only on success, so a failed start leaves Connect enabled
            // for another try and shows the returned error code.
            if (err_code == ErrorCode.OK_CODE) {
                btnConnect.IsEnabled = false;
                btnDisConnect.IsEnabled = true;
                testing = true;
            }
            else {
                MessageDialog.ShowError(System.Windows.Application.Current.MainWindow, (int)err_code);
            }
        }

        /// <summary>
        /// Mirrors OnConnect: CloseTest runs before StopTest. If the stop fails, the buttons and
        /// the testing flag stay as they were, so the user can try to disconnect again.
        /// </summary>
        private void OnDisConnect(object sender, RoutedEventArgs e) {
            this.dataModel.CloseTest();

            var err_code = this.dataModel.StopTest();
            if (err_code == ErrorCode.OK_CODE) {
                btnConnect.IsEnabled = true;
                btnDisConnect.IsEnabled = false;
                testing = false;
                // Clears the live values so a later connection starts from an empty display.
                channelValueCtrl.Reset();
            }
            else {
                MessageDialog.ShowError(System.Windows.Application.Current.MainWindow, (int)err_code);
            }
        }

        /// <summary>
        /// Raised by the low-speed monitor model once its data provider exists. Channels are
        /// labeled by name, and the busy indicator is hidden only if the main window implements
        /// IBusyIndicator.
        /// </summary>
        private void OnDataProviderReady(object sender, EventArgs e) {
            var setting = dataModel.GetDisplaySetting();
            setting.labelMode = LabelMode.Name;
            IDataProvider df = this.dataModel.GetDataProvider();
            channelValueCtrl.Setup(df, setting, -1);

            IBusyIndicator bi = Application.Current.MainWindow as IBusyIndicator;
            if (bi != null) {
                bi.HideProgressIndicator();
            }
        }

        /// <summary>
        /// Each update only asks the control to redraw from the provider it got in
        /// OnDataProviderReady.
        /// </summary>
        private void OnDataUpdated(object sender, EventArgs e) {
            channelValueCtrl.UpdateData(true);
        }

        /// <summary>
        /// Resets the buttons and display to the disconnected state; it does not connect.
        /// </summary>
        public void Open() {
            btnConnect.IsEnabled = true;
            btnDisConnect.IsEnabled = false;
            channelValueCtrl.Reset();
        }

        /// <summary>
        /// The flag is cleared before the disconnect, so Close does not repeat the disconnect on a
        /// second call even if StopTest fails. The call is made only when the Disconnect button is
        /// enabled, and it passes null event args, which OnDisConnect never reads.
        /// </summary>
        public void Close() {
            if (testing) {
                testing = false;
                if (btnDisConnect.IsEnabled) {
                    OnDisConnect(this, null);
                }
            }
        }

        /// <summary>
        /// The device type list must be loaded before ConvertDataToFrame, because
        /// SetDeviceTypeComboBoxBy searches cbDeviceType.Items. Each call creates a new model and
        /// subscribes handlers to it.
        /// </summary>
        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null) {
            this.cbDeviceType.ItemsSource = DeviceHelper.MakeDeviceTypeList();

            this.dataModel = new WorkPanelDeviceTestDataModel(serverDataModel, node, subNodes, mode);

            this.testing = false;

            ConvertDataToFrame();

            // The ready and update events are on the low-speed monitor model, not on the panel's
            // own data model.
            this.dataModel.GetLowSpeedMonitorDataModel().OnDataProviderReady += new EventHandler(OnDataProviderReady);
            this.dataModel.GetLowSpeedMonitorDataModel().OnDataUpdated += new EventHandler(OnDataUpdated);

            // The timeout may be raised off the UI thread, so the disconnect and error dialog are
            // queued to the dispatcher instead of touching controls directly.
            this.dataModel.OnTestStartTimeout += (object a, EventArgs b) => {
                this.Dispatcher.BeginInvoke(new Action(() => {
                    this.OnDisConnect(this, null);
                    MessageDialog.ShowError(Application.Current.MainWindow, (int)ErrorCode.ERROR_PARE_COMPENSATION_TIMEOUT);
                }));
            };

            // Set last, so bindings see the model only after the form has been filled from it.
            DataContext = this.dataModel;
        }

        /// <summary>
        /// The panel accepts only device nodes in Work mode, accepts any subtype and never blocks
        /// closing.
        /// </summary>
        public bool IsSupportedNodeType(Int64 nodeType) {
            return nodeType == (Int64)UnitType.DEVICE;
        }

        public bool IsSupportedPanelMode(WorkPanelMode mode) {
            return mode == WorkPanelMode.Work;
        }

        public bool IsSupportedSubType(string subType) {
            return true;
        }

        public bool CanClose() {
            return true;
        }

        /// <summary>
        /// The first comma-separated field of Address is the communication token; for "Serial,…"
        /// comm becomes "Serial". If that field is blank, the method returns early, leaving the
        /// constructor defaults and skipping the layout update and the user and date fields.
        /// </summary>
        private void ConvertDataToFrame() {
            tbDeviceName.Text = dataModel.DevSetting.Name;
            var iType = int.Parse(dataModel.DevSetting.DeviceType);

            var comm = " "; //连接方式
            var comms = dataModel.DevSetting.Address.Split(new char[] { ',' });
            if (comms.Length > 0) {
                comm = comms[0];
            }

            if (string.IsNullOrWhiteSpace(comm)) {
                return;
            }

            // A token outside the four dictionary values leaves no communication type matched, and
            // none of the branches below runs.
            cbCommunicationType.SelectedValue = comm;

            // Modbus and custom devices store the device type name inside the address, so their
            // parsers supply it; other devices take the name from the numeric type.
            if (comm == "Ethernet") {// 网口 //
                if (DeviceHelper.IsModbusDevice(iType)) {
                    string ip = null, name = null, option01 = null, option02 = null, option03 = null;
                    int port = 0, modbusAddr = 0, interval = 0, timeout = 0;
                    // The parser also rewrites comm, which is no longer needed after the branch
                    // test.
                    DeviceHelper.ParseModbusAddress(dataModel.DevSetting.Address, out comm, out ip, out port, out name, out modbusAddr, out interval, out timeout, out option01, out option02, out option03);
                    SetDeviceTypeComboBoxBy(name);
                    tbAddress.Text = ip;
                    tbModbusAddr.Text = modbusAddr.ToString();
                    cbModbusInterval.SelectedValue = interval;
                    tbModbusTimeout.Text = timeout.ToString();
                    // The stored option names tick the checkboxes whose captions match them.
                    SetModbusOptions(name, option01, option02, option03);
                }
                else if (DeviceHelper.IsCustomDevice(iType)) {
                    string ip = null, application = null;
                    int port = 0;
                    DeviceHelper.ParseCustomAddress(dataModel.DevSetting.Address, out comm, out ip, out port, out application);
                    SetDeviceTypeComboBoxBy(application);
                    tbAddress.Text = ip;
                }
                else {
                    string ip;
                    int port;
                    DeviceHelper.ParseAddress(dataModel.DevSetting.Address, out comm, out ip, out port);
                    var deviceType = DeviceHelper.GetDeviceTypeName(iType);
                    SetDeviceTypeComboBoxBy(deviceType);
                    tbAddress.Text = ip;
                }
            }
            else if (comm == "Serial") { //串口 //
                // application starts as the name derived from the type; only the Modbus and custom
                // parsers replace it.
                string portno = null, parity = null, option01 = null, option02 = null, option03 = null, application;
                int serialAddress = -1, code = 0, baudrate = 0, stopbitposition = 0, slaveAddr = 0, interval = 0, timeout = 0;
                // This is the default name. The Modbus and custom parsers replace it with the name
                // stored in the address.
                application = DeviceHelper.GetDeviceTypeName(iType);
                if (DeviceHelper.IsModbusDevice(iType)) {
                    DeviceHelper.ParseModbusAddress(dataModel.DevSetting.Address, out comm, out portno, out code, out baudrate, out parity, out stopbitposition, out application, out slaveAddr, out interval, out timeout, out option01, out option02, out option03);
                    SetDeviceTypeComboBoxBy(application);
                    tbModbusAddr.Text = slaveAddr.ToString();
                    cbModbusInterval.SelectedValue = interval;
                    tbModbusTimeout.Text = timeout.ToString();
                    SetModbusOptions(application, option01, option02, option03);
                }
                else if (DeviceHelper.IsCustomDevice(iType)) {
                    DeviceHelper.ParseCustomAddress(dataModel.DevSetting.Address, out comm, out portno, out code, out baudrate, out parity, out stopbitposition, out application);
                    SetDeviceTypeComboBoxBy(application);
                }
                else {
                    // Only this parser yields a serial address; for Modbus and custom devices
                    // serialAddress stays -1, so cbSerialAddress keeps its current selection.
                    DeviceHelper.ParseAddress(dataModel.DevSetting.Address, out comm, out portno, out code, out baudrate, out parity, out stopbitposition, out serialAddress);
                    SetDeviceTypeComboBoxBy(application);
                }

                // Each value is matched against its ItemsSource: the port type string against the
                // two interface names, code against 1 to 255, baud rate and parity against their
                // dictionary values, and stop bits against 1 or 2.
                cbSerialCommunicationType.SelectedValue = portno;
                cbSerialCode.SelectedValue = code;
                cbSerialBaudRate.SelectedValue = baudrate;
                cbSerialParity.SelectedValue = parity;
                cbSerialStopPosition.SelectedValue = stopbitposition;
                if (serialAddress != -1) {
                    cbSerialAddress.SelectedValue = serialAddress;
                }
            }
            else if (comm == "GPIB") {
                // The name from the type is the fallback; a custom device's parser may replace it
                // with the stored application name.
                string name = DeviceHelper.GetDeviceTypeName(iType);
                if (DeviceHelper.IsCustomDevice(iType)) {
                    string application = name;
                    var portno = "";
                    int gpibAddress = 0;
                    DeviceHelper.ParseCustomAddress(dataModel.DevSetting.Address, out comm, out portno, out gpibAddress, out application);
                    SetDeviceTypeComboBoxBy(application);
                    cbGPIBAddress.SelectedValue = gpibAddress;
                }
                else {
                    string portno = "";
                    int gpibAddress = 0;
                    DeviceHelper.ParseAddress(dataModel.DevSetting.Address, out comm, out portno, out gpibAddress);
                    SetDeviceTypeComboBoxBy(name);
                    cbGPIBAddress.SelectedValue = gpibAddress;
                }
            }
            else if (comm == "USB") {
                string ip = null, name = null;
                int port = 0;
                DeviceHelper.ParseUsbAddress(dataModel.DevSetting.Address, out comm, out ip, out port, out name);
                SetDeviceTypeComboBoxBy(name);
                tbAddress.Text = ip;
            }

            // Runs after the selections are restored so the layout matches the restored device and
            // communication type.
            SetUIByDeviceAndCommunication();
            tbUserName.Text = dataModel.DevSetting.UserName;
            tbUserID.Text = dataModel.DevSetting.UserID;
            pbPassword.Password = dataModel.DevSetting.Password;
            dpCheckTime.SelectedDate = dataModel.DevSetting.CheckTime;
            dpValidTime.SelectedDate = dataModel.DevSetting.ValidTime;
            tbComment.Text = dataModel.DevSetting.Comment;
            // The creation time is shown as year/month/day followed by 24-hour time.
            tbCreatTime.Text = $"{dataModel.DevSetting.CreateTime:yyyy/MM/dd HH:mm:ss}";
        }

        /// <summary>
        /// Up to three checkboxes are labeled from the device's option list. Each is ticked when
        /// any of the three stored options equals its caption, so order does not matter: with
        /// options {"A","B"} and option01 = "B", box 2 is ticked, box 1 is not and box 3 is hidden.
        /// Unused boxes are Hidden, not Collapsed, so the layout keeps their space.
        /// </summary>
        private void SetModbusOptions(string name, string option01, string option02, string option03) {
            string[] options = DeviceHelper.GetModbusOptions(name);
            if (options != null && options.Length > 0) {
                cbOption01.Content = options[0];
                cbOption01.Visibility = Visibility.Visible;
                cbOption01.IsChecked = options[0] == option01 || options[0] == option02 || options[0] == option03;
            }
            else {
                cbOption01.Content = "";
                cbOption01.Visibility = Visibility.Hidden;
            }

            if (options != null && options.Length > 1) {
                cbOption02.Content = options[1];
                cbOption02.Visibility = Visibility.Visible;
                cbOption02.IsChecked = options[1] == option01 || options[1] == option02 || options[1] == option03;
            }
            else {
                cbOption02.Content = "";
                cbOption02.Visibility = Visibility.Hidden;
            }

            if (options != null && options.Length > 2) {
                cbOption03.Content = options[2];
                cbOption03.Visibility = Visibility.Visible;
                cbOption03.IsChecked = options[2] == option01 || options[2] == option02 || options[2] == option03;
            }
            else {
                cbOption03.Content = "";
                cbOption03.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Items are compared by ToString; a null or unknown name finds no match and falls back to
        /// index 0.
        /// </summary>
        private void SetDeviceTypeComboBoxBy(string devTypeName) {
            int selected_index = 0;
            for (int i = 0; i < cbDeviceType.Items.Count; ++i) {
                if (cbDeviceType.Items[i].ToString() == devTypeName) {
                    selected_index = i;
                    break;
                }
            }
            cbDeviceType.SelectedIndex = selected_index;
        }

        /// <summary>
        /// The generic parser runs first to learn the port type; for USB the address is parsed
        /// again with the USB parser so strEth holds the USB parameter instead. The config is
        /// closed only after a successful open, and only the result is kept.
        /// </summary>
        private static bool TryConnectToOscilloscpeDevice(DeviceSetting setting) {
            string strEth = "";
            int nPortNo = 0;
            string nPortType = "Ethernet";
            DeviceHelper.ParseAddress(setting.Address, out nPortType, out strEth, out nPortNo);
            if (nPortType == "USB") {
                string deviceName = null;
                DeviceHelper.ParseUsbAddress(setting.Address, out nPortType, out strEth, out nPortNo, out deviceName);
            }
            IOsciConfig oscilloscope = OsciDeviceHelper.MakeOsciConfig(setting);
            OsciDeviceType deviceType = DeviceHelper.ConvertDevType(int.Parse(setting.DeviceType));
            bool success = oscilloscope.Open(strEth, deviceType);

            if (success) {
                oscilloscope.Close();
            }

            return success;
        }

        /// <summary>
        /// Opens the serial port named from the parsed port number (3 gives "COM3") with 8 data
        /// bits. Parity is matched case-insensitively, and any other value means None; stop bits 1
        /// or 2 map to One or Two, and anything else to None. The communication check runs only
        /// when the port opened, and its result replaces the open result.
        /// </summary>
        private static bool TryConnectToInsulationDevice(DeviceSetting setting) {
            string comType;
            string portno;
            int comport;
            int baudrate;
            string checkBitIndex;
            int stopBit, addr;

            DeviceHelper.ParseAddress(setting.Address, out comType, out portno, out comport, out baudrate, out checkBitIndex, out stopBit, out addr);

            System.IO.Ports.Parity parity = System.IO.Ports.Parity.None;
            if (string.Compare(checkBitIndex, "EVEN", true) == 0) {
                parity = System.IO.Ports.Parity.Even;
            }
            else if (string.Compare(checkBitIndex, "ODD", true) == 0) {
                parity = System.IO.Ports.Parity.Odd;
            }
            else {
                parity = System.IO.Ports.Parity.None;
            }
            System.IO.Ports.StopBits stop_bit = System.IO.Ports.StopBits.None;
            if (stopBit == 1) {
                stop_bit = System.IO.Ports.StopBits.One;
            }
            else if (stopBit == 2) {
                stop_bit = System.IO.Ports.StopBits.Two;
            }
            else {
                stop_bit = System.IO.Ports.StopBits.None;
            }

            var insulation_tester = new InsulationTester();
            bool success = insulation_tester.Open(string.Format("COM{0}", comport), baudrate, parity, 8, stop_bit);

            if (success) {
                success = insulation_tester.TestCommValidity();
                insulation_tester.Close();
            }

            return success;
        }

        /// <summary>
        /// Follows the same steps as the insulation probe but uses DielectricTester.
        /// </summary>
        private static bool TryConnectToDielectricDevice(DeviceSetting setting) {
            string comType;
            string portno;
            int comport;
            int baudrate;
            string checkBitIndex;
            int stopBit, addr;

            DeviceHelper.ParseAddress(setting.Address, out comType, out portno, out comport, out baudrate, out checkBitIndex, out stopBit, out addr);

            System.IO.Ports.Parity parity = System.IO.Ports.Parity.None;
            if (string.Compare(checkBitIndex, "EVEN", true) == 0) {
                parity = System.IO.Ports.Parity.Even;
            }
            else if (string.Compare(checkBitIndex, "ODD", true) == 0) {
                parity = System.IO.Ports.Parity.Odd;
            }
            else {
                parity = System.IO.Ports.Parity.None;
            }
            System.IO.Ports.StopBits stop_bit = System.IO.Ports.StopBits.None;
            if (stopBit == 1) {
                stop_bit = System.IO.Ports.StopBits.One;
            }
            else if (stopBit == 2) {
                stop_bit = System.IO.Ports.StopBits.Two;
            }
            else {
                stop_bit = System.IO.Ports.StopBits.None;
            }

            var dielectric_tester = new DielectricTester();
            bool success = dielectric_tester.Open(string.Format("COM{0}", comport), baudrate, parity, 8, stop_bit);

            if (success) {
                success = dielectric_tester.TestCommValidity();
                dielectric_tester.Close();
            }

            return success;
        }

        /// <summary>
        /// Both selection changes re-run the full layout update, because the visible sections
        /// depend on the device type and the communication type together.
        /// </summary>
        private void OnCommunicationTypeChanged(object sender, SelectionChangedEventArgs e) {
            SetUIByDeviceAndCommunication();
        }

        private void OnDeviceTypeChanged(object sender, SelectionChangedEventArgs e) {
            SetUIByDeviceAndCommunication();
        }

        /// <summary>
        /// Only non-Modbus serial devices toggle the address row, since Modbus serial layouts
        /// always hide it. The new choice is read from e.AddedItems[0]: RS-422/RS-485 shows the row
        /// at 33 pixels, and anything else collapses it to 0.
        /// </summary>
        private void OnSerialCommunicationTypeChanged(object sender, SelectionChangedEventArgs e) {
            var selectedCommType = cbCommunicationType.SelectedValue.ToString();
            if (cbDeviceType.SelectedItem == null || cbSerialCommunicationType.SelectedItem == null) {
                return;
            }
            var deviceTypeName = cbDeviceType.SelectedItem.ToString();
            int deviceType = DeviceHelper.GetDeviceType(deviceTypeName);
            if (selectedCommType == "Serial" && !DeviceHelper.IsModbusDevice(deviceType)) {
                if (e.AddedItems[0].ToString() == "RS-422/RS-485") {
                    cbSerialAddress.Visibility = Visibility.Visible;
                    lbSerialAddress.Visibility = Visibility.Visible;
                    gridSerial.RowDefinitions[5].Height = new GridLength(33, GridUnitType.Pixel);
                }
                else {
                    cbSerialAddress.Visibility = Visibility.Collapsed;
                    lbSerialAddress.Visibility = Visibility.Collapsed;
                    gridSerial.RowDefinitions[5].Height = new GridLength(0, GridUnitType.Pixel);
                }
            }
        }

        /// <summary>
        /// Returns until both combo boxes have a selection, which covers the constructor's Ethernet
        /// default firing before Setup loads device types. The grid1 row heights follow the panels
        /// made visible: row 3 is the address line, row 4 the serial, login or GPIB block, and row
        /// 5 the Modbus block.
        /// </summary>
        private void SetUIByDeviceAndCommunication() {
            if (this.cbDeviceType.SelectedItem == null) {
                return;
            }
            int deviceType = DeviceHelper.GetDeviceType(this.cbDeviceType.SelectedValue.ToString());
            if (this.cbCommunicationType.SelectedItem == null) {
                return;
            }

            var selectedCommType = this.cbCommunicationType.SelectedValue.ToString();

            if (selectedCommType == "Serial") {
                gridSerial.Visibility = Visibility.Visible;
                lbAddress.Visibility = Visibility.Collapsed;
                lbUsbParam.Visibility = Visibility.Collapsed;
                tbAddress.Visibility = Visibility.Collapsed;
                grid1.RowDefinitions[3].Height = new GridLength(0, GridUnitType.Pixel);
                gridDAQWORX.Visibility = Visibility.Collapsed;
                gridLogin.Visibility = Visibility.Collapsed;
                gridGPIB.Visibility = Visibility.Collapsed;
                // This default height is replaced with 165 in the Modbus case below.
                grid1.RowDefinitions[4].Height = new GridLength(198, GridUnitType.Pixel);
                if (DeviceHelper.IsModbusDevice(deviceType)) {
                    // Modbus serial devices are forced to RS-232C and never show the serial
                    // address row.
                    cbSerialCommunicationType.SelectedItem = "RS-232C";
                    cbSerialAddress.Visibility = Visibility.Collapsed;
                    lbSerialAddress.Visibility = Visibility.Collapsed;
                    gridSerial.RowDefinitions[5].Height = new GridLength(0, GridUnitType.Pixel);
                    gridModbus.Visibility = Visibility.Visible;
                    grid1.RowDefinitions[4].Height = new GridLength(165, GridUnitType.Pixel);
                    grid1.RowDefinitions[5].Height = new GridLength(99, GridUnitType.Pixel);
                }
                else {
                    // The address row is shown only for RS-422/RS-485, the same rule as
                    // OnSerialCommunicationTypeChanged.
                    if (cbSerialCommunicationType.SelectedItem.ToString() == "RS-232C") {
                        cbSerialAddress.Visibility = Visibility.Collapsed;
                        lbSerialAddress.Visibility = Visibility.Collapsed;
                        gridSerial.RowDefinitions[5].Height = new GridLength(0, GridUnitType.Pixel);
                    }
                    else {
                        cbSerialAddress.Visibility = Visibility.Visible;
                        lbSerialAddress.Visibility = Visibility.Visible;
                        gridSerial.RowDefinitions[5].Height = new GridLength(33, GridUnitType.Pixel);
                    }
                    gridModbus.Visibility = Visibility.Collapsed;
                    grid1.RowDefinitions[4].Height = new GridLength(198, GridUnitType.Pixel);
                    grid1.RowDefinitions[5].Height = new GridLength(0, GridUnitType.Pixel);
                }
            }
            else if (selectedCommType == "Ethernet") {
                grid1.RowDefinitions[4].Height = new GridLength(198, GridUnitType.Pixel);
                gridSerial.Visibility = Visibility.Collapsed;
                gridGPIB.Visibility = Visibility.Collapsed;
                lbAddress.Visibility = Visibility.Visible;
                lbUsbParam.Visibility = Visibility.Hidden;
                tbAddress.Visibility = Visibility.Visible;
                grid1.RowDefinitions[3].Height = new GridLength(33, GridUnitType.Pixel);
                grid1.RowDefinitions[5].Height = new GridLength(0, GridUnitType.Pixel);
                // Ethernet Modbus hides the login block, so row 4 shrinks to 0 and row 5 opens to
                // 99 for the Modbus settings.
                if (DeviceHelper.IsModbusDevice(deviceType)) {
                    gridModbus.Visibility = Visibility.Visible;
                    gridDAQWORX.Visibility = Visibility.Collapsed;
                    gridLogin.Visibility = Visibility.Collapsed;
                    grid1.RowDefinitions[4].Height = new GridLength(0, GridUnitType.Pixel);
                    grid1.RowDefinitions[5].Height = new GridLength(99, GridUnitType.Pixel);
                }
                else {
                    gridModbus.Visibility = Visibility.Collapsed;
                    gridDAQWORX.Visibility = Visibility.Collapsed;
                    gridLogin.Visibility = Visibility.Visible;
                    grid1.RowDefinitions[4].Height = new GridLength(99, GridUnitType.Pixel);
                }
            }
            else if (selectedCommType == "GPIB") {
                gridSerial.Visibility = Visibility.Collapsed;
                gridGPIB.Visibility = Visibility.Visible;
                lbAddress.Visibility = Visibility.Collapsed;
                lbUsbParam.Visibility = Visibility.Collapsed;
                tbAddress.Visibility = Visibility.Collapsed;
                grid1.RowDefinitions[3].Height = new GridLength(0, GridUnitType.Pixel);
                grid1.RowDefinitions[4].Height = new GridLength(33, GridUnitType.Pixel);
                grid1.RowDefinitions[5].Height = new GridLength(0, GridUnitType.Pixel);
                gridLogin.Visibility = Visibility.Collapsed;
                gridModbus.Visibility = Visibility.Collapsed;
                gridDAQWORX.Visibility = Visibility.Collapsed;
                // GPIB shows only the address selector, using a 33-pixel row 4 and no address line
                // or Modbus row.
                gridLogin.Visibility = Visibility.Collapsed;
            }
            else if (selectedCommType == "USB") {
                // USB uses the Ethernet login layout but swaps the address label for the USB
                // parameter label; Hidden keeps the swapped label's space.
                grid1.RowDefinitions[4].Height = new GridLength(198, GridUnitType.Pixel);
                gridSerial.Visibility = Visibility.Collapsed;
                gridGPIB.Visibility = Visibility.Collapsed;
                lbAddress.Visibility = Visibility.Hidden;
                lbUsbParam.Visibility = Visibility.Visible;
                tbAddress.Visibility = Visibility.Visible;
                grid1.RowDefinitions[3].Height = new GridLength(33, GridUnitType.Pixel);
                grid1.RowDefinitions[5].Height = new GridLength(0, GridUnitType.Pixel);
                gridModbus.Visibility = Visibility.Collapsed;
                gridDAQWORX.Visibility = Visibility.Collapsed;
                gridLogin.Visibility = Visibility.Visible;
                grid1.RowDefinitions[4].Height = new GridLength(99, GridUnitType.Pixel);
            }
        }

        /// <summary>
        /// Asks the model for a controller in a fixed order: DC power, DC load, TAC power, then TAC
        /// load. The first non-null controller picks the control panel and dialog size, for example
        /// 910 by 550 for TAC power. If none is found, no dialog opens.
        /// </summary>
        private void OnControl(object sender, RoutedEventArgs e) {
            IDevCommon device_instance = null;
            DevControlPanelBase contorl_panel = default;
            Tuple<int, int> size = new Tuple<int, int>(400, 500);

            var dcpower = dataModel.GetDeviceController<IDevDCPower>();
            device_instance = dcpower;
            if (dcpower != null) {
                contorl_panel = new DevDCPowerControlPanel(device_instance as IDevDCPower);
                size = Tuple.Create(400, 440);
            }
            else {
                var dcload = dataModel.GetDeviceController<IDevDCLoad>();
                device_instance = dcload;
                if (dcload != null) {
                    contorl_panel = new DevDCLoadControlPanel(device_instance as IDevDCLoad);
                    size = Tuple.Create(400, 470);
                }
                else {
                    var tacpower = dataModel.GetDeviceController<IDevTACPower>();
                    device_instance = tacpower;
                    if (tacpower != null) {
                        contorl_panel = new DevTACPowerControlPanel(device_instance as IDevTACPower);
                        size = Tuple.Create(910, 550);
                    }
                    else {
                        var tacload = dataModel.GetDeviceController<IDevTACLoad>();
                        device_instance = tacload;
                        if (tacload != null) {
                            contorl_panel = new DevTACLoadControlPanel(device_instance as IDevTACLoad);
                            size = Tuple.Create(910, 580);
                        }
                    }
                }
            }

            if (contorl_panel != null) {
                // The panel receives model updates only while the modal dialog is open; the
                // handler is removed after ShowDialog returns, so the closed panel is no longer
                // called.
                dataModel.DataUpdateEvent += contorl_panel.UpdateData;
                var dlg = new CustomWindow.CustomResizableDialog(Application.Current.MainWindow, "设备控制", false, contorl_panel);
                dlg.Width = size.Item1;
                dlg.Height = size.Item2;
                dlg.ShowDialog();
                dataModel.DataUpdateEvent -= contorl_panel.UpdateData;
            }
        }
    }
}
