using MelviRix.Test.Base;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Base of the panels' data models: the server state, the node the panel shows and the mode it
    /// was opened in.
    /// </summary>
    public class WorkPanelDataModel
    {
        public IServerDataModel ServerDataModel { get; protected set; }
        public Node Node { get; set; }
        public WorkPanelMode PanelMode { get; set; }

        /// <summary>
        /// Only Create and Edit change the setting; View and Work show it.
        /// </summary>
        public bool IsEditable
        {
            get { return PanelMode == WorkPanelMode.Create || PanelMode == WorkPanelMode.Edit; }
        }

        public WorkPanelDataModel(IServerDataModel serverDataModel, Node node, WorkPanelMode mode)
        {
            ServerDataModel = serverDataModel;
            Node = node;
            PanelMode = mode;
        }
    }
}
