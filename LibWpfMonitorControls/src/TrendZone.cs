/*
 * Four trend zone values numbered from 1, so a default 0 matches no member.
 */
namespace MelviRix.WPF.Controls.Monitor
{
  public enum TrendZone
  {
    Full = 1,
    Slide = 2,
    Auto = 3,
    User = 4,
  }
}
