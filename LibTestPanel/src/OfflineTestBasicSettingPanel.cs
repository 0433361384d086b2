/*
 * Adds a data-file row to the inherited basic-setting grid: a read-only text box with a browse
 * button that picks a .wvf file. Setup fills the box from the setting's Ext04 and allows browsing
 * only when creating or editing. Finish writes the box back into Ext04 after the base Finish, but
 * only once Setup has stored the setting.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Basic information of an offline high-speed test: the common basic settings plus the
    /// offline data file (.wvf) the test is made from, kept in the setting's Ext04.
    /// </summary>
    public class OfflineTestBasicSettingPanel : TestBasicSettingPanel
    {
        private readonly TextBox tbDataFile = new TextBox { IsReadOnly = true };
        private readonly Button btnBrowse = new Button { Content = "...", Width = 30 };
        private TestSetting offlineSetting;

        public OfflineTestBasicSettingPanel()
        {
            // The base panel's content must be a Grid; the new row is appended after its rows, so
            // its index is the last one.
            Grid grid = (Grid)Content;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            int row = grid.RowDefinitions.Count - 1;
            var label = new Label { Content = "数据文件" };
            var filePanel = new DockPanel();
            // The button is added first and docked right, so the text box, added last, fills the
            // remaining width.
            DockPanel.SetDock(btnBrowse, Dock.Right);
            filePanel.Children.Add(btnBrowse);
            filePanel.Children.Add(tbDataFile);
            Grid.SetRow(label, row);
            Grid.SetRow(filePanel, row);
            Grid.SetColumn(filePanel, 1);
            grid.Children.Add(label);
            grid.Children.Add(filePanel);
            btnBrowse.Click += (s, e) =>
            {
                // The dialog starts from the file already chosen.
                var dlg = new System.Windows.Forms.OpenFileDialog { Filter = "WVF|*.wvf", FileName = tbDataFile.Text };
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    tbDataFile.Text = dlg.FileName;
                }
            };
        }

        public void Setup(IServerDataModel serverDataModel, TestSetting setting, WorkPanelMode panelMode, ObservableCollection<TestParamItem> paramSource)
        {
            offlineSetting = setting;
            Setup(serverDataModel, setting, panelMode, false, paramSource);
            tbDataFile.Text = setting.Ext04;
            btnBrowse.IsEnabled = panelMode == WorkPanelMode.Create || panelMode == WorkPanelMode.Edit;
        }

        /// <summary>
        /// This hides the base Finish rather than overriding it, so a call through a
        /// TestBasicSettingPanel reference skips the Ext04 write.
        /// </summary>
        public new void Finish()
        {
            base.Finish();
            if (offlineSetting != null)
            {
                offlineSetting.Ext04 = tbDataFile.Text;
            }
        }
    }
}
