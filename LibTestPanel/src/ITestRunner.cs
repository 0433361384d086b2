/*
 * Declares the controls of a test run: its status with change callbacks, access to its setting,
 * display setting, data provider and folder, start, stop and cancel, and exports and derived
 * analyses. Most actions have a matching Can… query that callers can check first.
 */
using System;
using MelviRix.Data.Core;
using MelviRix.Message;
using MelviRix.Test.Base;
using Newtonsoft.Json.Linq;

namespace MelviRix.Test.Panel
{
    public interface ITestRunner
    {
        TestRunStatus GetStatus();

        /// <summary>
        /// These are settable EventHandler properties, not events, so a plain assignment replaces
        /// whatever handler was stored before.
        /// </summary>
        EventHandler StatusChanged { get; set; }
        EventHandler AutoStartNext { get; set; }

        TestSetting GetTestSetting();
        DisplaySetting GetDispSetting();
        IDataProvider GetDataProvider();
        string GetDataFolder();

        ErrorCode Start();
        ErrorCode Stop();
        bool CanStop();

        ErrorCode Cancel();
        bool CanCancelWhileRunning();

        void ExportBinary(string path);
        void ExportCSV(CSVExportSetting csvSetting);
        void ExportImage(string path = "");

        void MakeStatistic();
        void MakeReportData(JToken obj, SystemData sysData);
        bool CanMakeStatistic();
        bool CanExportCSV();
        bool CanExportBinary();
        void MakeRangeMath();
        bool CanMakeRangeMath();
        bool CanMakeReport();
    }
}
