/*
 * Edits a test through the test server in Create, Edit or View mode. The host calls Setup first to
 * build the data model and store the event callback, then Open, which loads the setting with
 * OpenTest and hands it to the basic setting panel. OnSave collects the panel input, rebuilds the
 * device id list, then adds or updates the test and reports Create or Update through the callback.
 * Close sends CloseTest except in Create mode, and any server error is shown in a dialog on the
 * main window.
 */
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Panel.Utility;
using MelviRix.TestServer;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;


namespace MelviRix.Test.Panel
{
    /// <summary>
    /// WorkPanelHighSpeedTest.xaml 的交互逻辑
    /// </summary>
    public partial class WorkPanelHighSpeedTest : UserControl, IWorkPanel
    {
        /// <summary>
        /// Built by Setup and read by Open, Close and OnSave, so Setup must run before any of them.
        /// </summary>
        private WorkPanelTestDataModel dataModel = null;

        private PanelEventHandler panelEvent = null;
		private TestSetting setting = null;
        private TrendWaveStatisticTestSetting twSetting = null;
		private ObservableCollection<User> userList = new ObservableCollection<User>();

		public WorkPanelHighSpeedTest()
        {
            InitializeComponent();
			// The OK button is enabled only while the basic panel reports a valid test name.
			basicSettingPanel.TestNameValidChangedEvent += (valid) =>
			{
				btnOK.IsEnabled = valid;
			};
		}

        public void Open()
        {
            // If the load fails, an error dialog has already been shown; the Close event asks the
            // host to drop the panel, and nothing else is set up.
            if (LoadSetting(dataModel.Node.ID, dataModel.Node.Type, out setting) == false)
            {
                if (panelEvent != null)
                {
                    panelEvent(this, WorkPanelEventType.Close, null);
                }
                return;
            }
            // Each open starts on the first tab.
            tabCtrlItem.SelectedIndex = 0;

			ObservableCollection<TestParamItem> paramSource = null;
			// Only a setting whose ClassName matches is wrapped; from then on the field holds the
			// wrapper's Setting, so OnSave sends that object, and the wrapper's parameter list
			// goes to the panel (null otherwise).
			if (setting.ClassName == "TrendWaveStatisticTestSetting")
			{
				this.twSetting = new TrendWaveStatisticTestSetting(setting);
				paramSource = twSetting.paramSource;

				this.setting = twSetting.Setting;
			}

			basicSettingPanel.Setup(dataModel.ServerDataModel, setting, dataModel.PanelMode, true, paramSource);
        }

        public void Close()
        {
            // Every mode except Create sends CloseTest for the node id.
            if (dataModel.PanelMode != WorkPanelMode.Create)
            {
                TestServiceExecutor.Execute((client) =>
                {
                    client.CloseTest(dataModel.Node.ID);
                });
            }
        }

        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
			string ownerName = "";
			// The owner name stays empty unless the node is a TestNode, whose OwnerID is resolved
			// through the server data model.
			if (node is TestNode)
			{
				long uid = (node as TestNode).OwnerID;
				ownerName = serverDataModel.GetUserName(uid);
			}
            dataModel = new WorkPanelTestDataModel(serverDataModel, node, subNodes, mode, ownerName);

            this.panelEvent = panelEvent;
            this.DataContext = dataModel;
        }

        public bool IsSupportedNodeType(long nodeType)
        {
            // Only node type 17 is accepted.
            return nodeType == 17;
        }

        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            switch (mode)
            {
                case WorkPanelMode.Create:
                case WorkPanelMode.Edit:
                case WorkPanelMode.View:
                    return true;
                default:
                    return false;
            }
        }

        public bool IsSupportedSubType(string subType)
        {
            return false;
        }

        public bool CanClose()
        {
            return true;
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            if (panelEvent != null)
            {
                panelEvent(this, WorkPanelEventType.Close, null);
            }
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Finish runs first so that DevSetting, read next, reflects what was entered in the
            // panel.
            basicSettingPanel.Finish();

            setting.UpdateDeviceIdList(MakeUsedDeviceIDList(basicSettingPanel.DevSetting));

			if (twSetting != null)
			{
				// Only for a wrapped setting: the device picked out by ExtractOsciDevice is stored
				// on the wrapper before StoreExtData writes its extra data.
				twSetting.Device = DeviceSettingHelper.ExtractOsciDevice(this.basicSettingPanel.DevSetting);
				twSetting.StoreExtData();
			}

			// Create adds the test and writes its id to the node for the Create event; Edit updates
			// it; in View mode nothing is sent, yet a zero error still raises the Update event.
			ErrorCode error = 0;
			long testID = -1;
            // error takes the value returned by Execute, assigned after the lambda has finished.
            error = TestServiceExecutor.Execute((client) =>
            {
                if (dataModel.PanelMode == WorkPanelMode.Create)
                {
                    client.AddTest(setting, out testID);
                    dataModel.Node.ID = testID;
                }
                else if (dataModel.PanelMode == WorkPanelMode.Edit)
                {
                    error = client.UpdateTest(setting);
                }

            });

            if (error == 0)
            {
                if (panelEvent != null)
                {
                    panelEvent(this, (dataModel.PanelMode == WorkPanelMode.Create) 
                        ? WorkPanelEventType.Create 
                        : WorkPanelEventType.Update, dataModel.Node);
                }
            }
            else
            {
                // The panel's Name is passed as the message argument.
                MessageDialog.ShowError(Application.Current.MainWindow, (int)error, new object[] { this.Name });
            }
        }

        private bool LoadSetting(long testID, long testType, out TestSetting testSetting)
        {
            TestSetting setting = null;
            // The lambda writes a local because an out parameter cannot be used inside a lambda;
            // it is copied to testSetting only when the call returns zero.
            ErrorCode error = TestServiceExecutor.Execute((client) =>
            {
                client.OpenTest(testID, testType, out setting);
            });

            if (error == 0)
            {
                testSetting = setting;
            }
            else
            {
                testSetting = null;
                MessageDialog.ShowError(Application.Current.MainWindow, (int)error);
            }

            return (error == 0);
        }

        private List<long> MakeUsedDeviceIDList(DeviceSetting fastDev)
        {
            // The fast device goes first: slow ids [5, 9] and fast id 3 give [3, 5, 9]; a null
            // fast device leaves only the slow ids.
            List<long> devIds = setting.ExtractUsedSlowDeviceIdList();

            if (fastDev != null)
            {
                devIds.Insert(0, fastDev.ID);
            }

            return devIds;
        }
    }
}
