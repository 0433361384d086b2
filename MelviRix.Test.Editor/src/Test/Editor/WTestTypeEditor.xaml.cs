/*
 * Edits one test type: Setup loads a test's JSON into a TestTypeDataModel and binds it, together
 * with the script editor, the interval and oscilloscope choices and the predict-time panel. Save
 * reads those controls back, validates the math and the script, and writes both the configuration
 * and the script file. The interval combo box and intervalList are kept index-aligned, so a
 * selected index maps straight to a value in seconds. Setup must run before Save, DeleteTestType
 * or the handlers that use dataModel, because dataModel is only created there.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelviRix.Data.Core;
using MelviRix.Log;
using MelviRix.Math;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Panel;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CustomWindow;
using ICSharpCode.CodeCompletion;
using ICSharpCode.AvalonEdit.Highlighting;
using MelviRix.Test.Script;
using WinForms = System.Windows.Forms;
using System.Diagnostics.Eventing.Reader;
using MelviRix.Test.Editor;
using EventLogEntryType = MelviRix.Log.EventLogEntryType;




/// <summary>
/// Module name: 测试编辑器
/// File name:   WTestTypeEditor.xaml.cs
/// Description: 测试编辑器，新增测试类型可以进行编辑定义
/// </summary>
namespace MelviRix.Test.Editor
{
    /// <summary>
    /// WTestTypeEditor.xaml 的交互逻辑
    /// </summary>
    public partial class WTestTypeEditor : UserControl
    {
        /// <summary>
        /// Group count passed both to the data model and to the measurement channel panel in Setup.
        /// </summary>
        const int groupNum = 10;

        public WTestTypeEditor()
        {
            InitializeComponent();

            string valMSeconds = Resource.IDS_MSecond;
            string valSeconds = Resource.IDS_Second;
            string valMinutes = Resource.IDS_Minute;


            // Labels are in the same order as intervalList, whose values are in seconds (0.1 ms is
            // 0.0001), so both lists need matching entries whenever one of them is edited.
            comoboxInterval.Items.Add("0.1 " + valMSeconds);
            comoboxInterval.Items.Add("0.5 " + valMSeconds);
            comoboxInterval.Items.Add("1 " + valMSeconds);
            comoboxInterval.Items.Add("5 " + valMSeconds);
            comoboxInterval.Items.Add("10 " + valMSeconds);
            comoboxInterval.Items.Add("50 " + valMSeconds);
            comoboxInterval.Items.Add("100 " + valMSeconds);
            comoboxInterval.Items.Add("200 " + valMSeconds);
            comoboxInterval.Items.Add("500 " + valMSeconds);
            comoboxInterval.Items.Add("1 " + valSeconds);
            comoboxInterval.Items.Add("2 " + valSeconds);
            comoboxInterval.Items.Add("5 " + valSeconds);
            comoboxInterval.Items.Add("10 " + valSeconds);
            comoboxInterval.Items.Add("20 " + valSeconds);
            comoboxInterval.Items.Add("30 " + valSeconds);
            comoboxInterval.Items.Add("1 " + valMinutes);
            comoboxInterval.Items.Add("2 " + valMinutes);
            comoboxInterval.Items.Add("5 " + valMinutes);
            comoboxInterval.Items.Add("10 " + valMinutes);


            int higSpeedMode = 0;
            int setVal = 0;
            // A missing or non-integer HighSpeedMode setting leaves the mode at 0.
            if (int.TryParse(ConfigurationManager.AppSettings["HighSpeedMode"], out setVal))
            {
                higSpeedMode = setVal;
            }

            // Trims the same number of leading entries from both lists to keep their indices
            // aligned; intervalList is already filled here because field initializers run before
            // the constructor body. Mode 0 drops six entries, so the shortest choice is 0.1 s; any
            // other mode drops two, leaving 1 ms first.
            int remvNum = higSpeedMode == 0 ? 6 : 2;
            this.intervalList.RemoveRange(0, remvNum);
            
            for (int i = 0; i < remvNum; i++)
            {
                comoboxInterval.Items.RemoveAt(0);
            }
        }

        private List<double> intervalList = new List<double>
        { 
            0.0001, 0.0005, 0.001, 0.005, 0.01,
            0.05, 0.1, 0.2, 0.5,
            1,   2,    5,    10,  20, 30, 
            60, 120, 300, 600  
        };

        private List<DeviceSetting> osciDeviceSettings = new List<DeviceSetting>();

        TestTypeDataModel dataModel;
        private CSharpCompletion completion;
        private static List<Assembly> assemblys;

        /// <summary>
        /// Loads the referenced assemblies once per process for code completion; an exception
        /// thrown by LoadFile here surfaces as a TypeInitializationException on first use of the
        /// class.
        /// </summary>
        static WTestTypeEditor()
        {
            assemblys = new List<Assembly>();
            var refAss = RunScriptTool.GetReferencedAssemblies();
            foreach (var item in refAss)
            {
                assemblys.Add(Assembly.LoadFile(item));
            }
        }

        /// <summary>
        /// ConvertFromData must fill the model before the interval match, the script load and the
        /// control setup read it, and DataContext is set before the name property notifications are
        /// raised.
        /// </summary>
        public void Setup(IServerDataModel serverDataModel, string projectName, string testName, JToken testJObject)
        {
            dataModel = new TestTypeDataModel(serverDataModel, projectName, groupNum);

            dataModel.ConvertFromData(testJObject);

            // Picks the entry of the trimmed list that is nearest the stored interval; the strict
            // less-than keeps the earlier entry on a tie. With six entries trimmed, a stored 0.3
            // is 0.1 away from 0.2 and 0.2 away from 0.5, so index 1 (0.2) is chosen.
            double minDiff = 10000;
            int systemSetting = 0;
            for (int i = 0; i < intervalList.Count; ++i)
            {
                if (System.Math.Abs(intervalList[i] - dataModel.Test.Interval) < minDiff)
                {            
                    minDiff = System.Math.Abs(intervalList[i]- dataModel.Test.Interval);
                    systemSetting = i;
                }
            }

            var projPath = dataModel.GetScriptPath();
            // A script file on disk replaces whatever TestScript held after ConvertFromData;
            // without the file, the model's value is kept.
            if (File.Exists(projPath))
            {
                dataModel.TestScript = File.ReadAllText(projPath);
            }

            this.completion = new CSharpCompletion(new ScriptProvider(), assemblys);
            this.codeTextEditor.FontFamily = new FontFamily("Consolas");
            this.codeTextEditor.FontSize = 12;
            this.codeTextEditor.Completion = this.completion;
            this.codeTextEditor.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("C#");

            comoboxInterval.SelectedIndex = systemSetting;
            measChSetting.Setup(groupNum, serverDataModel, dataModel.Test, WorkPanelMode.Edit);
            this.DataContext = dataModel;
            // Opens the script in the editor under a tmp.cs path in the executable's folder; the
            // text comes from dataModel.TestScript, and Save reads it back from the editor.
            this.codeTextEditor.NewFile(Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "tmp.cs"), dataModel.TestScript);
            dataModel.OnPropertyChanged("TestReportName");
            dataModel.OnPropertyChanged("TestScriptName");


            bool acceptAnyOsciDev = false;
            osciDeviceSettings = new List<DeviceSetting>();

            // Index 0 is a blank placeholder with ID -1 that stands for no device; Save maps it
            // back to null.
            osciDeviceSettings.Add(new DeviceSetting() { ID = -1, Name = " " });
            foreach (var dev in serverDataModel.OsciloscopeDeviceList)
            {
                // With acceptAnyOsciDev false, only devices whose parsed DeviceType passes the
                // trigger check are listed; int.Parse throws on a non-numeric type.
                if (DeviceHelper.IsTriggerOscilloscopeDevice(int.Parse(dev.DeviceType)) || acceptAnyOsciDev)
                {
                    osciDeviceSettings.Add(dev);
                }
            }

            // The placeholder is always in the list, so these controls show only when at least one
            // real device qualifies.
            cbOsciDev.Visibility = lbOsciDev.Visibility = osciDeviceSettings.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            if (osciDeviceSettings.Count > 0)
            {
                cbOsciDev.ItemsSource = osciDeviceSettings;

                // Matches the saved device by Name; when there is no saved device or no match, the
                // placeholder is selected.
                var dev = osciDeviceSettings.Where(j => dataModel.OsciDevice != null && j.Name == dataModel.OsciDevice.Name).FirstOrDefault();
                if (dev != null)
                {
                    cbOsciDev.SelectedIndex = osciDeviceSettings.IndexOf(dev);
                }
                else
                {
                    cbOsciDev.SelectedIndex = 0;
                }

            }

            double interval = 0;
            dataModel.Test.GetPredictTimeLengthSetting(out interval);
            // Rounds to whole seconds for the panel, so 2.6 becomes 3; Math.Round rounds halves to
            // even, so 2.5 becomes 2.
            var predSettingInSecond = (int)System.Math.Round(interval);
            spPredict.Setup(predSettingInSecond);
        }


        /// <summary>
        /// Returns true only if every step succeeds. Finish runs first to commit the measurement
        /// panel's edits, then the configuration is reloaded and the math and script checks run in
        /// order, each only if the previous one passed; a failure in these steps shows errStr in an
        /// error dialog.
        /// </summary>
        public bool Save()
        {
            measChSetting.Finish();

            bool doChange = dataModel.LoadConfig();

            string errStr = "";
            if (doChange)
            {
                doChange = dataModel.CheckMath(out errStr);
                if (true == doChange)
                {
                    // The editor text is copied into the model before CheckScript, so the script
                    // that was checked is the one written to disk below.
                    dataModel.TestScript = this.codeTextEditor.Text;
                    doChange = dataModel.CheckScript(dataModel.TestScript, out errStr);
                }
            }

            if (doChange)
            {

                try
                {
                    // Valid because the combo box and intervalList were trimmed alike; an index of
                    // -1 would throw here and be caught below as a failed save.
                    dataModel.Test.Interval = intervalList[comoboxInterval.SelectedIndex];
                    if (cbOsciDev.SelectedIndex > 0)
                    {

                        dataModel.OsciDevice = (DeviceSetting)cbOsciDev.SelectedItem;
                    }
                    else
                    {
                        dataModel.OsciDevice = null;
                    }
                    int predSettingInSecond = spPredict.GetPredictTimeSetting();
                    dataModel.Test.UpdatePredictTimeLengthSetting((double)predSettingInSecond);

                    // A failed consistency check ends Save with false at this point; the error
                    // dialog in the else branch covers only the earlier checks.
                    doChange = dataModel.CheckPredictConfigConsistency();


                    if (doChange)
                    {
                        TestTypeData typeData = dataModel.ConvertToData();
                        // Overwriting an existing test of the same name needs the user's
                        // confirmation; declining leaves the configuration unchanged and returns
                        // false.
                        if (dataModel.IsTestExisted(typeData.名称))
                        {
                            doChange = MessageDialog.ShowWarning(Application.Current.MainWindow,
                                    String.Format("[{0}]类型的测试已经存在，是否覆盖？", typeData.名称));
                        }

                        if (doChange)
                        {
                            dataModel.AppendTest(typeData);
                        }


                        if (doChange)
                        {
                            // The return value reflects SaveConfig alone, and the script file is
                            // written or deleted whatever it returns; an empty or null script
                            // removes any old file, so the next Setup does not load a stale
                            // script.
                            doChange = dataModel.SaveConfig();

                            var filePath = dataModel.GetScriptPath();
                            if (null != dataModel.TestScript && dataModel.TestScript.Length > 0)
                            {

                                File.WriteAllText(filePath, dataModel.TestScript);
                            }
                            else
                            {
                                if (File.Exists(filePath))
                                {
                                    File.Delete(filePath);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    doChange = false;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                      String.Format("Error happened in WTestTypeEditor.Save(), Ex:{0}",
                      ex.Message));

                }
            }
            else
            {
                MessageDialog.ShowError(Application.Current.MainWindow, errStr);
            }

            return (doChange);
        }

        
        /// <summary>
        /// Reloads the configuration, deletes the entry and saves, each step only if the previous
        /// one succeeded; nothing is shown to the user on failure.
        /// </summary>
        public bool DeleteTestType(string projectName, string testName)
        {
            bool doChange = dataModel.LoadConfig();

            if (doChange)
            {
                doChange = dataModel.DeleteTestType(projectName, testName);
            }

            if (doChange)
            {
                doChange = dataModel.SaveConfig();
            }

            return (doChange);
        }

        /// <summary>
        /// Copies one check condition onto other metric rows. With no row selected, the first
        /// metric's condition goes to all the others; with a selection, the first entry of
        /// SelectedItems goes to the rest of the selection. Each target receives its own Copy()
        /// result, and a null source clears the targets to no condition and an empty formula.
        /// </summary>
        private void btBatchCopy_Click(object sender, RoutedEventArgs e)
        {
            IFormula condition = null;

            if (dataGridResult.SelectedItem == null)
            {
                if (dataModel.MetricItems.Count > 0)
                {
                    condition = dataModel.MetricItems[0].TestCheckCondition;
                    for (int i = 1; i < dataModel.MetricItems.Count; i++)
                    {
                        dataModel.MetricItems[i].TestFormula = (condition == null) ? string.Empty : condition.FormulaExpression;
                        dataModel.MetricItems[i].TestCheckCondition = (condition == null) ? null : condition.Copy();
                    }
                }
            }
            else
            {
                TestMetricItem[] items = new TestMetricItem[dataGridResult.SelectedItems.Count];
                dataGridResult.SelectedItems.CopyTo(items, 0);

                condition = items[0].TestCheckCondition;
                for (int i = 1; i < items.Count(); i++)
                {                
                    items[i].TestCheckCondition = ((condition != null) ? condition.Copy() : null);
                    items[i].TestFormula = ((condition != null) ? condition.FormulaExpression : string.Empty);
                }
            }            
        }

        private void btFormula_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button sits inside a DataGrid row, so the row is found by walking up the
            // visual tree, and its bound item is the metric to edit.
            var item = this.GetParentObject<DataGridRow>((Button)sender);
            var condition = item.Item as TestMetricItem; 

            var panel = new WFormulaPanel();
            panel.SetupFormulaPanel(condition.TestCheckCondition);

            var title = Resource.IDS_EditFormula;
            var dlg = new CustomDialog(Application.Current.MainWindow, title, true, panel, null)
            {
                Width = 670,
                Height = 380
            };


            var reSult = dlg.ShowDialog();

            // Only an explicit true result stores the formula; cancelling or closing leaves the
            // metric as it was, and a null formula clears the text.
            if ((reSult.HasValue) && (reSult.Value))
            {
                condition.TestCheckCondition = panel.GetCurrentFormula();
                condition.TestFormula = (condition.TestCheckCondition == null) ? string.Empty : condition.TestCheckCondition.FormulaExpression;
            }
        }

        /// <summary>
        /// Returns the nearest ancestor of type T, or null once the root is passed; the search
        /// starts from obj's parent, so obj itself is never matched.
        /// </summary>
        private T GetParentObject<T>(DependencyObject obj) where T : FrameworkElement
        {
            DependencyObject parent = VisualTreeHelper.GetParent(obj);

            while (parent != null)
            {
                if (parent is T)
                {
                    return (T)parent;
                }

                parent = VisualTreeHelper.GetParent(parent);
            }

            return null;
        }

        /// <summary>
        /// SelectionChanged also bubbles up from selectors inside the tabs, such as combo boxes and
        /// grids, so the stored index makes the math panel rebuild only when the tab itself changes
        /// to index 2, using the measurement tags as they are at that moment.
        /// </summary>
        int preSelectedIndex = -1; 
        private void OnTabSelectChanged(object sender, SelectionChangedEventArgs e)
        {
            if (tabCtrlItem.SelectedIndex != preSelectedIndex)
            {
                if (tabCtrlItem.SelectedIndex == 2)
                {
                    var tagInfos = dataModel.MakeMeasTagInfos();
                    mathChSetting.Setup(new MathCalculation(false), tagInfos, dataModel.Math);
                }
            }

            preSelectedIndex = tabCtrlItem.SelectedIndex;
        }
        private void OnEditTemplate(object sender, RoutedEventArgs e)
        {
            WinForms.OpenFileDialog ofDlg = new WinForms.OpenFileDialog();

            ofDlg.Filter = Resource.IDS_ReportTemplateFilter;

            var exePath = Process.GetCurrentProcess().MainModule.FileName;
            ofDlg.InitialDirectory = Path.GetDirectoryName(exePath) + @"\template";

            if (ofDlg.ShowDialog() == WinForms.DialogResult.OK)
            {
                dataModel.TestReportTemplatePath = ofDlg.FileName;
                dataModel.OnPropertyChanged("TestReportTemplatePath");
            }
        }

        private void OnEditCustomizedMonitor(object sender, RoutedEventArgs e)
        {
            WinForms.OpenFileDialog ofDlg = new WinForms.OpenFileDialog();

            ofDlg.Filter = Resource.IDS_CustomizedMonitorFilter;
            var exePath = Process.GetCurrentProcess().MainModule.FileName;
            // Starts in the folder of the path the model builds for this file name; once a file is
            // chosen, the property is set and its change notification is raised by hand.
            ofDlg.InitialDirectory = Path.GetDirectoryName(dataModel.MakeCustomizedMonitor("DAQStudio.gacd"));
            
            if (ofDlg.ShowDialog() == WinForms.DialogResult.OK)
            {
                dataModel.CustomizedMonitorPath = ofDlg.FileName;
                dataModel.OnPropertyChanged("CustomizedMonitorPath");
            }
        }

        private void OnEditCustomizedDisplay(object sender, RoutedEventArgs e)
        {
            WinForms.OpenFileDialog ofDlg = new WinForms.OpenFileDialog();

            ofDlg.Filter = Resource.IDS_CustomizedDisplayFilter;
            var exePath = Process.GetCurrentProcess().MainModule.FileName;
            ofDlg.InitialDirectory = Path.GetDirectoryName(dataModel.MakeCustomizedDisplay("Display.pts"));
            
            if (ofDlg.ShowDialog() == WinForms.DialogResult.OK)
            {
                dataModel.CustomizedDisplayPath = ofDlg.FileName;
                dataModel.OnPropertyChanged("CustomizedDisplayPath");
            }
        }

        /// <summary>
        /// Intercepts the grid's Delete command: the selected rows have their fields blanked, and
        /// marking the event handled while CanExecute stays at its default of false keeps the grid
        /// from removing them, so the row count stays fixed.
        /// </summary>
        private void paramGrid_PreviewCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            DataGrid grid = (DataGrid)sender;
            if (e.Command == DataGrid.DeleteCommand)
            {

                for (int i = 0; i < grid.SelectedItems.Count; i++)
                {
                    TestParamItem paramEntity = grid.SelectedItems[i] as TestParamItem;
                    paramEntity.ParamName = "";
                    paramEntity.ParamUnit = "";
                    paramEntity.ParamValue = "";
                }

                e.Handled = true;
            }
        }

        private void dataGridResult_PreviewCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            DataGrid grid = (DataGrid)sender;
            if (e.Command == DataGrid.DeleteCommand)
            {
                for (int i = 0; i < grid.SelectedItems.Count; i++)
                {
                    TestMetricItem testMetricEntity = grid.SelectedItems[i] as TestMetricItem;
                    testMetricEntity.Name = "";
                    testMetricEntity.Comment = "";
                    testMetricEntity.Unit = "";
                    // A cleared metric row is reset to three decimals and the formula text >.
                    testMetricEntity.DeciPos = 3;
                    testMetricEntity.TestFormula = ">";
                }

                e.Handled = true;
            }
        }

    }



    /// <summary>
    /// Gives the completion engine the using directives placed ahead of the script, no extra
    /// variables and a null namespace.
    /// </summary>
    class ScriptProvider : ICSharpScriptProvider
    {
        public string GetUsing()
        {
            return "using System; using System.Collections.Generic; using System.Linq; using System.Text; ";
        }

        public string GetVars()
        {
            return "";
        }
        public string GetNamespace()
        {
            return null;
        }

        
    }
}
