/*
 * Selects AC, DC or both outputs; other names alias these three.
 */
namespace MelviRix.DriverEx
{
    public enum ACDCMode
    {
        AC,
        DC,
        AC_DC,
        ac = AC,
        dc = DC,
        // Both outputs together (006, 007, 008).
        ACDC = AC_DC,
    }
}
