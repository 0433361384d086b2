using System.ComponentModel;
using System.Globalization;
using System.Windows.Media;
using MelviRix.Data.Core;

namespace MelviRix.Monitor
{
  /// <summary>
  /// One row of the group-setting grid: a wave of the group and the tag it shows. The properties
  /// read and write the WaveSetting directly; the *Str properties take text and keep the old
  /// value when the text is not a number.
  /// </summary>
  public class GroupSettingItem : INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged;

    public WaveSetting Wave { get; private set; }
    public TagInfo Tag { get; private set; }

    public GroupSettingItem(WaveSetting wave, TagInfo tag)
    {
      Wave = wave;
      Tag = tag;
    }

    /// <summary>
    /// Points the wave at tag (null: no channel) of the given monitor group.
    /// </summary>
    public void SetTag(TagInfo tag, int monitorGroupNo)
    {
      Tag = tag;
      // A null tag stores channel -1 and an empty tag ID. The monitor group number is stored
      // either way.
      Wave.logicalChNo = tag != null ? tag.channelInfo.no : -1;
      Wave.tagID = tag != null ? tag.tagNo : string.Empty;
      Wave.monitorGroupNo = monitorGroupNo;
      // Only "Tag" is raised, even though the wave's channel, tag ID and monitor group also
      // change.
      OnPropertyChanged("Tag");
    }

    public bool WaveUsed
    {
      get { return Wave.use; }
      set { Wave.use = value; OnPropertyChanged("WaveUsed"); }
    }

    public bool GridUsed
    {
      get { return Wave.yAxis.gridUse; }
      set { Wave.yAxis.gridUse = value; OnPropertyChanged("GridUsed"); }
    }

    public bool Trip01Used
    {
      get { return Wave.yAxis.tripUse[0]; }
      // Index 0 is trip 1 and index 1 is trip 2, so tripUse, tripValue and tripColor need at least
      // two entries.
      set { Wave.yAxis.tripUse[0] = value; OnPropertyChanged("Trip01Used"); }
    }

    public bool Trip02Used
    {
      get { return Wave.yAxis.tripUse[1]; }
      set { Wave.yAxis.tripUse[1] = value; OnPropertyChanged("Trip02Used"); }
    }

    public string GridValueStr
    {
      get { return Format(Wave.yAxis.gridValue); }
      // The change is raised even when the text is rejected, so a bound view re-reads the getter
      // and shows the kept value again.
      set { Wave.yAxis.gridValue = Parse(value, Wave.yAxis.gridValue); OnPropertyChanged("GridValueStr"); }
    }

    public string ScaleMinStr
    {
      get { return Format(Wave.scaleMin); }
      set { Wave.scaleMin = Parse(value, Wave.scaleMin); OnPropertyChanged("ScaleMinStr"); }
    }

    public string ScaleMaxStr
    {
      get { return Format(Wave.scaleMax); }
      set { Wave.scaleMax = Parse(value, Wave.scaleMax); OnPropertyChanged("ScaleMaxStr"); }
    }

    public string ZoneMinStr
    {
      get { return Format(Wave.zoneMin); }
      set { Wave.zoneMin = Parse(value, Wave.zoneMin); OnPropertyChanged("ZoneMinStr"); }
    }

    public string ZoneMaxStr
    {
      get { return Format(Wave.zoneMax); }
      set { Wave.zoneMax = Parse(value, Wave.zoneMax); OnPropertyChanged("ZoneMaxStr"); }
    }

    public string Trip01ValueStr
    {
      get { return Format(Wave.yAxis.tripValue[0]); }
      set { Wave.yAxis.tripValue[0] = Parse(value, Wave.yAxis.tripValue[0]); OnPropertyChanged("Trip01ValueStr"); }
    }

    public string Trip02ValueStr
    {
      get { return Format(Wave.yAxis.tripValue[1]); }
      set { Wave.yAxis.tripValue[1] = Parse(value, Wave.yAxis.tripValue[1]); OnPropertyChanged("Trip02ValueStr"); }
    }

    public string YAxisTitle
    {
      get { return Wave.yAxis.title; }
      set { Wave.yAxis.title = value; OnPropertyChanged("YAxisTitle"); }
    }

    public short YAxisNo
    {
      get { return Wave.yAxis.no; }
      set { Wave.yAxis.no = value; }
    }

    public Brush WaveColor
    {
      get { return ToBrush(Wave.color); }
      set { Wave.color = ToColor(value); OnPropertyChanged("WaveColor"); }
    }

    public Brush Trip01Color
    {
      get { return ToBrush(Wave.yAxis.tripColor[0]); }
      set { Wave.yAxis.tripColor[0] = ToColor(value); }
    }

    public Brush Trip02Color
    {
      get { return ToBrush(Wave.yAxis.tripColor[1]); }
      set { Wave.yAxis.tripColor[1] = ToColor(value); }
    }

    public void OnPropertyChanged(string name)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    static string Format(double v)
    {
      // Format and Parse both use the current culture, so text shown in the grid parses back. In a
      // comma-decimal culture, 1.5 shows as "1,5".
      return v.ToString(CultureInfo.CurrentCulture);
    }

    static double Parse(string text, double old)
    {
      double v;
      // Text that is not a number, or is null or empty, keeps the old value: "abc" over 2.5 leaves
      // 2.5.
      return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out v) ? v : old;
    }

    static Brush ToBrush(ColorValue c)
    {
      return new SolidColorBrush(Color.FromArgb((byte)c.A, (byte)c.R, (byte)c.G, (byte)c.B));
    }

    static ColorValue ToColor(Brush brush)
    {
      // A null brush or one that is not solid, such as a gradient, is stored as opaque black.
      Color c = (brush as SolidColorBrush)?.Color ?? Colors.Black;
      return new ColorValue(c.A, c.R, c.G, c.B);
    }
  }
}
