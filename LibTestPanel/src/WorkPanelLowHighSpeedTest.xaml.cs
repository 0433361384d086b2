/*
 * Lets a test be created, edited or viewed with both a basic setting panel and a channel setting
 * panel. Setup must run before Open: it builds the data model, resolves the owner name and keeps
 * the host callback. Open fetches the setting from the test server, wraps it when it is a
 * trend-wave statistic setting, and sets up both panels with it. OnSave gathers input from both
 * panels, writes the device id list and any extra data, then adds or updates the test and signals
 * the host; Close releases the test on the server unless in Create mode.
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
    /// WorkPanelLowHighSpeedTest.xaml 的交互逻辑
    /// </summary>
    public partial class WorkPanelLowHighSpeedTest : UserControl, IWorkPanel
    {
        /// <summary>
        /// Created in Setup; Open, Close and OnSave dereference it, so they need Setup to have run.
        /// </summary>
        private WorkPanelTestDataModel dataModel = null;

        private PanelEventHandler panelEvent = null;
		private TestSetting setting = null;
		private TrendWaveStatisticTestSetting twSetting = null;

		public WorkPanelLowHighSpeedTest()
		{
            InitializeComponent();
			// Keeps OK disabled while the test name entered in the basic panel is invalid.
			basicSettingPanel.TestNameValidChangedEvent += (valid) =>
			{
				btnOK.IsEnabled = valid;
			};
		}

        public void Open()
        {
            // On failure the host gets a Close event and neither panel is set up.
            if (LoadSetting(dataModel.Node.ID, dataModel.Node.Type, out setting) == false)
            {
                if (panelEvent != null)
                {
                    panelEvent(this, WorkPanelEventType.Close, null);
                }
                return;
            }

			ObservableCollection<TestParamItem> paramSource = null;
			// When wrapped, this.setting is replaced by the wrapper's Setting, so both panels and
			// the later save work on that object.
			if (setting.ClassName == "TrendWaveStatisticTestSetting")
			{
				this.twSetting = new TrendWaveStatisticTestSetting(setting);
				paramSource = twSetting.paramSource;

				this.setting = twSetting.Setting;
			}

			basicSettingPanel.Setup(dataModel.ServerDataModel, setting, dataModel.PanelMode, true, paramSource);


			// The channel panel is given the number of groups in the setting.
			channelSettingPanel.Setup(setting.Groups.Count,
                dataModel.ServerDataModel, setting, dataModel.PanelMode, "");
        }

        public void Close()
        {
            // No CloseTest is sent in Create mode.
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
			// Non-TestNode nodes get an empty owner name.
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
            // Both panels must finish before the device list is built, so their edits are in the
            // setting that is sent.
            basicSettingPanel.Finish();
            channelSettingPanel.Finish();

            setting.UpdateDeviceIdList(MakeUsedDeviceIDList(basicSettingPanel.DevSetting));

			if (twSetting != null)
			{
				// The wrapper gets the device from ExtractOsciDevice and stores its extra data
				// only when the setting was wrapped in Open.
				twSetting.Device = DeviceSettingHelper.ExtractOsciDevice(this.basicSettingPanel.DevSetting);
				twSetting.StoreExtData();
			}

			long testID = -1;
            // In Create mode AddTest returns the new id, written to the node so the Create event
            // carries it; in View mode nothing is sent and a zero result still raises Update.
            ErrorCode error = TestServiceExecutor.Execute((client) =>
            {
                if (dataModel.PanelMode == WorkPanelMode.Create)
                {
                    client.AddTest(setting, out testID);
                    dataModel.Node.ID = testID;
                }
                else if (dataModel.PanelMode == WorkPanelMode.Edit)
                {
                    client.UpdateTest(setting);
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
                // Any non-zero code from Execute opens an error dialog naming this panel.
                MessageDialog.ShowError(Application.Current.MainWindow, (int)error, new object[] { this.Name });
            }
        }

        private bool LoadSetting(long testID, long testType, out TestSetting testSetting)
        {
            TestSetting setting = null;
            // A local receives the loaded setting since the lambda cannot write the out parameter;
            // it is passed out only on success.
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
            // Places the fast device id ahead of the slow ids, e.g. slow [4, 8] and fast 2 give
            // [2, 4, 8].
            List<long> devIds = setting.ExtractUsedSlowDeviceIdList();

            if (fastDev != null)
            {
                devIds.Insert(0, fastDev.ID);
            }

            return devIds;
        }
    }
}
