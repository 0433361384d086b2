using System;
using System.Collections.Generic;
using MelviRix.Message;
using MelviRix.Test.Base;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Each mode has its own bit, so modes combine. For example, View|Edit is 0x06, and All (0x0F)
    /// is Create, View, Edit and Work together.
    /// </summary>
    [Flags]
    public enum WorkPanelMode
    {
        None = 0x00,
        Create = 0x01,
        View = 0x02,
        Edit = 0x04,
        Work = 0x08,
        All = 0x0F,
    }

    public enum WorkPanelEventType
    {
        None,
        Close,
        CreateSave,
        EditSave,
        OpenNode,
        SelectNode,
        TraversalNode,
        SearchedNode,
        /// <summary>
        /// Set to 100 so that panel-specific event values from 100 up stay clear of the built-in
        /// values 0–8.
        /// </summary>
        UserDefine = 100,
        // Names the panels (045) use.
        ChildrenAdded = CreateSave,
        /// <summary>
        /// These names all equal CreateSave (2). A switch can list only one of them per case, and
        /// ToString may print any one of them.
        /// </summary>
        Create = CreateSave,
        Created = CreateSave,
        CreateNode = CreateSave,
        ItemCreated = CreateSave,
        /// <summary>
        /// These names all equal EditSave (3), so they compare equal to it and to each other.
        /// </summary>
        ChildrenUpdated = EditSave,
        Update = EditSave,
        Updated = EditSave,
        Edit = EditSave,
        EditNode = EditSave,
        ItemUpdated = EditSave,
        // A runner hands its project's metric items (param) to the project panel.
        SendProjectParam = 8,
    }

    /// <summary>
    /// param may be omitted, in which case it arrives as null.
    /// </summary>
    public delegate void PanelEventHandler(object sender, WorkPanelEventType eventType, object param = null);

    /// <summary>
    /// Setup takes the server model, a node with its sub-nodes, a mode and an optional event
    /// callback. The IsSupported methods and CanClose are yes/no queries.
    /// </summary>
    public interface IWorkPanel
    {
        void Open();
        void Close();
        void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes,
            WorkPanelMode mode, PanelEventHandler panelEvent = null);
        bool IsSupportedNodeType(long nodeType);
        /// <summary>
        /// mode is a flags value, so a combined value such as View|Edit can be passed.
        /// </summary>
        bool IsSupportedPanelMode(WorkPanelMode mode);
        bool IsSupportedSubType(string subType);
        bool CanClose();
    }
}

namespace MelviRix.Test.Panel.Common
{
    /// <summary>
    /// Each exporter pairs a Prepare call that takes a maximum data count with an asynchronous run
    /// that reports success through a bool callback.
    /// </summary>
    public interface ICSVExporter
    {
        bool PrepareToExportCSV(int maxDataNumLimit);
        void ExportCSVAsync(CSVExportSetting csvSetting, List<DeviceSetting> deviceList, string tester, Action<bool> postAction);
    }

    public interface IBinaryExporter
    {
        bool PrepareToExportBinary(int maxDataNumLimit);
        void ExportBinaryAsync(string path, Guid fileStartGuid, Action<bool> postAction);
    }

    public interface IRangeMathCalculator
    {
        bool PrepareToCalculate(int maxDataNumLimit, bool extendMissingCursor = true);
        /// <summary>
        /// The result is delivered to postAction as a StatisticResult, not as a return value.
        /// </summary>
        void GenerateStatisticAsync(Action<MelviRix.Data.Core.StatisticResult> postAction);
    }
}
