/*
 * Edits a test with a basic setting panel and a channel setting panel, with no device list step on
 * save. The host calls Setup, which builds the data model, then Open, which loads the setting from
 * the test server and wraps it when it is a trend statistic setting. OnSave takes the panel input,
 * stores the wrapper's extra data if any, then adds the test in Create mode or updates it in Edit
 * mode and notifies the host. Close releases the test on the server in every mode but Create.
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
    /// WorkPanelLowSpeedTest.xaml 的交互逻辑
    /// </summary>
    public partial class WorkPanelLowSpeedTest : UserControl, IWorkPanel
    {
        /// <summary>
        /// Set in Setup; every server call below reads the node id and mode from it.
        /// </summary>
        private WorkPanelTestDataModel dataModel = null;

        private PanelEventHandler panelEvent = null;
		private TestSetting setting = null;
		private TrendStatisticTestSetting tsSetting = null;

		public WorkPanelLowSpeedTest()
		{
			InitializeComponent();
			// OK follows the validity of the test name in the basic panel.
			basicSettingPanel.TestNameValidChangedEvent += (valid) =>
			{
				btnOK.IsEnabled = valid;
			};
		}

        public void Open()
        {
            // A failed load shows an error and asks the host to close this panel.
            if (LoadSetting(dataModel.Node.ID, dataModel.Node.Type, out setting) == false)
            {
                if (panelEvent != null)
                {
                    panelEvent(this, WorkPanelEventType.Close, null);
                }
                return;
            }


			ObservableCollection<TestParamItem> paramSource = null;
			// Only a setting whose ClassName matches is wrapped; the field then points at the
			// wrapper's Setting and its parameter list is passed on.
			if (setting.ClassName == "TrendStatisticTestSetting")
			{
				this.tsSetting = new TrendStatisticTestSetting(setting);
				paramSource = tsSetting.paramSource;
				this.setting = tsSetting.Setting;
			}
			// This panel passes false where the other work panels pass true.
			basicSettingPanel.Setup(dataModel.ServerDataModel, setting, dataModel.PanelMode, false, paramSource);


			// The channel panel is sized by the setting's group count.
			channelSettingPanel.Setup(setting.Groups.Count,
                dataModel.ServerDataModel, setting, dataModel.PanelMode, "");

        }

        public void Close()
        {
            // Only non-Create modes send CloseTest.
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
            // Both panels write their edits back before the setting is sent.
            basicSettingPanel.Finish();
            channelSettingPanel.Finish();

			if (tsSetting != null)
			{
				// Only a setting wrapped in Open has extra data to store.
				tsSetting.StoreExtData();
			}

			long testID = -1;
            // Create writes the id from AddTest to the node for the Create event; View sends
            // nothing, and a zero result raises Update.
            ErrorCode error = TestServiceExecutor.Execute((client) =>
            {
                if (dataModel.PanelMode == WorkPanelMode.Create)
                {
                    client.AddTest(setting, out testID);
                    dataModel.Node.ID = testID;
                }
                else if (dataModel.PanelMode == WorkPanelMode.Edit )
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
                // A non-zero code shows an error dialog with the panel's Name as argument.
                MessageDialog.ShowError(Application.Current.MainWindow, (int)error, new object[] { this.Name });
            }
        }

        private bool LoadSetting(long testID, long testType, out TestSetting testSetting)
        {
            TestSetting setting = null;
            // Loads into a local, since an out parameter cannot be used in a lambda, and hands it
            // out only on success.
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
    }
}
