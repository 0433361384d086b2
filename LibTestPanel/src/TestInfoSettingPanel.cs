using MelviRix.Test.Base;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Basic information of a multi-interval test: the common basic settings without the
    /// high-speed device, whose settings that test keeps in its own recorder panel.
    /// </summary>
    public class TestInfoSettingPanel : TestBasicSettingPanel
    {
        public void Setup(IServerDataModel serverDataModel, TestSetting setting, WorkPanelMode panelMode, long orderNo)
        {
            Setup(serverDataModel, setting, panelMode, false, null);
        }
    }
}
