/*
 * Device states; the later members are aliases sharing the first four members' values.
 */
namespace MelviRix.WPF.Controls.Monitor
{
  public enum DeviceStatus
  {
    None,
    Normal,
    Error,
    Retrying,
    // Names the panels (045) use.
    Uncontacted = None,
    kUnknown = None,
    DeviceStatus_None = None,
    Online = Normal,
  }
}
