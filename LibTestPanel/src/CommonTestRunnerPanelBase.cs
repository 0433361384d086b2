/*
 * Base for work-mode panels that run a test. It keeps the test-runner data model given to
 * SetupDataModel, and almost every helper reads that model, so SetupDataModel must run before
 * them. The helpers cover user permissions, picture panel setup, report templates and remote
 * report building, the device list, and loading child test settings from the test service. CSV
 * export, binary export and range statistics run several exporters or calculators one after
 * another: each one's completion callback starts the next. The statistics panel is created on
 * first use and stays cached in a field, which the cursor handler and Close also use.
 */
using CustomWindow;
using Newtonsoft.Json.Linq;
using MelviRix.Data.Core;
using MelviRix.Message;
using MelviRix.Monitor;
using MelviRix.Test.Base;
using MelviRix.Test.Panel.Common;
using MelviRix.Test.Panel.LowSpeedMonitor;
using MelviRix.TestServer;
using MelviRix.WPF.Controls.Monitor;
using DeviceStatus = MelviRix.WPF.Controls.Monitor.DeviceStatus;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MelviRix.Test.Panel
{
    public abstract class CommonTestRunnerPanelBase : UserControl, IWorkPanel
    {
        private WorkPanelTestRunnerDataModel _dataModel;
        /// <summary>
        /// Fixed at construction. It decides whether cursor moves hook automatic recalculation,
        /// whether the statistics panel offers an auto-calc toggle, and how PrepareToRangeMath sets
        /// its limit flag.
        /// </summary>
        private bool _enableAutoCalcRangeStatistics;
        protected LowSpeedMonitorController _lowSpeedMonitorController;
        protected WDataStatisticsPanel _statisticsPanel;

        public bool IsSupportedNodeType(long nodeType)
        {
            // Only this one node type is accepted; every other value returns false.
            return nodeType == 17L;
        }

        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            return mode == WorkPanelMode.Work;
        }

        protected CommonTestRunnerPanelBase(bool enableAutoCalcRangeStatistics = false)
        {
            // Defaults to false, so subclasses that pass nothing never recalculate statistics on
            // cursor moves.
            _enableAutoCalcRangeStatistics = enableAutoCalcRangeStatistics;
        }

        public abstract void Open();

        public abstract void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null);

        public abstract bool IsSupportedSubType(string subType);

        public virtual void Close()
        {
            // The panel exists only after MakeRangeMath has run at least once, so a panel that
            // never showed statistics has nothing to close.
            if(_statisticsPanel != null)
            {
                _statisticsPanel.CloseDialog();
            }
        }

        public abstract bool CanClose();

        public TestRunStatus GetStatus()
        {
            // Before SetupDataModel has run, the panel reports Idle instead of reading a null
            // model.
            if(_dataModel == null)
            {
                return TestRunStatus.Idle;
            }
            return _dataModel.TestStatus;
        }

        public EventHandler StatusChanged { get; set; }

        public EventHandler AutoStartNext { get; set; }

        public virtual Boolean CanStop()
        {
            return true;
        }

        public virtual bool CanCancelWhileRunning()
        {
            return true;
        }

        public virtual String GetDataFolder()
        {
            // Like the getters below, this reads _dataModel without a null check, so it needs
            // SetupDataModel to have run first.
            return _dataModel.WorkFolder;
        }

        public virtual TestSetting GetTestSetting()
        {
            return _dataModel.Setting;
        }

        public DisplaySetting GetDispSetting()
        {
            return _dataModel.GetDisplaySetting();
        }

        public IDataProvider GetDataProvider()
        {
            return _dataModel.GetDataProvider();
        }

        protected virtual void SetupDataModel(WorkPanelTestRunnerDataModel dataModel)
        {
            // The model must be stored before the controller setup, because CanAppendMark and
            // CanAckAlarm read _dataModel.ServerDataModel to get the current user's permissions.
            _dataModel = dataModel;

            if (_lowSpeedMonitorController != null)
            {
                _lowSpeedMonitorController.SetupDataModel(dataModel.GetLowSpeedMonitorDataModel(), CanAppendMark(), CanAckAlarm());
                // The cursor hook is installed only when auto-calc support was enabled in the
                // constructor. It recalculates only while the statistics panel exists, is visible,
                // and the app setting is on.
                if (_enableAutoCalcRangeStatistics)
                {
                    _lowSpeedMonitorController.CursorChangedEvent = (sender, args) =>
                    {
                        if ((_statisticsPanel != null) && (_statisticsPanel.IsVisible) && dataModel.ServerDataModel.AppSetting.AutoCalcRangeMath)
                        {
                            // Null post-action: a cursor-driven recalculation only refreshes the
                            // panel in place and opens no dialog.
                            CalcRangeMathResult(null);
                        }
                    };
                }
            }
        }

        /// <summary>
        /// 确定使用的曲线控件类型
        /// </summary>
        /// <returns>0：文字 1：原始控件 2：文字+控件</returns>
        protected void GetConfiguredMonitorType(out GroupMonitorType grpMonitorType, out MonitorType monitorType)
        {
            // A missing, empty or non-numeric setting leaves the original style. A numeric value
            // is cast straight to the enum without a range check.
            grpMonitorType = GroupMonitorType.OriginalStyle;
            string strType = ConfigurationManager.AppSettings["GroupMonitorType"];
            if (!string.IsNullOrEmpty(strType))
            {
                Int32 type = 0;
                if (Int32.TryParse(strType, out type))
                {
                    grpMonitorType = (GroupMonitorType)type;
                }
            }
            monitorType = MonitorType.OriginalStyle;
            // DigitalStyle maps to DigitalStyle and OriginalStyle to OriginalStyle. Any other
            // group value, including numbers outside the defined members, maps to CompositeStyle.
            if (grpMonitorType == GroupMonitorType.DigitalStyle)
            {
                monitorType = MonitorType.DigitalStyle;
            }
            else if (grpMonitorType == GroupMonitorType.OriginalStyle)
            {
                monitorType = MonitorType.OriginalStyle;
            }
            else
            {
                monitorType = MonitorType.CompositeStyle;
            }
        }

        protected virtual Boolean IsEmptyGroupChannel()
        {
            // With no model or no setting yet, the group counts as empty.
            Boolean flag = true;
            if ((_dataModel != null) && (_dataModel.Setting != null))
            {
                flag = !_dataModel.Setting.IsValidLowSpeedChannelExist();
            }
            return flag;
        }

        protected void InitPicturePanelConfig(WPicturePanel picPanel)
        {
            // Wrapping the single panel in a list lets one code path serve both overloads.
            InitPicturePanelConfig(new List<WPicturePanel> { picPanel });
        }
        protected void InitPicturePanelConfig(List<WPicturePanel> picPanels)
        {
            JToken appSetting = TestConfigFile.GetAppSetting();
            // With no app setting, the panels keep their current viewer path, title and margin.
            if(appSetting != null)
            {
                // Split once before the loop, so every panel gets the same margins. The value must
                // hold at least four comma-separated integers in left, top, right, bottom order.
                // For example, "5,10,5,10" gives left 5, top 10, right 5, bottom 10.
                String[] spMargins = ((String)appSetting["DataViewerMargin"]).Split(',');
                foreach(WPicturePanel picPanel in picPanels)
                {
                    picPanel.AppDataExeFile = (String)appSetting["DataViewerPath"];
                    picPanel.AppDataWindowTitle = (String)appSetting["DataViewerTitle"];
                    picPanel.AppDataMargin = new System.Windows.Forms.Padding(
                        Int32.Parse(spMargins[0]),
                        Int32.Parse(spMargins[1]),
                        Int32.Parse(spMargins[2]),
                        Int32.Parse(spMargins[3])
                        );
                }
            }
        }
        protected void BindPicturePanelFileOperateEvents(WPicturePanel picPanel)
        {
            BindPicturePanelFileOperateEvents(new List<WPicturePanel> { picPanel });
        }
        protected void BindPicturePanelFileOperateEvents(List<WPicturePanel> picPanels)
        {
            // File transfer handlers are replaced only for remote server access. With local access
            // the panels keep whatever handlers they already had.
            if (!_dataModel.ServerDataModel.IsLocalAccess)
            {
                foreach (WPicturePanel picPanel in picPanels)
                {
                    picPanel.DownloadAsyncFileEvent = _dataModel.DownloadAsyncFileHandler;
                    picPanel.DownloadFileEvent = _dataModel.DownloadFileHandler;
                    picPanel.UploadFileEvent = ServerFileTransfer.UploadFileHandler;
                }
            }
        }

        protected void BindPicturePanelErrorEvent(WPicturePanel picPanel)
        {
            BindPicturePanelErrorEvent(new List<WPicturePanel> { picPanel });
        }
        protected void BindPicturePanelErrorEvent(List<WPicturePanel> picPanels)
        {
            foreach (WPicturePanel picPanel in picPanels)
            {
                // The handler is added with +=, so each call adds another handler. A panel bound
                // twice shows two error dialogs for one error.
                picPanel.PanelErrorEvent += (sender, error) =>
                {
                    // The panel's error is converted to an error code, and that code drives the
                    // message shown over the main window.
                    MessageDialog.ShowError((Window)Application.Current.MainWindow, (Int32)ErrorCodeConvertor.Convert(error));
                };
            }
        }

        /// <summary>
        /// 判断当前用户是否允许增加标注
        /// </summary>
        /// <returns>true：允许；false：不允许</returns>
        protected bool CanAppendMark()
        {
            bool canAppend = false;
            // Reads _dataModel without a null check. With no logged-in user the answer is false,
            // so marks are refused.
            if (_dataModel.ServerDataModel.CurrentUser != null)
            {
                canAppend = _dataModel.ServerDataModel.CurrentUser.IsPermitted(PermissionType.AddMark);
            }
            return canAppend;
        }

        /// <summary>
        /// 判断当前用户是否允许报警确认
        /// </summary>
        /// <returns>true：允许；false：不允许</returns>
        protected bool CanAckAlarm()
        {
            // Same pattern as CanAppendMark: with no current user, alarm acknowledgement is
            // refused.
            bool canAck = false;
            if (_dataModel.ServerDataModel.CurrentUser != null)
            {
                canAck = _dataModel.ServerDataModel.CurrentUser.IsPermitted(PermissionType.AckAlarm);
            }
            return canAck;
        }

        protected Boolean LoadChildrenTestSettings(Int64 parentId, Func<TestNode, Boolean> testFilter, out List<TestSetting> testSettings)
        {
            Boolean result = false;
            // The out list stays null when the child list can't be fetched or is empty. Callers
            // should check the return value before using it.
            testSettings = null;
            List<TestNode> subNodes = null;
            ErrorCode err = TestServiceExecutor.Execute(client =>
            {
                client.GetTestList(parentId, out subNodes);
            });
            // A failed call, a null list and an empty list all return false.
            if (err == ErrorCode.NoError && subNodes != null && subNodes.Any())
            {
                if (testFilter != null)
                {
                    // The filter runs after the emptiness check. If it removes every node, the
                    // method returns true with an empty settings list.
                    subNodes = subNodes.Where(n => testFilter(n)).ToList();
                }
                testSettings = new List<TestSetting>();
                result = true;
                foreach (var node in subNodes)
                {
                    TestSetting setting = null;
                    err = TestServiceExecutor.Execute(client =>
                    {
                        // Each test is opened only to read its setting and is closed right after.
                        // The result of the close call is not checked.
                        client.OpenTest(node.ID, node.Type, out setting);
                    });
                    if (err == ErrorCode.NoError)
                    {
                        testSettings.Add(setting);
                        TestServiceExecutor.Execute(client =>
                        {
                            client.CloseTest(node.ID);
                        });
                    }
                    else
                    {
                        // The first failed open stops the loop. The out list keeps the settings
                        // gathered so far: with three children where the second fails, it holds
                        // one setting and the method returns false.
                        result = false;
                        break;
                    }
                }
            }
            return result;
        }

        #region 生成试验报表

        protected String GetTemplateFullPath()
        {
            _dataModel.Setting.GetTestTypeInfo(out String projectType, out String testType);
            // Concatenated directly: the template directory ends in a backslash. If the test
            // config names no template, the path is just that directory.
            String path = GetTemplatePath(projectType) + GetTemplateFileName(projectType, testType);
            // For English, a sibling file with "_Eng" added before the extension is used only if
            // it exists. For example, report.xlsx becomes report_Eng.xlsx; otherwise the default
            // template stays.
            if (SystemSetting.Setting.GetSystemLanguage() == SystemLanguage.English)
            {
                String dir = Path.GetDirectoryName(path);
                String name = Path.GetFileNameWithoutExtension(path);
                String ext = Path.GetExtension(path);
                String path2 = Path.Combine(dir, name + "_Eng" + ext);
                if (File.Exists(path2))
                {
                    path = path2;
                }
            }
            return path;
        }

        protected String GetTemplatePath(String projectTypeName)
        {
            String exDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            // The result is the executable's folder plus template\<project type>\report\, with a
            // trailing separator so a file name can be appended.
            return exDir + @"\template\" + projectTypeName + @"\report\";
        }

        protected String GetTemplateFileName(String projectTypeName, String testTypeName)
        {
            String fileName = "";
            JToken testJson = TestConfigFile.GetTest(projectTypeName, testTypeName);
            if(testJson != null)
            {
                // The test's config entry gives the report template file name under this key. If
                // the entry or key is missing, the name stays empty.
                if(testJson["报表模板"] != null)
                {
                    fileName = (string)testJson["报表模板"];
                }
            }
            return fileName;
        }

        protected void MakeRemoteTestReport(String reportFileName, TemplateKind kind, int timeout)
        {
            TestSetting setting = _dataModel.Setting;
            DisplaySetting dispSetting = _dataModel.GetDisplaySetting();
            String devInfo = "";
            foreach (long devId in setting.GetDeviceIdList())
            {
                // Ids of zero or below are skipped, as are ids not found in the server's device
                // list.
                if(devId > 0)
                {
                    DeviceSetting dev = _dataModel.ServerDataModel.DeviceList.Where(d => d.ID == devId).FirstOrDefault();
                    if(dev != null)
                    {
                        // Each device adds "id|name," with a trailing comma. For example, devices
                        // 3 "A" and 5 "B" give "3|A,5|B,".
                        devInfo += String.Format("{0}|{1},", dev.ID, dev.Name);
                    }
                }
            }

            // Computed before the remote call; the server-side report file is later downloaded
            // from this relative work folder.
            string workDir = setting.MakeRelativeFilePath();
            ErrorCode err = TestServiceExecutor.Execute(
                client =>
                {
                    // The display setting is sent as bytes so the server can build the report with
                    // the panel's current display options.
                    client.MakeTestReport(setting.ID, devInfo, dispSetting.GetBytes(true), reportFileName, (int)kind, timeout);
                }
            );

            if (err == ErrorCode.NoError)
            {
                IBusyIndicator indicator = Application.Current.MainWindow as IBusyIndicator;
                // The busy indicator is shown only if the main window implements IBusyIndicator.
                // Otherwise the download runs without one.
                indicator?.ShowBusyIndicator();
                _dataModel.DownloadFileAsync(workDir, reportFileName, timeout,
                    (code, localPath) =>
                    {
                        // The indicator is hidden first, whatever the outcome. An error dialog and
                        // opening the file are checked separately, so both can happen for one
                        // download.
                        indicator?.HideBusyIndicator();
                        if (code != ErrorCode.NoError)
                        {
                            MessageDialog.ShowError((Window)Application.Current.MainWindow, (Int32)code);
                        }
                        if (!String.IsNullOrEmpty(localPath))
                        {
                            // Process.Start on a file path opens it with the application the shell
                            // associates with that file type.
                            Process.Start(localPath);
                        }
                    }
                );
            }
            else
            {
                MessageDialog.ShowError((Window)Application.Current.MainWindow, (Int32)err);
            }
        }
        #endregion

        #region 显示设备列表
        protected void SetupDeviceStatusList(ITrendMonitorPanel trendMonitorPanel, bool useShortAddress)
        {
            List<DeviceSetting> deviceInfo = _dataModel.GetDeviceInfo();
            List<DeviceInfo> devices = new List<DeviceInfo>();
            foreach (DeviceSetting devInfo in deviceInfo)
            {
                int devType = 0;
                // A device type that isn't numeric falls back to 0 before the type name and short
                // address are looked up.
                Int32.TryParse(devInfo.DeviceType, out devType);
                string typeName = DeviceHelper.GetDeviceTypeName(devType, devInfo.Address);
                string shortAddress = DeviceHelper.MakeShortAdress(devType, devInfo.Address);
                devices.Add(new DeviceInfo
                {
                    Name = devInfo.Name,
                    DevType = typeName,
                    Address = useShortAddress ? shortAddress : devInfo.Address,
                    Status = DeviceStatus.Online
                });
            }
            trendMonitorPanel.SetupDeviceStatus(devices);
        }
        #endregion

        #region 导出CSV

        /// <summary>
        /// 导出单个文件
        /// </summary>
        /// <param name="csvSetting"></param>
        /// <param name="exporter"></param>
        /// <param name="maxDataNumLimit">导出CSV最大数据点数限制，0表示无限制</param>
        protected void ExportCSVAsync(CSVExportSetting csvSetting, ICSVExporter exporter, int maxDataNumLimit, List<DeviceSetting> deviceList,string tester)
        {
            // An empty postfix leaves the export path unchanged for the single exporter.
            ExportCSVAsync(csvSetting,
                new List<ICSVExporter> { exporter }, 
                new List<string> { "" }, 
                maxDataNumLimit, 
                deviceList,
                tester);
        }

        /// <summary>
        /// 导出许多文件
        /// </summary>
        /// <param name="csvSetting"></param>
        /// <param name="exporters"></param>
        /// <param name="fileNamePostfixes"></param>
        /// <param name="maxDataNumLimit">导出CSV最大数据点数限制，0表示无限制</param>
        protected void ExportCSVAsync(CSVExportSetting csvSetting, List<ICSVExporter> exporters, List<string> fileNamePostfixes, int maxDataNumLimit, List<DeviceSetting> deviceList,string tester)
        {
            Boolean valid = true;
            foreach(ICSVExporter exporter in exporters)
            {
                // Every exporter is prepared before any export starts. One failure stops the whole
                // export, nothing is written, and the finished flag is not set.
                if (!exporter.PrepareToExportCSV(maxDataNumLimit))
                {
                    valid = false;
                    break;
                }
            }
            if (valid)
            {
                Int32 processIndex = 0;
                // With an empty exporter list, preparation passes and the first step sees index 0
                // equal to the count, so finished is set at once.
                ProcessExportCSVAsync(csvSetting, exporters, fileNamePostfixes, processIndex, deviceList,tester);
            }
        }

        private void ProcessExportCSVAsync(CSVExportSetting csvSetting, List<ICSVExporter> exporters, List<string> fileNamePostfixes, Int32 processIndex, List<DeviceSetting> deviceList,string tester)
        {
            // Postfixes pair with exporters by index. If the two counts differ, no step runs and
            // finished is never set.
            if ((processIndex >= 0) && (processIndex < exporters.Count) && (exporters.Count == fileNamePostfixes.Count))
            {
                ICSVExporter exporter = exporters[processIndex];
                // Each exporter works on a clone, so one postfix never changes the path the next
                // exporter starts from.
                CSVExportSetting oneSetting = csvSetting.Clone();
                if (!String.IsNullOrEmpty(fileNamePostfixes[processIndex]))
                {
                    String dir = Path.GetDirectoryName(oneSetting.exportPath);
                    String name = Path.GetFileNameWithoutExtension(oneSetting.exportPath);
                    String ext = Path.GetExtension(oneSetting.exportPath);
                    // The postfix goes between the file name and its extension. For example,
                    // C:\out\data.csv with "_2" becomes C:\out\data_2.csv.
                    oneSetting.exportPath = Path.Combine(dir, name + fileNamePostfixes[processIndex] + ext);
                }
                exporter.ExportCSVAsync(oneSetting,deviceList,tester,
                    result =>
                    {
                        // A failed file shows an error unless the export is silent. Either way the
                        // chain moves on to the next exporter.
                        if (!result && !csvSetting.silent)
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                MessageDialog.ShowError((Window)Application.Current.MainWindow, 3030);
                            });
                        }
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // The next step is started through the dispatcher, so each step begins
                            // on the UI thread whichever thread the exporter's callback used.
                            ProcessExportCSVAsync(csvSetting, exporters, fileNamePostfixes, processIndex + 1, deviceList,tester);
                        });
                    }
                );
            }
            else if(processIndex == exporters.Count)
            {
                // The flag is set on the caller's original setting, not on a clone, so the caller
                // can see when the whole chain is done.
                csvSetting.finished = true;
            }
        }
        #endregion

        #region 导出Binary

        /// <summary>
        /// 导出单个文件
        /// </summary>
        /// <param name="path"></param>
        /// <param name="exporter"></param>
        /// <param name="fileStartGuid"></param>
        /// <param name="maxDataNumLimit">导出Binary最大数据点数限制，0表示无限制</param>
        protected void ExportBinaryAsync(String path, IBinaryExporter exporter,Guid fileStartGuid, int maxDataNumLimit)
        {
            // Paths, exporters and start GUIDs are paired by index, so the single-file case wraps
            // each in a one-item list.
            ExportBinaryAsync(new List<String> { path }, new List<IBinaryExporter> { exporter }, new List<Guid> { fileStartGuid },  maxDataNumLimit);
        }

        /// <summary>
        /// 导出许多文件
        /// </summary>
        /// <param name="paths"></param>
        /// <param name="exporters"></param>
        /// <param name="fileStartGuids"></param>
        /// <param name="maxDataNumLimit">导出Binary最大数据点数限制，0表示无限制</param>
        protected void ExportBinaryAsync(List<String> paths, List<IBinaryExporter> exporters, List<Guid> fileStartGuids, int maxDataNumLimit)
        {
            // Starts as false, so an empty exporter list never starts the chain. A failed
            // preparation also stops everything before any file is written.
            Boolean valid = false;
            foreach (IBinaryExporter exporter in exporters)
            {
                valid = exporter.PrepareToExportBinary(maxDataNumLimit);
                if (!valid)
                {
                    break;
                }
            }
            if (valid)
            {
                Int32 processIndex = 0;
                ProcessExportBinaryAsync(paths, exporters, fileStartGuids, processIndex);
            }
        }

        private void ProcessExportBinaryAsync(List<String> paths, List<IBinaryExporter> exporters, List<Guid> fileStartGuids, Int32 processIndex)
        {
            // Paths, GUIDs and exporters must all have the same count, or no step runs. Unlike CSV
            // export, completion sets no flag and errors are always shown.
            if ((processIndex >= 0) && (processIndex < exporters.Count) && (paths.Count == exporters.Count) && (paths.Count == fileStartGuids.Count))
            {
                IBinaryExporter exporter = exporters[processIndex];
                Guid fileStartGuid = fileStartGuids[processIndex];
                String path = paths[processIndex];

                exporter.ExportBinaryAsync(path, fileStartGuid,
                    result =>
                    {
                        if (!result)
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                MessageDialog.ShowError((Window)Application.Current.MainWindow, 3031);
                            });
                        }
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            ProcessExportBinaryAsync(paths, exporters, fileStartGuids, processIndex + 1);
                        });
                    }
                );
            }
        }
        #endregion

        #region 区间统计
        public virtual void MakeRangeMath()
        {
            // The panel and its handlers are created only on the first call and reused afterwards,
            // so the handlers are attached once.
            Int32 maxDataNum = WorkPanelTestRunnerDataModel.GetProcessDataNumCapacity();
            if (_statisticsPanel == null)
            {
                // The three flags come from the product mode, from this panel's auto-calc support,
                // and from whether auto-calc is both supported and switched on in the app setting.
                _statisticsPanel = new WDataStatisticsPanel(_dataModel.ServerDataModel.ProductMode == "ToiletCover", _enableAutoCalcRangeStatistics, _enableAutoCalcRangeStatistics && _dataModel.ServerDataModel.AppSetting.AutoCalcRangeMath);
                _statisticsPanel.ReCalculateEvent += (sender, args) =>
                {
                    CalcRangeMathResult(null);
                };

                if (_enableAutoCalcRangeStatistics)
                {
                    _statisticsPanel.AutoCalcEvent += (autoCalc) =>
                    {
                        // The toggle is saved straight into the shared app setting. The cursor
                        // hook and PrepareToRangeMath read it from there on their next run.
                        _dataModel.ServerDataModel.AppSetting.AutoCalcRangeMath = autoCalc;
                    };
                }
            }
            //1、统计面板未显示时，先进行统计，再显示统计面板
            if (!_statisticsPanel.IsVisible)
            {
                // The dialog is created only inside the completion callback. If there are no
                // calculators or preparation fails, the callback never runs and no dialog opens.
                CalcRangeMathResult(results =>
                {
                    Int32 validNum = MultiIntervalStatisticPanel.CalcValidResultNum(results);
                    CustomResizableDialog dialog = new CustomResizableDialog((Window)Application.Current.MainWindow, Resource.IDS_Statistic, false, _statisticsPanel)
                    {
                        Width = 580 * validNum,
                        Height = 400
                    };
                    dialog.CloseButtonVisible = Visibility.Collapsed;
                    _statisticsPanel.Dialog = dialog;
                    dialog.Show();
                });
            }
            //2、如果统计面板已经显示，则直接进行统计
            else
            {
                _statisticsPanel.Calculate();
            }

            // Only panels that have a dialog are brought forward.
            if(_statisticsPanel.Dialog != null)
            {
                _statisticsPanel.BringToFront();
            }
        }

        private Boolean PrepareToRangeMath(List<IRangeMathCalculator> rangeMathCalculators, Int32 maxDataNumLimit)
        {
            Boolean isAllValid = true;
            // True unless this panel supports auto-calc and the app setting has it on. The value
            // is passed to every calculator's preparation.
            Boolean limitNoLongerTest = !_enableAutoCalcRangeStatistics || !_dataModel.ServerDataModel.AppSetting.AutoCalcRangeMath;
            foreach (IRangeMathCalculator rangeMathCalculator in rangeMathCalculators)
            {
                // Preparation stops at the first calculator that fails, and that failure blocks
                // the whole calculation.
                if (!rangeMathCalculator.PrepareToCalculate(maxDataNumLimit, limitNoLongerTest))
                {
                    isAllValid = false;
                    break;
                }
            }
            return isAllValid;
        }

        private void ExecuteRangeMathAsync(List<IRangeMathCalculator> rangeMathCalculators, Action<List<StatisticResult>> postAction)
        {
            // Starts the chain at index 0 with a fresh result list that every step appends to.
            ExecuteRangeMathAsync(rangeMathCalculators, 0, new List<StatisticResult>(), postAction);
        }

        private void ExecuteRangeMathAsync(List<IRangeMathCalculator> rangeMathCalculators, Int32 processIndex, List<StatisticResult> resultList, Action<List<StatisticResult>> postAction)
        {

            if ((processIndex >= 0) && (processIndex < rangeMathCalculators.Count))
            {
                //1、先挂起数据刷新，避免与统计数据处理产生冲突
                if(processIndex == 0)
                {
                    // Data updates pause only at the first step and resume only after the last, so
                    // the whole chain runs on frozen data.
                    _dataModel.PauseUpdateData(true);
                }

                //2、进行区间统计
                rangeMathCalculators[processIndex].GenerateStatisticAsync(oneResult =>
                    {
                        if(oneResult != null)
                        {
                            // Group numbers are one-based calculator positions. If the second of
                            // three calculators returns null, the results carry groups 1 and 3.
                            oneResult.MonitorGroupNo = processIndex + 1;
                            resultList.Add(oneResult);
                        }
                        ExecuteRangeMathAsync(rangeMathCalculators, processIndex + 1, resultList, postAction);
                    }
                );
            }
            else if(processIndex == rangeMathCalculators.Count)
            {
                //3、完成后，调用完成函数
                postAction?.Invoke(resultList);
                //4、恢复数据刷新
                _dataModel.PauseUpdateData(false);
            }
        }

        /// <summary>
        /// 把统计结果数据显示到统计面板上:统计前，必须指定返回结果显示方式。
        /// </summary>
        /// <param name="postAction"></param>
        protected void CalcRangeMathResult(Action<List<StatisticResult>> postAction)
        {
            Int32 maxDataNum = WorkPanelTestRunnerDataModel.GetProcessDataNumCapacity();
            List<IRangeMathCalculator> rangeMathCalculators = GetRangeMathCalculators();
            // With no calculators, the base default, or a failed preparation, nothing is
            // calculated and the panel is left unchanged.
            if (rangeMathCalculators != null && rangeMathCalculators.Any() && PrepareToRangeMath(rangeMathCalculators, maxDataNum))
            {
                // Needs _statisticsPanel to exist. The panel is disabled during the calculation
                // and re-enabled only after its setup with the results.
                _statisticsPanel.IsEnabled = false;
                ExecuteRangeMathAsync(rangeMathCalculators, results =>
                {
                    // The caller's action runs before the panel is filled. MakeRangeMath uses it
                    // to size and open the dialog.
                    postAction?.Invoke(results);
                    GetDisplayModeSetting(out LabelMode labelMode, out Int32 timeMode);
                    _statisticsPanel.Setup(results, labelMode, timeMode);
                    _statisticsPanel.IsEnabled = true;
                });
            }
        }

        protected virtual List<IRangeMathCalculator> GetRangeMathCalculators()
        {
            // The base panel supplies no calculators, so range statistics do nothing unless a
            // subclass overrides this.
            return null;
        }

        protected virtual void GetDisplayModeSetting(out LabelMode labelMode, out Int32 timeMode)
        {
            // These defaults apply when there is no data model or no display setting.
            labelMode = LabelMode.Label123;
            timeMode = 0;
            if(_dataModel != null)
            {
                DisplaySetting dispSetting = _dataModel.GetDisplaySetting();
                if (dispSetting != null)
                {
                    labelMode = dispSetting.labelMode;
                    timeMode = dispSetting.timeMode;
                }
            }
        }
        #endregion
    }
}
