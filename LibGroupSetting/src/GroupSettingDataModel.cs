using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using MelviRix.Data.Core;
using MelviRix.Wpf.Controls;

namespace MelviRix.Monitor
{
  public delegate void GroupNameChangedHandler(object sender, string groupName);

  /// <summary>
  /// Names a tag's group; SelectTagEventHandler carries it, no caller in the tree sets one.
  /// </summary>
  public delegate string GetTagGroupNameHandler(TagInfo tag);

  /// <summary>
  /// Lets the panel's owner choose tags for the rows from the clicked one on; an empty list
  /// clears the row, null leaves it.
  /// </summary>
  public delegate List<TagInfo> SelectTagEventHandler(List<IDataProvider> providers, TagInfo selectedTag, LabelMode mode, int groupNo,
    GetTagGroupNameHandler groupTypeFunc, bool reused);

  /// <summary>
  /// The rows of one group of a display setting, for GroupSettingPanel: one GroupSettingItem per
  /// wave up to maxWaveNum, each with the tag its wave points at in the providers.
  /// </summary>
  public class GroupSettingDataModel : INotifyPropertyChanged, IProDataGridModel
  {
    public event PropertyChangedEventHandler PropertyChanged;
    public event GroupNameChangedHandler GroupNameChangedEvent;

    readonly GroupSetting group;

    public int GroupNo { get; private set; }
    public bool ChannelChangable { get; private set; }
    public ObservableCollection<GroupSettingItem> ItemListView { get; private set; }
    public IList SelectedItems { get; private set; }
    public object CurrentItem { get; set; }

    IEnumerable IProDataGridModel.ItemListView { get { return ItemListView; } }

    public GroupSettingDataModel(List<IDataProvider> providers, DisplaySetting setting, int groupNo, LabelMode mode, bool channelChangable, int maxWaveNum)
    {
      group = setting.groups[groupNo];
      GroupNo = groupNo;
      ChannelChangable = channelChangable;
      SelectedItems = new List<object>();
      ItemListView = new ObservableCollection<GroupSettingItem>();
      for (int i = 0; i < group.waves.Length && i < maxWaveNum; ++i)
      {
        WaveSetting wave = group.waves[i];
        TagInfo tag = wave.use ? DataHelper.GetProviderTag(providers, wave.monitorGroupNo, wave.logicalChNo, wave.tagID) : null;
        ItemListView.Add(new GroupSettingItem(wave, tag));
      }
    }

    public string GroupName
    {
      get { return group.groupName; }
      set
      {
        if (group.groupName != value)
        {
          group.groupName = value;
          PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("GroupName"));
          GroupNameChangedEvent?.Invoke(this, value);
        }
      }
    }
  }
}
