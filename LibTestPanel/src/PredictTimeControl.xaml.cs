/*
 * Lets the user enter a predicted duration as a number plus a unit (seconds, minutes or hours).
 * Setup shows a seconds value in the largest unit that divides it exactly, and
 * GetPredictTimeSetting turns the entry back into seconds.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// PredictTimeControl.xaml 的交互逻辑
    /// </summary>
    public partial class PredictTimeControl : UserControl
    {
        public PredictTimeControl()
        {
            InitializeComponent();

            string secondUnit = Resource.IDS_Second;
            string minuteUnit = Resource.IDS_Minute;
            string hourUnit = Resource.IDS_Hour;
            // The order in which units are added sets the indices used below: 0 for seconds, 1 for
            // minutes, 2 for hours.
            comoboxPredictTimeUnit.Items.Add(secondUnit);
            comoboxPredictTimeUnit.Items.Add(minuteUnit);
            comoboxPredictTimeUnit.Items.Add(hourUnit);
        }

        /// <summary>
        /// 重置默认值，自动缩放以秒/分钟/小时的方式表示。
        /// </summary>
        public void Setup(int seconds)
        {
            // For example, 7200 shows as 2 hours, 120 as 2 minutes and 90 as 90 seconds; zero and
            // negative values stay in seconds.
            if (seconds > 0 && (seconds % 3600 == 0))
            {
                comoboxPredictTimeUnit.SelectedIndex = 2;
                tbPredictTime.Text = (seconds / 3600).ToString();
            }
            else if (seconds > 0 && (seconds % 60 == 0))
            {
                comoboxPredictTimeUnit.SelectedIndex = 1;
                tbPredictTime.Text = (seconds / 60).ToString();
            }
            else
            {
                comoboxPredictTimeUnit.SelectedIndex = 0;
                tbPredictTime.Text = seconds.ToString();
            }
        }

        public int GetPredictTimeSetting()
        {
            int num = 0;
            if (!string.IsNullOrEmpty(tbPredictTime.Text))
            {
                // Text that cannot be parsed gives 0, and negative values are raised to 0.
                int.TryParse(tbPredictTime.Text, out num);
                if (num < 0) num = 0;
            }

            int scale = 1;
            if (comoboxPredictTimeUnit.SelectedIndex == 2)
            {
                scale = 3600;
            }
            else if (comoboxPredictTimeUnit.SelectedIndex == 1)
            {
                scale = 60;
            }
            // For example, 2 with minutes selected gives 120.
            return num * scale;
        }
    }
}
