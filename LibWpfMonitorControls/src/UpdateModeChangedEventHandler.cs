using MelviRix.Graph.Trend;

namespace MelviRix.WPF.Controls.Monitor
{
  /// <summary>
  /// UpdateMode comes from MelviRix.Graph.Trend.
  /// </summary>
  public delegate void UpdateModeChangedEventHandler(object sender, UpdateMode mode);
}
