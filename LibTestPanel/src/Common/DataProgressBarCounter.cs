/*
 * Holds one integer count for a data progress bar, starting at zero; callers step it up or down by
 * one and read it back, and no bound is checked, so more decreases than increases leave it
 * negative.
 */
using MelviRix.Test.Base;

namespace MelviRix.Test.Panel.Common
{
    /// <summary>
    /// 数据显示进度条计数器
    /// </summary>
    public class DataProgressBarCounter
    {
        /// <summary>
        /// 显示的数量
        /// </summary>
        private int _progressBarShowNum;

        public DataProgressBarCounter()
        {
            _progressBarShowNum = 0;
        }

        public int GetShowNum() => _progressBarShowNum;

        public void IncreaseShowNum() => _progressBarShowNum++;

        public void DecreaseShowNum() => _progressBarShowNum--;
    }
}
