using System.Collections.Generic;
using MelviRix.Test.Base;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Data model of a project panel: the project's node, its test nodes, its setting and its owner.
    /// </summary>
    public class WorkPanelProjectDataModel : WorkPanelDataModel
    {
        public virtual TestSetting Setting { get; protected set; }

        public List<Node> SubNodes { get; private set; }

        public string OwnerName { get; private set; }

        public WorkPanelProjectDataModel(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, TestSetting setting, string ownerName)
            : base(serverDataModel, node, mode)
        {
            SubNodes = subNodes;
            Setting = setting;
            OwnerName = ownerName;
        }
    }
}
