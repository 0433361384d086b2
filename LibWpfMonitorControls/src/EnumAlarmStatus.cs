namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>
    /// Alarm level of a data value as the channels report it in a byte; 0 means no alarm.
    /// </summary>
    public enum EnumAlarmStatus : byte
    {
        Normal = 0,
    }
}
