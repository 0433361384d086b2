/*
 * Holds the dual-interval panel's state. The base model keeps the server model, node and mode, and
 * this class adds the owner name that the panel looks up.
 */
namespace MelviRix.Test.Panel
{
    using MelviRix.Test.Base;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;

    internal class WorkPanelDualIntervalTestDataModel : WorkPanelDataModel
    {
        public WorkPanelDualIntervalTestDataModel(IServerDataModel serverDataModel, Node node, System.Collections.Generic.List<Node> subNodes, WorkPanelMode mode, string ownerName) : base(serverDataModel, node, mode) {
            this.OwnerName = ownerName;
        }

        /// <summary>
        /// Returns null when the node is not a TestSetting.
        /// </summary>
        public TestSetting Setting {
            get {
                return this.Node as TestSetting;
            }
        }

        public string OwnerName { get; private set; }
    }
}
