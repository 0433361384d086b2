namespace MelviRix.Data.Core
{
    /// <summary>
    /// ワークの状態を格納する構造体
    /// </summary>
    public struct WorkState
    {
        /// <summary>
        /// ワーク内の状態管理情報
        /// </summary>
        public WorkStatus status;
        /// <summary>
        /// Alarm出力中かどうかのフラグ
        /// </summary>
        public bool alarmOn;
        /// <summary>
        /// データ欠損が発生しているかどうかのフラグ
        /// </summary>
        public bool dataLack;
        /// <summary>
        /// 書き込みエラーの発生しているかどうかのフラグ
        /// </summary>
        public bool writtingError;
        /// <summary>
        /// 記録開始時間
        /// </summary>
        public long recStartTime;
        /// <summary>
        /// 記録に要していた時間
        /// </summary>
        public long recDuration;
        /// <summary>
        /// 記録メディアの総容量
        /// </summary>
        public ulong diskCapacity;
        /// <summary>
        /// 記録メディアの空き容量
        /// </summary>
        public ulong freeSpace;
        /// <summary>
        /// データフォルダへチェックアウトしているユーザー
        /// </summary>
        public string checkOutUser;
        /// <summary>
        /// 作成されたファイルの数
        /// </summary>
        public int createdFileNum;
        /// <summary>
        /// ワークを開いている数
        /// </summary>
        public byte openedNum;
    }

    /// <summary>
    /// ワークの状態を表す列挙型
    /// </summary>
    public enum WorkStatus
    {
        /// <summary>
        /// Stopped is set to 1 explicitly and the members after it follow in order, so reordering
        /// them changes their values.
        /// </summary>
        None = 0,    // 未知の状態

        Stopped = 1, // 停止している
        Acquiring,   // 収集中

        /// <summary>
        /// Sits between Acquiring and Recording in the numbering.
        /// </summary>
        WaitingForRecording,    // 記録開始の待機中
        Recording,               // 記録中
    }
}
