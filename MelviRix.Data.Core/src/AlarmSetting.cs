namespace MelviRix.Data.Core
{
    /// <summary>
    /// アラームの設定情報
    /// </summary>
    public struct AlarmSetting
    {
        /// <summary>
        /// アラームの種類
        /// </summary>
        public int type;
        /// <summary>
        /// アラームの設定値
        /// </summary>
        public double value;
    }
}
