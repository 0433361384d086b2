/*
 * Print layout of one page or several; OnePage is another name for SinglePage.
 */
namespace MelviRix.Data.Core
{
    public enum PrintPageType
    {
        /// <summary>１ページ</summary>
        SinglePage = 0,
        /// <summary>２ページ以上</summary>
        MultiPage = 1,
        OnePage = SinglePage, // 051 WMultiIntervalMonitorPanel
    }
}
