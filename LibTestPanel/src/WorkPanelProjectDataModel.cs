using System.Collections.Generic;
using MelviRix.Test.Base;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Data model of a project panel: the project's node and its setting.
    /// </summary>
    public class WorkPanelProjectDataModel : WorkPanelDataModel
    {
        public virtual TestSetting Setting { get; protected set; }

        public WorkPanelProjectDataModel(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, TestSetting setting, string ownerName)
            : base(serverDataModel, node, mode)
        {
            Setting = setting;
        }
    }
}
