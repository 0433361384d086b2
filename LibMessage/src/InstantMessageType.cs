/*
 * Lists message subjects, numbered from 0 for system to 5 for device.
 */
namespace MelviRix.Message
{
    public enum InstantMessageType
    {
        System = 0,
        Test = 1,
        Folder = 2,
        Project = 3,
        Bench = 4,
        Device = 5,
    }
}
