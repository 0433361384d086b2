using MelviRix.Data.Core;

namespace MelviRix.Driver
{
    // The parts of a ChannelInfo.type code (MelviRix.Data.Core.ChannelType bits) as this driver ORs them.

    /// <summary>
    /// What the channel's value is: an analog channel carries a float value.
    /// </summary>
    public enum ChannelSignificance
    {
        Analog = (int)ChannelType.Float,
    }

    /// <summary>
    /// Which way the channel goes: an output channel is a setpoint written to the device.
    /// </summary>
    public enum ChannelDuty
    {
        Output = unchecked((int)ChannelType.OutputMask),
    }

    /// <summary>
    /// An active channel adds no bit; a BOOL channel is an on/off state.
    /// </summary>
    public enum ChannelProperty
    {
        Active = 0,
        BOOL = (int)ChannelType.Bool,
    }
}
