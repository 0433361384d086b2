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
    }
}
