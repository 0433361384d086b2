/*
 * Shows a statistics result in a bound panel and turns it into tab-separated text for copying.
 * Setup must run first: it builds the StatisticDataModel that the bindings, UpdateDisplaySetting
 * and Copy all read. isShowPercent95 is read at two moments. Setup reads it to show or collapse
 * the 95th-percentile column, and Copy reads it to add that column to the text.
 */
using MelviRix.Data.Core;
using MelviRix.Graph.Trend;
using System;
using System.Windows;
using System.Windows.Controls;

namespace MelviRix.WPF.Controls.Monitor
{
    public partial class StatisticPanel : UserControl
    {
        StatisticDataModel dataModel;
        /// <summary>
        /// Set this before Setup so the column visibility matches. Copy reads it again each time it
        /// runs, so a later change alters only the copied text.
        /// </summary>
        public bool isShowPercent95 = false;

        public StatisticPanel()
        {
            InitializeComponent();
        }

        public void Setup(StatisticResult result, LabelMode labelMode, int timeMode, bool dimensionAutoConvert)
        {
            dataModel = new StatisticDataModel(result, labelMode, timeMode, dimensionAutoConvert);
             if (isShowPercent95)
               {
                  colPercent95.Visibility = Visibility.Visible;
               }
             else
               {
                  colPercent95.Visibility = Visibility.Collapsed;
               }
            // Bindings resolve against the new model only after this assignment, so it comes after
            // the model is built.
            this.DataContext = dataModel;
        }

        public StatisticDataModel DataModel
        {
            get { return dataModel; }
        }

        public void UpdateDisplaySetting(LabelMode labelMode, int timeMode)
        {
            dataModel.UpdateDisplaySetting(labelMode, timeMode);
        }

        /// <summary>
        /// Builds the text in this order: the monitor group, a cursor A / cursor B / B-A header,
        /// then the data-number and date-time rows, the channel header, and one row per channel in
        /// the view's current order. Each line ends with Environment.NewLine.
        /// </summary>
        public string Copy()
        {
            String str = "";
            str += string.Format("{0}", dataModel.MonitorGroupStr);
            str += Environment.NewLine;
            str += string.Format("\t" + Resource.IDS_CursorA + "\t" + Resource.IDS_CursorB + "\tB-A");
            str += Environment.NewLine;
            str += string.Format(Resource.IDS_DataNo + "\t{0}\t{1}\t{2}", dataModel.CursorA, dataModel.CursorB, dataModel.CursorDiff);
            str += Environment.NewLine;
            str += string.Format(Resource.IDS_DataTime + "\t{0}\t{1}\t{2}", dataModel.StartDateStr + " " + dataModel.StartTimeStr, dataModel.EndDateStr + " " + dataModel.EndTimeStr, dataModel.DataTimeDiffStr);
            str += Environment.NewLine;
            str += Resource.IDS_Channel + "\t" + Resource.IDS_Min + "\t" + Resource.IDS_Max + "\t" + Resource.IDS_Averate + "\t" + Resource.IDS_PeakToPeak + "\t" + Resource.IDS_RMS;
            if (isShowPercent95)
             {
               str += "\t" + Resource.IDS_Percent95; 
             }
            str += Environment.NewLine;
            foreach (StatisticChannelItem item in dataModel.StatisticChannelItemsView)
            {
                str += string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}", item.ChannelNoStr, item.Min, item.Max, item.Average, item.PeakToPeak, item.RMS);
                if (isShowPercent95)
                 {
                    str += "\t" + item.Percent95; 
                 }
                 str += Environment.NewLine;
            }
            return str;
        }

        /// <summary>
        /// Truncates the value to a whole number of one unit chosen by size. For example, 0.25
        /// gives "250ms", 45.9 gives "45s", 90 gives "1min" and 7200 gives "2h".
        /// </summary>
        private string GetIntervalStr(double interval)
        {
            string result = "";
            if (interval < 1)
                result = ((int)(interval * 1000)).ToString() + "ms";
            else if (interval < 60)
                result = ((int)(interval)).ToString() + "s";
            else if (interval < 60 * 60)
                result = ((int)(interval / 60)).ToString()+"min";
            else
                result = ((int)(interval / (60 * 60))).ToString() + "h";
            return result;
        }
    }

}
