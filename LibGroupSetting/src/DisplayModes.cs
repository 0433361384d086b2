namespace MelviRix.Monitor
{
  /// <summary>
  /// Values of DisplaySetting.timeMode, as the trend axis reads them (LibGraphTrend TimeMode:
  /// Absolute = 0, Relative = 1).
  /// </summary>
  public static class TimeMode
  {
    public const int LOGGED_TIME = 0;
    public const int RELATIVE_TIME = 1;
    public const int Absolute = LOGGED_TIME; // 045
  }

  /// <summary>
  /// Values of GroupSetting.zoneMode, as the trend reads them (LibGraphTrend ZoneType); INNER is
  /// the group's default zone display (Full = 1).
  /// </summary>
  public static class ZoneMode
  {
    public const int INNER = 1;
    public const int Vertical = INNER; // 045
  }
}
