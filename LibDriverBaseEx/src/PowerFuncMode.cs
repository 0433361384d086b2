using System.Collections.Generic;

namespace MelviRix.DriverEx
{
    /// <summary>
    /// Unknown comes first, so it is the default value; List corresponds to sequence execution.
    /// </summary>
    public enum PowerFuncMode
    {
        Unknown,
        Fixed,
        List,
        // A fixed voltage output.
        Voltage = Fixed,
        // The normal output, no sequence running.
        Normal = Fixed,
        // 006/008 names: fixed output (CC, Fix, NORMAL) or a sequence (SEQ, SEQ_EDIT, LIST); None is not known.
        None = Unknown, CC = Fixed, Fix = Fixed, POWER_FUNC_MODE_NORMAL = Fixed,
        SEQ = List, SEQ_EDIT = List, POWER_FUNC_MODE_LIST = List,
        // 045 names: the fixed output as set (AC, CV and OutputSet in the device control panels).
        AC = Fixed, CV = Fixed, OutputSet = Fixed,
    }
}
