using MelviRix.Test.Base;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Kinds of unit a work panel is shown for, by node type (WorkPanelDeviceTest: a device).
    /// </summary>
    public enum UnitType : long
    {
        DEVICE = NodeType.Device,
    }
}
