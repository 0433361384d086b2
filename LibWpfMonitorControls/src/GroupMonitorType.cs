namespace MelviRix.WPF.Controls.Monitor
{
  /// <summary>
  /// BothV and BothH carry their own summaries; Trend is the default value.
  /// </summary>
  public enum GroupMonitorType
  {
    Trend,
    Digital,
    Digit = Digital,
    /// <summary>
    /// 垂直分割
    /// </summary>
    BothV,
    /// <summary>
    /// 水平分割
    /// </summary>
    BothH,
    // Names the panels (045) use.
    OriginalStyle = Trend,
    DigitalStyle = Digital,
  }
}
