/*
 * A WPF panel for editing the per-wave display settings of one group, with one grid row per wave.
 * Setup must run first: it builds the GroupSettingDataModel and binds it to the grid (dgChannels)
 * and to the DataContext. The toolbar handlers then act on the model's selected rows: they reset
 * values to defaults or to tag-derived limits, flip flags, copy from the first selected row, or
 * assign consecutive tags. Tag selection uses either the built-in dialog or the SelectTagEvent
 * delegate. Colors are edited with a Windows Forms ColorDialog, and its custom palette is kept in
 * static storage shared by every instance.
 */
using Microsoft.Win32;
using MelviRix.Wpf.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using MelviRix.Data.Core;
using CustomWindow;
using System.Windows.Forms;
using DataColor = System.Drawing.Color;

namespace MelviRix.Monitor
{
  /// <summary>
  /// Interaction logic for GroupSettingPanel.xaml
  /// </summary>
  public partial class GroupSettingPanel : System.Windows.Controls.UserControl
  {
    /// <summary>
    /// Created in Setup, and every other method reads it without a null check, so Setup has to be
    /// called before any of them.
    /// </summary>
    GroupSettingDataModel dataModel;
    // common storage for custom colors
    static int[] customColors = null;
    /// <summary>
    /// Static, so every panel shares it and each Setup call rebuilds it for its own group. For a
    /// group with 3 waves it holds ("Y01", 0), ("Y02", 1) and ("Y03", 2).
    /// </summary>
    static public List<NameValuePair<short>> YAxisNoItems = new List<NameValuePair<short>>();
    /// <summary>
    /// Passed to the tag dialogs and used to work out the monitor group number of each chosen tag.
    /// </summary>
    List<IDataProvider> dataProviders;
    LabelMode labelMode;

    /// <summary>
    /// Raised with this panel as the sender whenever the data model reports that the group name
    /// changed.
    /// </summary>
    public GroupNameChangedHandler GroupNameChangedEvent;
    /// <summary>
    /// When set, this delegate replaces the built-in tag dialog in OnSelectTagClicked and may
    /// return several tags at once.
    /// </summary>
    public SelectTagEventHandler SelectTagEvent;

    /// <summary>
    /// Pairs display text with a value, as used for the Y-axis number items.
    /// </summary>
    public struct NameValuePair<T>
    {
      public string Name { get; set; }
      public T Value { get; set; }

      public NameValuePair(string name, T v)
        : this()
      {
        Name = name;
        Value = v;
      }
    }

    public GroupSettingPanel()
    {
      InitializeComponent();
    }
    /// <summary>
    /// Stores the providers and label mode, builds the model, wires the name-change forwarding,
    /// sets up the grid and fills the Y-axis items. maxWaveNum and channelChangable are only passed
    /// through to the model.
    /// </summary>
    public void Setup(List<IDataProvider> providers, DisplaySetting setting, int groupNo, LabelMode mode, bool channelChangable = true, int maxWaveNum = 50)
    {
      dataProviders = providers;
      labelMode = mode;

      dataModel = new GroupSettingDataModel(providers, setting, groupNo, mode, channelChangable, maxWaveNum);
      dataModel.GroupNameChangedEvent += (sender, groupName) => {
        // The public delegate may have no subscribers, so the forward is skipped when it is null.
        if (GroupNameChangedEvent != null)
        {
          GroupNameChangedEvent(this, groupName);
        }
      };
      this.dgChannels.Setup(dataModel);

      YAxisNoItems.Clear();
      for (short w = 0; w < setting.groups[groupNo].waves.Length; ++w)
      {
        // Names are 1-based and two digits wide while values stay 0-based, so wave 0 is listed as
        // "Y01".
        YAxisNoItems.Add(new NameValuePair<short>(String.Format("Y{0:D02}", w + 1), w));
      }

      // Set last, so XAML bindings resolve against the fully set-up model.
      DataContext = dataModel;
    }

    public void EnablePanel(bool enable)
    {
      // Only the grid's read-only state changes, and the toolbar handlers are not affected.
      this.dgChannels.IsReadOnly = !enable;
    }
    public void ActivatePanel()
    {
      // Re-links the header scroll viewer to the grid, the same step that runs on Loaded.
      this.dgChannels.SyncHeaderViewer(svHeader);
    }
    /// <summary>
    /// Set a new tag to the item which is in the waveIndex
    /// </summary>
    /// <param name="waveIndex"></param>
    /// <param name="tag"></param>
    public void SetItemTag(int waveIndex, TagInfo tag, int monitorGroupNo = 1)
    {
      // An index outside the current view is ignored without error. A null tag also marks the wave
      // as unused.
      if (waveIndex >= 0 && waveIndex < dataModel.ItemListView.Count)
      {
        GroupSettingItem item = dataModel.ItemListView[waveIndex] as GroupSettingItem;
        item.SetTag(tag, monitorGroupNo);
        item.WaveUsed = (tag != null);
      }
    }
    /// <summary>
    /// Clear setting of selected channels
    /// </summary>
    public void ClearWaves()
    {
      // Acts on the selected rows, or on every row in the view when nothing is selected.
      if (dataModel.SelectedItems.Count > 0)
      {
        for (int i = 0; i < dataModel.SelectedItems.Count; ++i)
        {
          ClearWave(dataModel.SelectedItems[i] as GroupSettingItem);
        }
      }
      else
      {
        for (int i = 0; i < dataModel.ItemListView.Count; ++i)
        {
          ClearWave(dataModel.ItemListView[i] as GroupSettingItem);
        }
      }
    }

    /// <summary>
    /// Detaches the tag with monitor group 1 and marks the wave unused. Scale, color and axis
    /// settings are left as they are.
    /// </summary>
    private void ClearWave(GroupSettingItem item)
    {
      item.SetTag(null, 1);
      item.WaveUsed = false;
    }

    public void ResetWaves()
    {
      // Uses the same selection rule as ClearWaves: the selected rows, or all rows if none are
      // selected.
      if (dataModel.SelectedItems.Count > 0)
      {
        for (int i = 0; i < dataModel.SelectedItems.Count; ++i)
        {
          ResetWave(dataModel.SelectedItems[i] as GroupSettingItem);
        }
      }
      else
      {
        for (int i = 0; i < dataModel.ItemListView.Count; ++i)
        {
          ResetWave(dataModel.ItemListView[i] as GroupSettingItem);
        }
      }
    }

    private void ResetWave(GroupSettingItem item)
    {
      // Defaults depend on the row's position in the view. A row not found there (index -1) skips
      // the defaults, and only its tag is cleared.
      int index = dataModel.ItemListView.IndexOf(item);
      if (index >= 0)
      {
        WaveSetting ws = item.Wave;
        ws.scaleMin = -2.0;
        ws.scaleMax = 2.0;
        ws.zoneMin = 0.0;
        ws.zoneMax = 100.0;
        ws.format = DigitFormat.FormatValue;
        ws.meterType = MeterType.LinePlot;
        // Row index 2, for example, gets GetColor(2), and its Y-axis number becomes 2, listed as
        // "Y03".
        ws.color = GroupSetting.GetColor(index);
        ws.yAxis.no = (short)index;
        ws.yAxis.type = AxisType.LeftYAxis;
        ws.yAxis.titleMode = TitleMode.Auto;
        ws.yAxis.title = "";
        // All four trip slots are reset: unused, value 0, and colors GetColor(0) through
        // GetColor(3).
        for (int j = 0; j < 4; ++j)
        {
          ws.yAxis.tripUse[j] = false;
          ws.yAxis.tripValue[j] = 0.0;
          ws.yAxis.tripColor[j] = GroupSetting.GetColor(j);
        }
        ws.yAxis.frontChNo = -1;
        ws.yAxis.gridUse = false;
        ws.yAxis.gridValue = 1.0;
      }
      item.SetTag(null, 1);
      item.WaveUsed = false;
      // The fields were written directly on the wave setting rather than through the item's
      // properties, so change notifications are raised by hand to refresh the bound cells.
      item.OnPropertyChanged("GridUsed");
      item.OnPropertyChanged("GridValueStr");
      item.OnPropertyChanged("ScaleMinStr");
      item.OnPropertyChanged("ScaleMaxStr");
      item.OnPropertyChanged("ZoneMinStr");
      item.OnPropertyChanged("ZoneMaxStr");
      item.OnPropertyChanged("WaveColor");
      item.OnPropertyChanged("YAxisTitle");
      item.OnPropertyChanged("YAxisNo");
      for (int i = 0; i < 4; ++i)
      {
        // Builds the names Trip01 through Trip04 for each of the three trip properties.
        item.OnPropertyChanged(String.Format("Trip{0:D02}Used", i + 1));
        item.OnPropertyChanged(String.Format("Trip{0:D02}ValueStr", i + 1));
        item.OnPropertyChanged(String.Format("Trip{0:D02}Color", i + 1));
      }
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
      this.dgChannels.SyncHeaderViewer(svHeader);
      // Puts keyboard focus on the group name box once the control is shown.
      tbGroupName.Focus();
    }

    #region Wave Setting Methods

    /// <summary>
    /// Toggle wave color
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void waveColorChanged(object sender, RoutedEventArgs e)
    {
      var item = dataModel.CurrentItem as GroupSettingItem;
      // The row comes from the clicked rectangle's DataContext, so the color is applied to that
      // row even if another row is current.
      item = (sender as Rectangle).DataContext as GroupSettingItem;
      ColorDialog dlg = new ColorDialog();
      // Loads the shared custom palette before the dialog opens, so colors defined in an earlier
      // dialog are offered again.
      RestoreCustomColors(dlg);
      dlg.Color = ConvertColor(item.WaveColor);
      if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
      {
        // The palette is saved only when the user confirms with OK.
        StoreCustomColors(dlg);
        // The alpha value comes from the dialog color along with red, green and blue.
        item.WaveColor = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(dlg.Color.A, dlg.Color.R, dlg.Color.G, dlg.Color.B));
        item.OnPropertyChanged("WaveColorBrush");
      }
    }

    /// <summary>
    /// Toggle trip 1 color
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Trip01ColorChanged(object sender, MouseButtonEventArgs e)
    {
      var item = dataModel.CurrentItem as GroupSettingItem;
      // This follows the same pattern as the wave color: the clicked row, the shared palette, and
      // a save only on OK.
      item = (sender as Rectangle).DataContext as GroupSettingItem;
      ColorDialog dlg = new ColorDialog();
      RestoreCustomColors(dlg);
      dlg.Color = ConvertColor(item.Trip01Color);
      if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
      {
        StoreCustomColors(dlg);
        item.Trip01Color = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(dlg.Color.A, dlg.Color.R, dlg.Color.G, dlg.Color.B));
        item.OnPropertyChanged("Trip01Color");
      }
    }
    /// <summary>
    /// Toggle trip 2 color
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Trip02ColorChanged(object sender, MouseButtonEventArgs e)
    {
      var item = dataModel.CurrentItem as GroupSettingItem;
      // The same steps as the trip 1 color, but for trip slot 2.
      item = (sender as Rectangle).DataContext as GroupSettingItem;
      ColorDialog dlg = new ColorDialog();
      RestoreCustomColors(dlg);
      dlg.Color = ConvertColor(item.Trip02Color);
      if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
      {
        StoreCustomColors(dlg);
        item.Trip02Color = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(dlg.Color.A, dlg.Color.R, dlg.Color.G, dlg.Color.B));
        item.OnPropertyChanged("Trip02Color");
      }
    }

    /// <summary>
    /// Works on the model's current row.
    /// </summary>
    private void OnSelectTagClicked(object sender, RoutedEventArgs e)
    {
      var item = dataModel.CurrentItem as GroupSettingItem;
      if (SelectTagEvent == null)
      {
        // The built-in dialog sets only the current row's tag and does not change its used flag.
        var content = new TagSelectPanel(dataProviders, item.Tag, labelMode);
        CustomDialog window = new CustomDialog(System.Windows.Application.Current.MainWindow, LibGroupSetting.Resource.IDS_Channel, false, content, null)
        {
          Width = 520,
          Height = 400
        };
        // The panel has to know its hosting window, so this call comes before ShowDialog.
        content.SetOwner(window);
        var ret = window.ShowDialog();
        // ShowDialog returns a nullable bool, and only an explicit true applies the choice.
        if (ret.HasValue && ret.Value)
        {
          item.SetTag(content.selectedTag, DataHelper.CalcTagMonitorGroupNo(dataProviders, content.selectedTag));
        }
      }
      else
      {
        // The returned tags fill rows starting at the current row, one per tag.
        var selectedTags = SelectTagEvent(dataProviders, item.Tag, labelMode, dataModel.GroupNo, null, false);
        int index = dataModel.ItemListView.IndexOf(item);
        // A null result, or a current row missing from the view, leaves everything unchanged.
        if (index >= 0 && selectedTags != null)
        {
          if (selectedTags.Count > 0)
          {
            // Stops at whichever runs out first, the tags or the rows. With the current row at 5,
            // eight rows in total and three tags, rows 5, 6 and 7 are filled. With ten tags the
            // loop still stops after row 7.
            for (int i = index; i < dataModel.ItemListView.Count && (i - index) < selectedTags.Count; ++i)
            {
              // A null entry leaves its row unchanged, but later rows still take the tags at their
              // own offsets.
              if (selectedTags[i - index] == null) continue;

              var wave = dataModel.ItemListView[i] as GroupSettingItem;
              wave.SetTag(selectedTags[i - index], DataHelper.CalcTagMonitorGroupNo(dataProviders, selectedTags[i - index]));
              wave.WaveUsed = true;
            }
          }
          else
          {
            // An empty, non-null list clears the current row.
            ClearWave(item);
          }
        }
      }
    }
    /// <summary>
    /// Store ColorDialog custom colors into common storage
    /// </summary>
    /// <param name="dlg"></param>
    private void StoreCustomColors(System.Windows.Forms.ColorDialog dlg)
    {
      // Keeps the dialog's array in the static field, where every panel reads it.
      customColors = dlg.CustomColors;
    }
    /// <summary>
    /// Restore previous custom colors to new ColorDialog
    /// </summary>
    /// <param name="dlg"></param>
    private void RestoreCustomColors(System.Windows.Forms.ColorDialog dlg)
    {
      // Nothing is restored until some dialog has been confirmed once.
      if (customColors != null)
      {
        dlg.CustomColors = customColors;
      }
    }
    #endregion
    #region Tool box Clicked

    /// <summary>
    /// reset the chosen property of selected channels into initial value
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void toolResetClicked(object sender, RoutedEventArgs e)
    {
      // Ends any cell edit in progress before values are changed underneath it. This handler and
      // the three below all begin this way.
      dgChannels.EndEditing();
      var command = sender as System.Windows.Controls.Button;
      // CommandParameter picks the property to reset. Every branch touches only the selected rows,
      // so with nothing selected nothing happens.
      if (command.CommandParameter.ToString() == "ScaleMin")
      {
        for (int i = 0; i < dataModel.SelectedItems.Count; ++i)
        {
          // Rows without a tag are skipped, because the scale limits come from the tag's channel
          // info.
          if (((GroupSettingItem)dataModel.SelectedItems[i]).Tag != null)
          {
            ((GroupSettingItem)dataModel.SelectedItems[i]).Wave.scaleMin = ((GroupSettingItem)dataModel.SelectedItems[i]).Tag.channelInfo.min;
            ((GroupSettingItem)dataModel.SelectedItems[i]).OnPropertyChanged("ScaleMinStr");
          }
        }
      }
      else if (command.CommandParameter.ToString() == "ScaleMax")
      {
        for (int i = 0; i < dataModel.SelectedItems.Count; ++i)
        {
          if (((GroupSettingItem)dataModel.SelectedItems[i]).Tag != null)
          {
            ((GroupSettingItem)dataModel.SelectedItems[i]).Wave.scaleMax = ((GroupSettingItem)dataModel.SelectedItems[i]).Tag.channelInfo.max;
            ((GroupSettingItem)dataModel.SelectedItems[i]).OnPropertyChanged("ScaleMaxStr");
          }
        }
      }
      else if (command.CommandParameter.ToString() == "WaveColor")
      {
        // The color is restored from the wave's own index, not from its row position.
        for (int i = 0; i < dataModel.SelectedItems.Count; ++i)
        {
          ((GroupSettingItem)dataModel.SelectedItems[i]).Wave.color = GroupSetting.GetColor((int)((GroupSettingItem)dataModel.SelectedItems[i]).Wave.index);
          ((GroupSettingItem)dataModel.SelectedItems[i]).OnPropertyChanged("WaveColor");
        }
      }
      else if (command.CommandParameter.ToString() == "Trip01Value")
      {
        // Trip 1 is reset to the channel maximum, and the Trip02Value branch resets trip 2 to the
        // channel minimum.
        for (int i = 0; i < dataModel.SelectedItems.Count; ++i)
        {
          if (((GroupSettingItem)dataModel.SelectedItems[i]).Tag != null)
          {
            ((GroupSettingItem)dataModel.SelectedItems[i]).Wave.yAxis.tripValue[0] = ((GroupSettingItem)dataModel.SelectedItems[i]).Tag.channelInfo.max;
            ((GroupSettingItem)dataModel.SelectedItems[i]).OnPropertyChanged("Trip01ValueStr");
          }
        }
      }
      else if (command.CommandParameter.ToString() == "Trip02Value")
      {
        for (int i = 0; i < dataModel.SelectedItems.Count; ++i)
        {
          if (((GroupSettingItem)dataModel.SelectedItems[i]).Tag != null)
          {
            ((GroupSettingItem)dataModel.SelectedItems[i]).Wave.yAxis.tripValue[1] = ((GroupSettingItem)dataModel.SelectedItems[i]).Tag.channelInfo.min;
            ((GroupSettingItem)dataModel.SelectedItems[i]).OnPropertyChanged("Trip02ValueStr");
          }
        }
      }
      else if (command.CommandParameter.ToString() == "Trip01Color")
      {
        // Trip colors go back to fixed slot colors: GetColor(0) for trip 1 and GetColor(1) for
        // trip 2.
        for (int i = 0; i < dataModel.SelectedItems.Count; ++i)
        {
          ((GroupSettingItem)dataModel.SelectedItems[i]).Wave.yAxis.tripColor[0] = GroupSetting.GetColor(0);
          ((GroupSettingItem)dataModel.SelectedItems[i]).OnPropertyChanged("Trip01Color");
        }
      }
      else if (command.CommandParameter.ToString() == "Trip02Color")
      {
        for (int i = 0; i < dataModel.SelectedItems.Count; ++i)
        {
          ((GroupSettingItem)dataModel.SelectedItems[i]).Wave.yAxis.tripColor[1] = GroupSetting.GetColor(1);
          ((GroupSettingItem)dataModel.SelectedItems[i]).OnPropertyChanged("Trip02Color");
        }
      }
      else if (command.CommandParameter.ToString() == "YAxisTitle")
      {
        for (int i = 0; i < dataModel.SelectedItems.Count; ++i)
        {
          ((GroupSettingItem)dataModel.SelectedItems[i]).YAxisTitle = "";
          ((GroupSettingItem)dataModel.SelectedItems[i]).OnPropertyChanged("YAxisTitle");
        }
      }
      else if (command.CommandParameter.ToString() == "YAxis")
      {
        // Points each selected wave back at the Y axis numbered like its own wave index.
        for (int i = 0; i < dataModel.SelectedItems.Count; ++i)
        {
          ((GroupSettingItem)dataModel.SelectedItems[i]).YAxisNo = ((GroupSettingItem)dataModel.SelectedItems[i]).Wave.index;
          ((GroupSettingItem)dataModel.SelectedItems[i]).OnPropertyChanged("YAxisNo");
        }
      }
    }

    /// <summary>
    /// Toggle properties of selected channels into uesed
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void toolReveaseClicked(object sender, RoutedEventArgs e)
    {
      dgChannels.EndEditing();
      var command = sender as System.Windows.Controls.Button;
      // With only some rows selected this selects every row, and with all rows selected it clears
      // the selection.
      if (command.CommandParameter.ToString() == "WaveNoSelect")
      {
        if (dataModel.SelectedItems.Count < dataModel.ItemListView.Count)
        {
          this.dgChannels.SelectAllRows();
        }
        else
        {
          this.dgChannels.UnselectAllRows();
        }
      }
      // The parameters below act on the selection. After WaveNoSelect none of them match, so
      // nothing more happens.
      if (dataModel.SelectedItems.Count > 0)
      {
        var item = dataModel.SelectedItems[0] as GroupSettingItem;
        if (command.CommandParameter.ToString() == "WaveNoUse")
        {
          // The new value is the inverse of the first selected row's flag, applied to every
          // selected row. A mixed selection therefore becomes uniform: if the first row is unused
          // and the others are used, all of them become used.
          bool used = !item.WaveUsed;
          for (int i = 0; i < dataModel.SelectedItems.Count; ++i)
          {
            ((GroupSettingItem)dataModel.SelectedItems[i]).WaveUsed = used;
          }
        }
        else if (command.CommandParameter.ToString() == "GridUse")
        {
          bool used = !item.GridUsed;
          for (int i = 0; i < dataModel.SelectedItems.Count; ++i)
          {
            ((GroupSettingItem)dataModel.SelectedItems[i]).GridUsed = used;
          }
        }
        else if (command.CommandParameter.ToString() == "Trip01Use")
        {
          bool used = !item.Trip01Used;
          for (int i = 0; i < dataModel.SelectedItems.Count; ++i)
          {
            ((GroupSettingItem)dataModel.SelectedItems[i]).Trip01Used = used;
          }
        }
        else if (command.CommandParameter.ToString() == "Trip02Use")
        {
          bool used = !item.Trip02Used;
          for (int i = 0; i < dataModel.SelectedItems.Count; ++i)
          {
            ((GroupSettingItem)dataModel.SelectedItems[i]).Trip02Used = used;
          }
        }
      }
    }
    /// <summary>
    /// Copy the value of current wave to all selected waves
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void toolCopyClicked(object sender, RoutedEventArgs e)
    {
      dgChannels.EndEditing();
      var command = sender as System.Windows.Controls.Button;
      // The first selected row is the source, which is why the loops start at 1. A single selected
      // row changes nothing.
      if (dataModel.SelectedItems.Count > 0)
      {
        var item = dataModel.SelectedItems[0] as GroupSettingItem;
        if (command.CommandParameter.ToString() == "GridValue")
        {
          // The value is copied through the string-form property, the same property the grid
          // edits.
          for (int i = 1; i < dataModel.SelectedItems.Count; ++i)
          {
            ((GroupSettingItem)dataModel.SelectedItems[i]).GridValueStr = item.GridValueStr;
          }
        }
        else if (command.CommandParameter.ToString() == "ZoneMin")
        {
          for (int i = 1; i < dataModel.SelectedItems.Count; ++i)
          {
            ((GroupSettingItem)dataModel.SelectedItems[i]).ZoneMinStr = item.ZoneMinStr;
          }
        }
        else if (command.CommandParameter.ToString() == "ZoneMax")
        {
          for (int i = 1; i < dataModel.SelectedItems.Count; ++i)
          {
            ((GroupSettingItem)dataModel.SelectedItems[i]).ZoneMaxStr = item.ZoneMaxStr;
          }
        }
        else if (command.CommandParameter.ToString() == "ScaleMin")
        {
          for (int i = 1; i < dataModel.SelectedItems.Count; ++i)
          {
            ((GroupSettingItem)dataModel.SelectedItems[i]).ScaleMinStr = item.ScaleMinStr;
          }
        }
        else if (command.CommandParameter.ToString() == "ScaleMax")
        {
          for (int i = 1; i < dataModel.SelectedItems.Count; ++i)
          {
            ((GroupSettingItem)dataModel.SelectedItems[i]).ScaleMaxStr = item.ScaleMaxStr;
          }
        }
        else if (command.CommandParameter.ToString() == "YAxis")
        {
          // A notification for YAxisNo is raised here after each copy.
          for (int i = 1; i < dataModel.SelectedItems.Count; ++i)
          {
            ((GroupSettingItem)dataModel.SelectedItems[i]).YAxisNo = item.YAxisNo;
            ((GroupSettingItem)dataModel.SelectedItems[i]).OnPropertyChanged("YAxisNo");
          }
        }
      }

    }
    /// <summary>
    /// Assign the tags following the tag of the first selected wave to the other selected waves
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void toolIncreaseClicked(object sender, RoutedEventArgs e)
    {
      dgChannels.EndEditing();
      var command = sender as System.Windows.Controls.Button;
      if (dataModel.SelectedItems.Count > 0)
      {
        var item = dataModel.SelectedItems[0] as GroupSettingItem;
        if (command.CommandParameter.ToString() == "Tag")
        {
          // The first selected row's tag is found from the providers by monitor group, logical
          // channel and tag ID.
          TagInfo tag = DataHelper.GetProviderTag(dataProviders, item.Wave.monitorGroupNo, item.Wave.logicalChNo, item.Wave.tagID);
          if (tag != null)
          {
            List<TagInfo> tags = new List<TagInfo>();
            // All providers' tags are joined into one list in provider order, so the next tag may
            // come from the following provider.
            for (int i = 0; i < dataProviders.Count; ++i)
            {
              tags = tags.Concat(dataProviders[i].Tags).ToList();
            }
            // The match uses the == operator against the tag found above.
            int n = tags.FindIndex(t => t == tag);
            for (int i = 1; i < dataModel.SelectedItems.Count; ++i)
            {
              // Stops at the end of the list and leaves the remaining rows unchanged. If the first
              // tag sits at index 3 of six tags and three more rows are selected, those rows get
              // the tags at indexes 4 and 5, and the third row keeps its tag.
              if (n >= tags.Count - 1) break;
              ++n;
              ((GroupSettingItem)dataModel.SelectedItems[i]).SetTag(tags[n], DataHelper.CalcTagMonitorGroupNo(dataProviders, tags[n]));
            }
          }
          else
          {
            // When the first row has no resolvable tag, the other selected rows are cleared with
            // monitor group 1.
            for (int i = 1; i < dataModel.SelectedItems.Count; ++i)
            {
              ((GroupSettingItem)dataModel.SelectedItems[i]).SetTag(null, 1);
            }
          }
        }
      }
    }
    #endregion
    /// <summary>
    /// Convert to Color struct
    /// </summary>
    /// <param name="brush"></param>
    /// <returns></returns>
    static DataColor ConvertColor(System.Windows.Media.Brush brush)
    {
      // Relies on the brush's ToString giving a color string, as a SolidColorBrush does, which
      // ColorConverter then parses.
      var tmp = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(brush.ToString());
      // Copies all four channels, alpha included, into a System.Drawing color for the Windows
      // Forms dialog.
      return DataColor.FromArgb(tmp.A, tmp.R, tmp.G, tmp.B);
    }
  }
}
