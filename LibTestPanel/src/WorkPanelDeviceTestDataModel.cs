/*
 * Builds a live device test from one device's setting and feeds its monitor data to the panel.
 * OpenTest turns the device's channels into a grouped TestSetting and starts the timer that
 * refreshes the view. StartTest asks the test service to start the device, takes the test ID it
 * returns and connects a DeviceControllerManager for that ID. StopTest stops the run on the
 * service. Events from the low-speed monitor decide whether the control buttons show and pass
 * fresh data to subscribers. Statistics, binary export and reports do nothing for this kind of
 * test.
 */
using System;
using System.Collections.Generic;
using System.Windows;

using MelviRix.Data.Core;
using MelviRix.Message;
using MelviRix.TestServer;
using MelviRix.Test.Base;
using MelviRix.Test.Panel.DeviceController;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelviRix.Test.Panel
{
    class WorkPanelDeviceTestDataModel : WorkPanelTestRunnerDataModel
    {
        /// <summary>
        /// Stays null until StartTest succeeds, so the controller lookups below return false or
        /// null before a test is started.
        /// </summary>
        protected DeviceControllerManager deviceControllerManager = null;

        public DeviceSetting DevSetting
        {
            get { return Node as DeviceSetting; }
        }

        /// <summary>
        /// Raised on each monitor update with the monitor's current data provider as the argument.
        /// </summary>
        public EventHandler<IDataProvider> DataUpdateEvent { get; set; }

        /// <summary>
        /// The setter is private and raises no notification, so each change is followed by an
        /// explicit OnPropertyChanged call.
        /// </summary>
        public Visibility ControlButtonVisibility { get; private set; }

        public WorkPanelDeviceTestDataModel(IServerDataModel serverDataModel
            , Node node, List<Node> subNodes, WorkPanelMode mode)
            : base(serverDataModel, node, mode)
        {
            // Both monitor events are wired here, so any later monitor activity for this model
            // drives button visibility and data forwarding.
            lowSpeedMonitorDataModel.OnDataProviderReady += (sender, args) => OnDataProviderReady();
            lowSpeedMonitorDataModel.OnDataUpdated += (sender, args) => OnDataUpdated();
            // The buttons start hidden and become visible only once the data provider reports
            // ready and the device supports a controllable interface.
            ControlButtonVisibility = Visibility.Hidden;
        }

        public override ErrorCode OpenTest()
        {
            // The setting built here is the one StartTest sends to the service, so OpenTest must
            // run first.
            Setting = ConstructTestSetting();

            // 初始化测试环境
            Initialize();

            // No run has started yet, so the start time is held at the maximum value until
            // StartTest succeeds.
            testStartTime = DateTime.MaxValue;

            // 开始定时更新界面数据
            updateDataTimer.Start();

            return ErrorCode.SUCCESS;
        }

        public override ErrorCode CloseTest()
        {
            // 结束定时更新界面数据
            updateDataTimer.Stop();

            return ErrorCode.SUCCESS;
        }

        public override ErrorCode StartTest()
        {
            // Stays -1 unless the service call assigns it; it is only applied to the setting on
            // success.
            long testID = -1;
            ErrorCode retCode = TestServiceExecutor.Execute(client =>
            {
                client.StartTestDevice(Setting, out testID);
            });
            // On failure nothing below runs, so there is no device controller and no new start
            // time.
            if (retCode == ErrorCode.SUCCESS)
            {
                // 覆写测试ID
                Setting.ID = testID;

                // 初始化测试环境
                Initialize();

                // 连接 DeviceController
                deviceControllerManager = new DeviceControllerManager(testID);

                // Display settings load only after the controller manager exists for the new test
                // ID.
                lowSpeedMonitorDataModel.LoadDisplaySetting();

                // 开始计时
                testStartTime = DateTime.Now;

                (Application.Current.MainWindow as IBusyIndicator).ShowProgressIndicator(Resource.IDS_LinkToDevice);
            }
            return retCode;
        }

        public override ErrorCode StopTest()
        {
            ErrorCode retCode = TestServiceExecutor.Execute(client =>
            {
                // The channel's current timeout is saved so the one-minute limit applies to this
                // stop call alone.
                TimeSpan timeout = client.InnerChannel.OperationTimeout;
                client.InnerChannel.OperationTimeout = new TimeSpan(0, 1, 0);    // 设置等待时间为1分钟
                // With no setting there is no test ID to stop, so the call is skipped and only the
                // timeout is changed and restored.
                if (Setting != null) client.StopTestDevice(Setting.ID);
                client.InnerChannel.OperationTimeout = timeout;
            });

            // Buttons are hidden whatever code the service returned.
            ControlButtonVisibility = Visibility.Hidden;
            OnPropertyChanged("ControlButtonVisibility");

            return retCode;
        }

        public override void ExecStatistic()
        {
            // 实时数据不作统计
        }

        public override void ExportBinary(string path)
        {
            // 实时数据不导出二进制
        }

        public override void GenerateReport(SystemData sysData, JToken obj)
        {
            // 实时数据不生成报表
        }

        public bool IsSupportDevInterface<DevInterface>()
            where DevInterface : class, DriverEx.IDevCommon
        {
            // Checks the device's controller by the device name and returns false when no manager
            // exists yet.
            return deviceControllerManager?.GetDeviceController<DevInterface>(DevSetting.Name) != null;
        }

        public DevInterface GetDeviceController<DevInterface>()
            where DevInterface : class, DriverEx.IDevCommon
        {
            return deviceControllerManager == null ? null : deviceControllerManager.GetDeviceController<DevInterface>(DevSetting.Name);
        }

        private TestSetting ConstructTestSetting()
        {
            // Many fields get fixed values; only the name, timestamps and empty group list depend
            // on the current device.
            TestSetting testSetting = new TestSetting() { ID = 0, Type = 17,        // 设备性能测试
                ParentID = 0, ParentType = 4,
                DisplayName = "", Name = DevSetting.Name,
                CreateTime = DateTime.Now, UpdateTime = DateTime.Now,
                OwnerID = 1, Category = "category01", ProductName = "productName01",
                ProductType = "productType01", ProductCategory = "productCategory01",
                SampleNo = "sampleNo01", ProductNo = "productNo01",
                FileNo = "fileNo01", ProjectNo = "projectNo01", StartTime = DateTime.MinValue,
                EndTime = DateTime.MinValue, Comment = "comment01", Interval = 1.000, Status = TestRunStatus.初始化完成,
                Groups = new System.Collections.ObjectModel.ObservableCollection<TestGroupSetting>()
            };

            // index numbers the groups and column counts channels in the current group.
            int index = 0;
            int column = 0;
            TestGroupSetting group = null;
            for (int i = 0; i < DevSetting.Channels.Count; i++)
            {
                if (group == null)
                {
                    group = new TestGroupSetting()
                    {
                        Name = string.Format("Group{0}", index + 1),
                        Channels = new System.Collections.ObjectModel.ObservableCollection<TestChannelSetting>()
                    };
                    testSetting.Groups.Add(group);
                }

                DeviceChannelSetting channel = DevSetting.Channels[i];
                var testChannel = new TestChannelSetting()
                {
                    DevID = DevSetting.ID,
                    DevChID = channel.ID,
                    BenchID = -1,
                    TerminalID = -1,
                    Name = channel.Channel.tagComment,
                    Terminal = default(BenchTerminalSetting),
                    Channel = channel
                };
                group.Channels.Add(testChannel);

                column++;
                // Each group takes 50 channels: 120 channels give Group1 and Group2 with 50 each
                // and Group3 with 20.
                if (column >= 50)
                {
                    column = 0;
                    index++;
                    group = null;
                    // After the 50th full group the loop stops, so at most 2500 channels are
                    // included and any further ones are left out.
                    if (testSetting.Groups.Count >= 50) break;
                }
            }
            return testSetting;
        }

        private void OnDataProviderReady()
        {
            // Any one of the four power or load interfaces is enough to show the controls.
            if (IsSupportDevInterface<DriverEx.IDevDCPower>()
                || IsSupportDevInterface<DriverEx.IDevDCLoad>()
                || IsSupportDevInterface<DriverEx.IDevTACLoad>()
                || IsSupportDevInterface<DriverEx.IDevTACPower>())
            {
                ControlButtonVisibility = Visibility.Visible;
                OnPropertyChanged("ControlButtonVisibility");
            }
        }

        private void OnDataUpdated()
        {
            // Forwards only when something has subscribed.
            DataUpdateEvent?.Invoke(this, lowSpeedMonitorDataModel.GetDataProvider());
        }
    }
}
