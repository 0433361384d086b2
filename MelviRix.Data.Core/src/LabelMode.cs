namespace MelviRix.Data.Core
{
    /// <summary>
    /// TAGのインデックス、番号、コメントの３つの標準
    /// プロパティをビットマスクを組み合わせてTAG表示文字列の情報を
    /// 制御することが可能。ビットは重ねられる。
    /// </summary>
    public enum LabelMode
    {
        /// <summary>
        /// Single bits that can be ORed together, e.g. 0x03 shows index and number.
        /// </summary>
        TagIndex = 0x01,
        Channel = TagIndex,
        BASIC = TagIndex,
        TagNo = 0x02,
        TagComment = 0x04,
        // Names the server's tests (036) use.
        STARTTIME_CNO = TagIndex,
        GROUP_AND_CHANNEL = TagIndex | TagNo, // 029: channel index and tag number
        DATA = TagNo,
        Name = TagComment, // 045, 050: the channel's name
        Freq = TagComment, // 050 spectrum: the tag comment names the line
        // Names the panels (045) use.
        REGULAR = TagIndex,
        Label123 = TagIndex,
        LABEL_TAG = TagNo,
        Absolute = TagNo,
        ChDetail = TagComment,
        DetailName = TagComment,
        LabelCompare = TagComment,
        HORIZONTAL_NOZONE = TagIndex, // 051 WBarControl: bars labelled by index
    }
}
