using System.Drawing;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using MelviRix.Data.Core;
using MelviRix.Graph.Trend;
using MelviRix.Windows.Controls;

namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>
    /// WPF host of the WinForms FreqTrendMonitor (a trend over frequency instead of time), the way
    /// WTrendControl hosts TrendMonitor.
    /// </summary>
    public class WFreqTrendControl : UserControl
    {
        private readonly FreqTrendMonitor monitor = new FreqTrendMonitor(HorizontalAlignType.Left);

        public WFreqTrendControl()
        {
            Content = new WindowsFormsHost { Child = monitor };
        }

        /// <summary>The function that turns a stored dB value back into an amplitude.</summary>
        public void SetCalcDBtoValueFunc(CalcDBtoValueFunc func)
        {
            monitor.SetCalcDBtoValueFunc(func);
        }

        public void SetXAxisMinMax(double min, double max)
        {
            monitor.SetXAxisMinMax(min, max);
        }

        public void Setup(IDataProvider dataProvider, DisplaySetting displaySetting, int groupNo)
        {
            monitor.Setup(dataProvider, displaySetting, groupNo);
        }

        public Bitmap PrintToImage(int bmWidth = 0, int bmHeight = 0)
        {
            return monitor.PrintToImage(bmWidth, bmHeight);
        }
    }
}
