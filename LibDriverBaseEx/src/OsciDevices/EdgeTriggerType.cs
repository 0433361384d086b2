/*
 * Edge trigger slopes: Up, Down, or UpDown for both.
 */
namespace MelviRix.DriverEx.OsciDevices
{
    public enum EdgeTriggerType
    {
        Up,
        Down,
        UpDown,
    }
}
