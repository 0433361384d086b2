using System;

namespace MelviRix.Data.Core
{
    /// <summary>
    /// デバイスの基本情報格納構造体
    /// </summary>
    public struct DeviceBasicInfo
    {
        /// <summary>
        /// デバイスのID
        /// </summary>
        public Guid id;

        /// <summary>
        /// デバイスタイプ
        /// </summary>
        public int type;

        /// <summary>
        /// バージョン
        /// </summary>
        public int version;

        /// <summary>
        /// デバイスの名前
        /// </summary>
        public string Name;

        /// <summary>
        /// デバイスのシリアル番号
        /// </summary>
        public long serialNo;

        /// <summary>
        /// デバイスに指定したオプション
        /// </summary>
        public long option;

        /// <summary>
        /// チャネルの数
        /// </summary>
        public int chNum;

        /// <summary>
        /// 計測チャネルの数
        /// </summary>
        public short measChNum;

        /// <summary>
        /// 演算チャネル数
        /// </summary>
        public short mathChNum;

        /// <summary>
        /// 追加チャネル数
        /// </summary>
        public short extraChNum;

        /// <summary>
        /// 制御チャネル数
        /// </summary>
        public short ctrlChNum;

        /// <summary>
        /// 通信チャネル数
        /// </summary>
        public short commChNum;

        /// <summary>
        /// 接続情報
        /// </summary>
        public DevConnection connection;
    }
}
