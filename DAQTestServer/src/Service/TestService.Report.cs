using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

using MelviRix.Data.Core;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Server.Base;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;
using MelviRix.Test.Logic;
using Report = MelviRix.ReportWrapper.ReportWrapper;

namespace MelviRix.Server
{
    /// <summary>
    /// Test reports: the report data of the test's setting class (ITestExtendable.MakeReportData)
    /// are saved as JSON beside the report, and the report engine (ReportWrapper) fills the
    /// template with them and saves the report in the test's data folder under the name the
    /// client gives; the client downloads it from there through the file service.
    /// </summary>
    public partial class TestService
    {
        /// <summary>
        /// The report engine keeps its data file for the whole process: one report at a time
        /// </summary>
        private static readonly object reportLock = new object();

        public ErrorCode MakeTestReport(Guid sessionID, Int64 testID, string devInfo, byte[] dispSetting, string reportFileName, int reportKind, int timeout)
        {
            TestSetting setting = null;
            SystemData sysData = new SystemData();
            ErrorCode result = Execute(sessionID, PermissionType.CreateReport, (context, session) =>
            {
                if (!DBTest.GetItem(context, testID, out setting))
                {
                    return ErrorCode.NotExist;
                }
                TestSetting project;
                sysData.parentName = GetProjectOfNode(context, setting.ParentID, out project) ? project.Name : "";
                ObservableCollection<BenchSetting> benches;
                DBBench.GetItems(context, out benches);
                sysData.benchList = benches.Select(b => new NameValueItem(b.Name, (int)b.ID)).ToList();
                sysData.userList = DBUser.GetItems(context).Select(u => new NameValueItem(u.Name, (int)u.ID)).ToList();
                sysData.timeMode = DBSystemSetting.GetItem(context).TimeMode;
                return ErrorCode.NoError;
            });
            if (result != ErrorCode.NoError)
            {
                return result;
            }

            string template = GetReportTemplatePath(setting);
            if (template == null || !File.Exists(template))
            {
                return ErrorCode.ReportTemplateLoss;
            }

            MessageManager.Manager.AppendMessage(testID, InstantMessageCode.IMStartMakeTestReport, setting.Name);
            try
            {
                // devInfo holds "id|name," for each device of the test, as the client lists them; the
                // ids are 64-bit, kept as the report data compares them ((Int32)DevID).
                sysData.deviceList = (devInfo ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(d => new NameValueItem(d.Substring(d.IndexOf('|') + 1), (int)long.Parse(d.Substring(0, d.IndexOf('|'))))).ToList();
                sysData.intervalList = new List<NameValueItem>() { new NameValueItem(setting.Interval + " s", (int)(setting.Interval * 1000)) };
                sysData.dispSetting = new DisplaySetting();
                if (dispSetting != null)
                {
                    sysData.dispSetting.Parse(dispSetting);
                }

                string folder = config.DataFolder + setting.MakeRelativeFilePath();
                string reportPath = Path.Combine(folder, Path.GetFileName(reportFileName.Replace('\\', '/')));
                ITestExtendable extendable = TestSettingFactory.CreateTestSetting(setting);
                JObject data = new JObject();
                result = ErrorCode.CreateReportFailed;
                if (extendable != null && extendable.MakeReportData(folder, data, sysData))
                {
                    Directory.CreateDirectory(folder);
                    string dataFile = Path.ChangeExtension(reportPath, ".json");
                    File.WriteAllText(dataFile, data.ToString());
                    result = Result(WriteReport(template, dataFile, folder, reportPath), ErrorCode.CreateReportFailed);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
                result = ErrorCode.CreateReportFailed;
            }
            MessageManager.Manager.AppendMessage(testID, InstantMessageCode.IMStopMakeTestReport, setting.Name);
            return result;
        }

        /// <summary>
        /// The template as the client panels name it (CommonTestRunnerPanelBase.GetTemplatePath and
        /// GetTemplateFileName), in the server's program folder:
        /// template/&lt;project type&gt;/report/&lt;the test type's "报表模板" in DAQTest.json&gt;;
        /// null without one.
        /// </summary>
        private static string GetReportTemplatePath(TestSetting setting)
        {
            string projectType, testType;
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string configFile = Path.Combine(folder, "DAQTest.json");
            if (!setting.GetTestTypeInfo(out projectType, out testType) || !File.Exists(configFile))
            {
                return null;
            }
            JToken test = JObject.Parse(File.ReadAllText(configFile))["项目设置"]?[projectType]?["试验"]?
                .Children<JProperty>().Select(p => p.Value).FirstOrDefault(t => (string)t["名称"] == testType);
            string fileName = (string)test?["报表模板"];
            return fileName == null ? null : Path.Combine(folder, "template", projectType, "report", fileName);
        }

        /// <summary>
        /// The template filled from the data file, saved as a Word document
        /// </summary>
        private static bool WriteReport(string template, string dataFile, string folder, string reportPath)
        {
            lock (reportLock)
            {
                if (!Report.RTInitialize())
                {
                    return false;
                }
                IntPtr report = IntPtr.Zero;
                try
                {
                    return Report.RTSetDataFile(dataFile)
                        && (report = Report.RTOpen(template, folder, folder)) != IntPtr.Zero
                        && Report.RTReplace(report)
                        && Report.RTUpdateFields(report)
                        && Report.RTSaveAsDoc(report, reportPath);
                }
                finally
                {
                    if (report != IntPtr.Zero)
                    {
                        Report.RTClose(report);
                    }
                    Report.RTFinialize();
                }
            }
        }
    }
}
