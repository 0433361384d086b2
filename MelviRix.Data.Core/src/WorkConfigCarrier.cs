namespace MelviRix.Data.Core
{
    /// <summary>
    /// ワークの設定キャリア用構造体。
    /// ワークの各デバイス設定を引き渡すのに使う。
    /// </summary>
    public struct WorkConfigCarrier
    {
        /// <summary>
        /// ワークの名前
        /// </summary>
        public string workName;
        /// <summary>
        /// 登録されているデバイスの数
        /// </summary>
        public int devNum;
        /// <summary>
        /// デバイスの情報
        /// </summary>
        public DeviceBasicInfo[] devices;
        /// <summary>
        /// 全TAGの数
        /// </summary>
        public int tagNum;
        /// <summary>
        /// 全TAGの情報
        /// </summary>
        public TagInfo[] tags;
        /// <summary>
        /// データ取得間隔
        /// </summary>
        public double acquisitionInterval;
        /// <summary>
        /// データ記録間隔
        /// </summary>
        public double recordInterval;
        /// <summary>
        /// データ格納フォルダ
        /// </summary>
        public string recordFolder;
    }
}
