/*
 * Lists channel input coupling choices: AC, DC or ground.
 */
namespace MelviRix.DriverEx.OsciDevices
{
    public enum CouplingMode
    {
        AC,
        DC,
        GND,
    }
}
