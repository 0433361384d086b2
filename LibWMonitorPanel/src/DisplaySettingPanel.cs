using System.Collections.Generic;
using System.Windows.Controls;
using MelviRix.Data.Core;

namespace MelviRix.Monitor
{
    /// <summary>
    /// Editor of a display setting: one tab per group (at most maxGroupNum), each a
    /// GroupSettingPanel of that group's waves. The setting passed to Setup is edited in place.
    /// </summary>
    public class DisplaySettingPanel : UserControl
    {
        private readonly int maxGroupNum;
        private readonly int maxTagNum;
        private readonly TabControl tabControl = new TabControl();
        private readonly List<int> tabGroupNos = new List<int>();

        /// <summary>The group of the selected tab; -1 when there is none.</summary>
        public int ActiveGroupNo
        {
            get { return tabControl.SelectedIndex >= 0 ? tabGroupNos[tabControl.SelectedIndex] : -1; }
        }

        /// <summary>
        /// maxTagNum caps the waves a group may hold; the third value is accepted for the callers'
        /// form and not used by this panel.
        /// </summary>
        public DisplaySettingPanel(int maxGroupNum, int maxTagNum, int option = 1)
        {
            this.maxGroupNum = maxGroupNum;
            this.maxTagNum = maxTagNum;
            Content = tabControl;
        }

        /// <summary>
        /// selectTag is given to every group panel for its tag selection; zoomMode is not edited
        /// here.
        /// </summary>
        public void Setup(List<IDataProvider> providers, DisplaySetting setting, LabelMode labelMode, int activeGroupNo,
            bool channelChangeable = true, SelectTagEventHandler selectTag = null, bool zoomMode = true)
        {
            tabControl.Items.Clear();
            tabGroupNos.Clear();
            for (int g = 0; g < setting.groups.Length && g < maxGroupNum; g++)
            {
                var panel = new GroupSettingPanel();
                panel.Setup(providers, setting, g, labelMode, channelChangeable, System.Math.Min(maxTagNum, setting.groups[g].waves.Length));
                panel.SelectTagEvent = selectTag;
                var tab = new TabItem { Header = setting.groups[g].groupName, Content = panel };
                panel.GroupNameChangedEvent += (s, name) => tab.Header = name;
                tabControl.Items.Add(tab);
                tabGroupNos.Add(g);
            }
            int index = tabGroupNos.IndexOf(activeGroupNo);
            tabControl.SelectedIndex = index >= 0 ? index : (tabGroupNos.Count > 0 ? 0 : -1);
        }
    }
}
