/*
 * Moves an oscilloscope configuration between an on-screen setup panel and a device reached at a
 * host. Setup must run first: it stores the host and device type that both button handlers read,
 * and loads the panel. Send reads the panel's configuration and channel lists, opens the device,
 * sends the configuration and closes it. Receive opens the device, reads its configuration,
 * applies it to the panel's current configuration and reloads the panel. On success each handler
 * raises its optional event and then shows a message; any failed step shows an error instead.
 */
using Newtonsoft.Json;

using MelviRix.Message;
using MelviRix.Osci;
using MelviRix.Test.Base;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace MelviRix.Test.Panel.Common
{
    /// <summary>
    /// OsciSimpleSetupDialog.xaml 的交互逻辑
    /// </summary>
    public partial class OsciSimpleSetupDialog : CustomWindow.EssentialWindow
    {
        /// <summary>
        /// Used only if Setup is never called; Setup replaces it, and both handlers build the
        /// device object and type from it.
        /// </summary>
        private int devType = 0x20110102;
        private string host;
        /// <summary>
        /// Passed to the panel by Setup, and overwritten through out parameters each time the
        /// panel's GetDevice runs, so both lists hold what the panel last reported.
        /// </summary>
        private List<int> UChList = new List<int>();
        private List<int> IChList = new List<int>();

        /// <summary>
        /// Optional listeners, raised with null event data only after a successful send or receive
        /// and before the message box opens.
        /// </summary>
        public EventHandler OnSendDeviceSetting;
        public EventHandler OnRecvDeviceSetting;

        #region Constructor
        public OsciSimpleSetupDialog(Window owner)
        {
            InitializeComponent();

            // Makes the window the binding source for its own XAML.
            DataContext = this;

            this.MinimizeButtonState = CustomWindow.WindowButtonState.Hidden;
            this.MaximizeButtonState = CustomWindow.WindowButtonState.Hidden;

            this.Owner = owner;

            // Stays empty until Setup supplies the real host.
            this.host = "";

            OnSendDeviceSetting = null;
            OnRecvDeviceSetting = null;
        }
        #endregion Constructor

        #region Public Functions
        /// <summary>
        /// Must be called before either button is used; on the first call the channel lists are
        /// still empty, so the panel starts from them.
        /// </summary>
        public void Setup(OsciDevice device, string host, int devType)
        {
            this.host = host;
            this.devType = devType;
            this.setupPanel.Setup(device, this.IChList, this.UChList);
        }
        #endregion Public Functions

        #region Private Functions
        #endregion Private Functions

        #region Event Handlers
        private void EssentialWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Puts keyboard focus on the first focusable element when the window opens.
            this.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }

        /// <summary>
        /// Gives the base window the element to place its title-bar buttons in.
        /// </summary>
        protected override System.Windows.Controls.Decorator GetWindowButtonsPlaceholder()
        {
            return this.WindowButtonsPlaceholder;
        }

        private void Header_MouseMove(object sender, MouseEventArgs e)
        {
            // WPF's DragMove throws unless the left button is down, so the drag starts only while
            // it is pressed.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            bool success = false;
            // A null result leaves success false, so the handler falls through to the error
            // message.
            IOsciConfig device = OsciDeviceHelper.MakeOsciConfig(devType);
            OsciDeviceType osciDevType = DeviceHelper.ConvertDevType(devType);
            if (device != null)
            {
                // Load OsciDevice in panel
                OsciDevice devCfg = setupPanel.GetDevice(out this.IChList, out this.UChList);
                // Open osciDevice
                success = device.Open(host, osciDevType);
                // The send is tried only after a successful open, and the device is closed right
                // after the send.
                if (success)
                {
                    // Send config
                    success = device.SendConfig(devCfg);
                    device.Close();
                }
            }
            // True only when the device object was created, the open succeeded and the send
            // succeeded.
            if (success)
            {
                // The handler is optional, so it is checked for null before being raised.
                if (OnSendDeviceSetting != null)
                    OnSendDeviceSetting(this, null);
                MessageDialog.ShowMessage(this, 1010);
            }
            else
                MessageDialog.ShowError(this, 3043);
        }

        private void btnRecv_Click(object sender, RoutedEventArgs e)
        {
            bool success = false;
            IOsciConfig device = OsciDeviceHelper.MakeOsciConfig(devType);
            OsciDeviceType osciDevType = DeviceHelper.ConvertDevType(devType);
            if (device != null)
            {
                // Load OsciDevice in panel
                OsciDevice devCfgPanl;
                // Set to null so the variable is assigned even when the receive is never reached.
                OsciDevice devCfg = null;
                // Open osciDevice
                success = device.Open(host, osciDevType);
                if (success)
                {
                    // Receive config
                    success = device.RecvConfig(null, out devCfg);
                }
                // The panel's current configuration is taken first, updated from the received one
                // and then reloaded with the lists GetDevice just refreshed.
                if (success)
                {
                    devCfgPanl = this.setupPanel.GetDevice(out this.IChList, out this.UChList);
                    // align
                    devCfgPanl.UpdateSetting(devCfg);
                    // update panel
                    this.setupPanel.Setup(devCfgPanl, this.IChList, this.UChList);
                }
                device.Close();
            }
            if (success)
            {
                if (OnRecvDeviceSetting != null)
                    OnRecvDeviceSetting(this, null);
                MessageDialog.ShowMessage(this, 1011);
            }
            else
                MessageDialog.ShowError(this, 3044);
        }
        #endregion Event Handlers
    }
}
