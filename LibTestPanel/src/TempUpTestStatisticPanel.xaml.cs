/*
 * Shows the channel statistics of a temperature-rise test as a grid grouped by group name, plus a
 * one-line summary of each group's lowest and highest temperature. The constructor stores the
 * inputs and calls Setup. Setup runs DataStatistics over the range chosen by the cursors, wraps
 * every channel in a TempUpTestStatisticValue and makes the control its own DataContext.
 * MakeSystemData supplies the name lookups those wrappers use.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;
using MelviRix.Test.Base;
using System.Windows;
using System.Windows.Data;
using MelviRix.Test.Logic;
using StatisticResult = MelviRix.Test.Logic.StatisticResult;
using MelviRix.Data.Core;

namespace MelviRix.Test.Panel
{
    public partial class TempUpTestStatisticPanel : UserControl
    {
        private IDataProvider Provider;
        private TempUpTestSetting TestSetting;
        private IServerDataModel serverDataModel;
        private List<TempUpTestStatisticValue> channels;
        private DisplaySetting displaySetting;

        /// <summary>
        /// The XAML binding reads it through DataContext, so its getter is public.
        /// </summary>
        public ICollectionView StatisticView {
            get;
            set;
        }

        /// <summary>
        /// Holds text such as "G1 20.5～80.3, G2 21.0～65.2", and stays empty when no group has a
        /// usable value.
        /// </summary>
        public string MaxMinInfoStr {
            get;
            set;
        } = "";

        /// <summary>
        /// Base temperature with one decimal, or "-" when the test does not use one; it is set only
        /// in the constructor.
        /// </summary>
        public string BaseTemperatureStr
        {
            get;
            private set;
        }

        public TempUpTestStatisticPanel(IDataProvider provider, TempUpTestSetting testSetting, DisplaySetting displaySetting, IServerDataModel model, long cursorA = -1, long cursorB = -1)
        {
            // Must run before the layout changes below, which use the named elements rdMinMax and
            // dgcUpper.
            InitializeComponent();
            Provider = provider;
            TestSetting = testSetting;
            serverDataModel = model;
            this.displaySetting = displaySetting;
            Setup(cursorA, cursorB);
            if (testSetting.UseBaseTemperature) {
                BaseTemperatureStr = testSetting.BaseTemperature.ToString("F1");
            } else {
                BaseTemperatureStr = "-";
            }
            // The min/max summary row is 22 units tall only in ToiletCover mode; height 0 hides it
            // in every other mode.
            rdMinMax.Height = new GridLength(model.ProductMode == "ToiletCover" ? 22 : 0);
            // The dgcUpper column is collapsed in UL mode.
            if (serverDataModel.ProductMode == "UL") {
                dgcUpper.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        private void Setup(long cursorA = -1, long cursorB = -1)
        {
            // Negative cursors mean the whole recorded range.
            DataStatistics dataStatistics = new DataStatistics(TestSetting, displaySetting, Provider, cursorA, cursorB);

            StatisticResult rslt = dataStatistics.GenerateStatisticResult();

            channels = new List<TempUpTestStatisticValue>();
            var sysData = MakeSystemData(serverDataModel);
            MaxMinInfoStr = "";
            for (int groupIndex = 0; groupIndex < rslt.statisticGroups.Length; ++groupIndex)
            {
                // Per-group extremes skip NaN values and remember the decimal places of the
                // channel that supplied each, so min and max may print with different precision.
                double maxTemperOfGroup = double.MinValue;
                double minTemperOfGroup = double.MaxValue;
                int maxDeciPos = 0;
                int minDeciPos = 0;
                for (int statisticChannelIndex = 0; statisticChannelIndex < rslt.statisticGroups[groupIndex].statisticChannels.Length; ++statisticChannelIndex)
                {
                    var statisticChannel = rslt.statisticGroups[groupIndex].statisticChannels[statisticChannelIndex];
                    var statisticValue = new TempUpTestStatisticValue(statisticChannel, sysData);
                    channels.Add(statisticValue);

                    if (!Double.IsNaN(statisticChannel.maxTemper) && statisticChannel.maxTemper > maxTemperOfGroup) {
                        maxTemperOfGroup = statisticChannel.maxTemper;
                        maxDeciPos = statisticChannel.deciPos;
                    }
                    if (!Double.IsNaN(statisticChannel.minTemper) && statisticChannel.minTemper < minTemperOfGroup) {
                        minTemperOfGroup = statisticChannel.minTemper;
                        minDeciPos = statisticChannel.deciPos;
                    }
                }
                // Groups without channels, or whose channels hold only NaN, add nothing to the
                // summary.
                if (rslt.statisticGroups[groupIndex].statisticChannels.Length > 0) {
                    if (maxTemperOfGroup != double.MinValue && minTemperOfGroup != double.MaxValue) {
                        MaxMinInfoStr += String.Format("{0} {1}～{2}, ", rslt.statisticGroups[groupIndex].groupName,
                            minTemperOfGroup.ToString(String.Format("F{0}", minDeciPos)),
                            maxTemperOfGroup.ToString(String.Format("F{0}", maxDeciPos)));
                    }
                }
            }
            // Drops the trailing ", " left by the last appended group.
            if (MaxMinInfoStr.Length > 0) {
                MaxMinInfoStr = MaxMinInfoStr.Substring(0, MaxMinInfoStr.Length - 2);
            }

            // Grouping by GroupName gives the grid one section per group.
            StatisticView = new ListCollectionView(channels);
            StatisticView.GroupDescriptions.Add(new PropertyGroupDescription("GroupName"));

            DataContext = this;
        }

        /// <summary>
        /// Builds the lookup data the wrappers use to turn bench and device IDs into names; IDs are
        /// cast to int, and timeMode is left at its default.
        /// </summary>
        private SystemData MakeSystemData(IServerDataModel model, string parentName = "")
        {
            var sysData = new SystemData()
            {
                parentName = parentName,
                intervalList = ComboBoxDataItem.MakeIntervals(),
                benchList = new List<NameValueItem>(),
                deviceList = new List<NameValueItem>(),
                userList = new List<NameValueItem>(),
            };
            foreach (BenchSetting item in model.BencheList)
            {
                sysData.benchList.Add(new NameValueItem(item.Name, (int)item.ID));
            }
            foreach (DeviceSetting item in model.DeviceList)
            {
                sysData.deviceList.Add(new NameValueItem(item.Name, (int)item.ID));
            }
            foreach (User item in model.UserList)
            {
                sysData.userList.Add(new NameValueItem(item.Name, (int)item.ID));
            }
            return sysData;
        }
    }
}
