/*
 * Chooses the status icon for a condition row. A running condition shows the running icon,
 * otherwise a valid result shows the done icon, and otherwise the idle icon is used. Each icon is
 * read from the first merged dictionary of the current application as an ImageBrush, so that
 * dictionary and the three keys must exist or the lookup or cast throws.
 */
using MelviRix.Test.Base;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelviRix.Test.Panel.MultiWorkCondition
{
    public static class ConditionStatusHelper
    {
        public static ImageSource MakeConditionStatusIcon(bool isRunning, bool isResultValid)
        {
            ImageSource ret;

            if (isRunning)
            {
                ret = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["test_run_16_100"]).ImageSource;
            }
            else
            {
                if (isResultValid)
                {
                    ret = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["test_done_16_100"]).ImageSource;
                }
                else
                {
                    ret = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["test_16_100"]).ImageSource;
                }
            }

            return ret;
        }
    }
}
