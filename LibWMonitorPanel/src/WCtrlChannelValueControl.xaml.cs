/*
 * A WPF control that shows control-channel values through a data model used as its binding source,
 * and lets the user send those values or a protect command to a device. Setup, Start, Stop,
 * UpdateData, UpdateSetting, UpdateCursor and Reset all pass straight to that model. The two
 * button handlers need Device to be set first; while it is null they report failure without
 * calling the model.
 */
using MelviRix.Data.Core;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Script;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MelviRix.Monitor
{
    /// <summary>
    /// WCtrlChannelValueControl.xaml 的交互逻辑
    /// </summary>
    public partial class WCtrlChannelValueControl : UserControl, IMonitor
    {
        /// <summary>
        /// Built in the constructor and set as DataContext, so every XAML binding and every
        /// lifecycle call goes to this one model.
        /// </summary>
        private CtrlChannelValueDataModel dataModel;
        public IVirtualDevice Device { get; set; }
        public EventHandler DisplaySettingChanged;
        private bool editable = true;

        /// <summary>
        /// Write-only switch that shows or hides the first grid column; Hidden keeps the column's
        /// layout space, so the other columns don't shift.
        /// </summary>
        public bool Editable
        {
            set
            {
                editable = value;
                this.dataGrid.Columns[0].Visibility = editable ? Visibility.Visible : Visibility.Hidden;
            }
        }

        public WCtrlChannelValueControl()
        {
            InitializeComponent();
            this.Device = null;
            this.dataModel = new CtrlChannelValueDataModel();
            this.DataContext = dataModel;
        }

        public void Reset()
        {
            this.dataModel.Reset();
        }

        public void SetValueTransTables(List<string> transChNameList, List<string> transTbNameList, List<NameValueTable> transTables)
        {
            this.dataModel.SetValueTransTables(transChNameList, transTbNameList, transTables);
        }
        
        /// <summary>
        /// success stays false when no device is set, so a missing device shows the same error
        /// dialog as a failed send.
        /// </summary>
        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            bool success = false;
            if (this.Device != null)
            {
                success = this.dataModel.SendData(this.Device);
            }
            if (!success)
            {
                MessageDialog.ShowError(Application.Current.MainWindow, "输出数据失败，请重试！");
            }

        }

        /// <summary>
        /// Sends the protect command instead of the channel values; failure and a missing device
        /// give the same error text as btnSend_Click.
        /// </summary>
        private void btnPauseOutput_Click(object sender, RoutedEventArgs e)
        {
            bool success = false;
            if (this.Device != null)
            {
                success = this.dataModel.SendProtect(this.Device);
            }
            if (!success)
            {
                MessageDialog.ShowError(Application.Current.MainWindow, "输出数据失败，请重试！");
            }
        }
        public void Setup(IDataProvider dataProvider, DisplaySetting displaySetting, int groupNo)
        {
            this.dataModel.Setup(dataProvider, displaySetting, groupNo);
            // Makes the grid re-read ItemsSource from the model, so it shows whatever collection
            // Setup left in place even if the model raised no change notice.
            this.dataGrid.GetBindingExpression(ItemsControl.ItemsSourceProperty).UpdateTarget();
            // Setup always leaves the first column hidden; a later Editable = true shows it again.
            this.Editable = false;
        }

        public void Start()
        {
            dataModel.Start();
        }

        public void Stop()
        {
            dataModel.Stop();
        }

        public void UpdateData(bool flush)
        {
            dataModel.UpdateData(flush);
        }

        public void UpdateSetting(DisplaySetting setting, int groupNo, bool flush = true)
        {
            dataModel.UpdateSetting(setting, groupNo, flush);
        }

        public void UpdateCursor(long cursorA, long cursorB)
        {
            dataModel.UpdateCursor(cursorA, cursorB);
        }
    }
}
