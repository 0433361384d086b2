/*
 * Monitor control: Setup binds a data provider, display settings and group number; Start and Stop
 * run it, and updates flush unless told otherwise.
 */
namespace MelviRix.Data.Core
{
    /// <summary>
    /// Monitorクラスを操作する
    /// </summary>
    public interface IMonitor
    {
        void Setup(IDataProvider dataProvider, DisplaySetting displaySetting, int groupNo);
        void Start();
        void Stop();
        void UpdateData(bool flush = true);
        void UpdateSetting(DisplaySetting setting, int groupNo, bool flush = true);
        void UpdateCursor(long cursorA, long cursorB);
    }
}
