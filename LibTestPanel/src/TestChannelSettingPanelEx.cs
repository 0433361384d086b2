/*
 * Builds group-temperature channel-setting panels with some extend columns hidden and the predict
 * column shown according to IsSupportPredict. It also picks each channel's default name from the
 * TestPointName app setting.
 */
using MelviRix.Data.Core;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Panel.Common;
using System.Configuration;
using System.Windows.Controls;

namespace MelviRix.Test.Panel
{
  public class TestChannelSettingPanelEx : TestChannelSettingPanel
  {
    public TestChannelSettingPanelEx()
      : base()
    {
    }

    protected override IChannelSettingPanel CreateChannelSettingPanel()
    {
      var panel = new GroupTempChannelSettingPanel();

      // Columns 1, 2 and 7 are hidden by default; the overload below lets a subclass pass its own
      // set.
      var extendColumnIndexes = new int[] { 1, 2, 7 };
      panel.HideExtendColumns(extendColumnIndexes);
      panel.ShowPredictColumn(IsSupportPredict);

      return panel;
    }

    protected IChannelSettingPanel CreateChannelSettingPanel(int[] extendColumnIndexes)
    {
      var panel = new GroupTempChannelSettingPanel();
      panel.HideExtendColumns(extendColumnIndexes);
      panel.ShowPredictColumn(IsSupportPredict);

      return panel;
    }

    protected override string GetDefaultChannelName(ChannelListViewItem ch, int tabNo, int chIndex, string deviceName)
    {
      string nameRule = string.Empty;
      // The setting is compared case-sensitively, and a missing key falls through to the last
      // branch. For example, with DEV-CH, device "D1" and channel number 3 the name is "D1-3".
      if (ConfigurationManager.AppSettings["TestPointName"] == "DEV-CH")
      { nameRule = string.Format("{0}-{1}", deviceName, ch.ChannelNo); }
      else if (ConfigurationManager.AppSettings["TestPointName"] == "DEV-TAG")
      { nameRule = string.Format("{0}-{1}", deviceName, ch.TagNo); }
      else if (ConfigurationManager.AppSettings["TestPointName"] == "DEV-TAGCOMMENT")
      { nameRule = string.Format("{0}-{1}", deviceName, ch.TagComment); }
      else if (ConfigurationManager.AppSettings["TestPointName"] == "TAGCOMMENT")
      { nameRule = string.Format("{0}", ch.TagComment); }
      else
      {
        GroupTempChannelSettingPanel panel = groupPanels[tabNo];
        // The fallback numbers points from 1, so chIndex 0 gives the resource prefix followed by
        // "1".
        nameRule = Resource.IDS_TestPoint + (chIndex + 1).ToString();
      }
      return nameRule;
    }
  }
}
