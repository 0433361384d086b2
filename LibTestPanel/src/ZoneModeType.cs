using MelviRix.WPF.Controls.Monitor;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Values of GroupSetting.zoneMode; Normal is a group's default zone display.
    /// </summary>
    public enum ZoneModeType
    {
        Normal = (int)TrendZone.Full,
    }
}
