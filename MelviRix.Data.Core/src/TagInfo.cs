/*
 * One tag's description, serialised as a data contract through its DataMember fields: channel
 * info, index, decimal point, device index and channel number, data type, tag number and comment.
 * The Is methods classify the tag by the kind bits of channelInfo.type, and IsBit by the allocated
 * data type. TagInfoUtility turns a tag into a display title, joining index text, tag number and
 * comment as the LabelMode bits select. A static converter can replace the default index text.
 */
using System;
using System.Runtime.Serialization;


namespace MelviRix.Data.Core
{
    /// <summary>
    /// 物理チャネル型情報
    /// </summary>
    [DataContract]
    public class TagInfo : ICloneable
    {
        /// <summary>
        /// デバイスの物理チャネル情報
        /// </summary>
        [DataMember]
        public ChannelInfo channelInfo = new ChannelInfo();

        /// <summary>
        /// TAGのID
        /// </summary>
        [DataMember]
        public short index;

        /// <summary>
        /// 小数点位置
        /// </summary>
        [DataMember]
        public short decimalPoint;

        /// <summary>
        /// デバイスのインデックス
        /// </summary>
        [DataMember]
        public short devIndex;

        /// <summary>
        /// デバイスのチャネル番号
        /// </summary>
        [DataMember]
        public int devChNo;

        /// <summary>
        /// データタイプ
        /// </summary>
        [DataMember]
        public int dataType;

        /// <summary>
        /// TAG番号
        /// </summary>
        [DataMember]
        public string tagNo;

        /// <summary>
        /// TAGコメント文
        /// </summary>
        [DataMember]
        public string tagComment;

        /// <summary>
        /// Channel kind of a stream channel, as ChannelValue.ChannelType gives it (the kind bits of channelInfo.type).
        /// </summary>
        public const int TAG_TYPE_STREAM = (int)ChannelType.Stream;

        /// <summary>
        /// This keeps bits 16 to 19 of channelInfo.type: a type of 0x00020104 gives 0x00020000,
        /// Framing, so only one of the kind tests below can be true at a time.
        /// </summary>
        private int Kind { get { return channelInfo.type & (int)ChannelType.KindMask; } }
        public bool IsStream() { return Kind == TAG_TYPE_STREAM; }
        public bool IsFraming() { return Kind == (int)ChannelType.Framing; }
        public bool IsTransient() { return Kind == (int)ChannelType.Transient; }
        public bool IsEvent() { return Kind == (int)ChannelType.Event; }
        public bool IsStatus() { return Kind == (int)ChannelType.Status; }
        public bool IsRelative() { return Kind == (int)ChannelType.Relative; }
        /// <summary>An ordinary measured channel: no kind set.</summary>
        public bool IsNormal() { return Kind == 0; }
        /// <summary>A bit channel: its values are stored as one byte (0/1).</summary>
        public bool IsBit() { return DataTypeHelper.GetAllocDataType((DataType)dataType) == DataType.Bool; }
        /// <summary>
        /// Both conditions are needed: LatchMask set on a channel whose data type is not Bool gives
        /// false.
        /// </summary>
        public bool IsLatch() { return IsBit() && (channelInfo.type & (int)ChannelType.LatchMask) != 0; }

        #region ICloneableの実装
        /// <summary>
        /// 自身の複製を作成しその参照を戻す
        /// </summary>
        /// <returns>複製したオブジェクトへの参照</returns>
        public object Clone()
        {
            // channelInfo is cloned through its own Clone so the copy does not share it; the
            // strings are shared, and strings are immutable.
            return new TagInfo()
            {
                index = this.index,
                decimalPoint = this.decimalPoint,
                devIndex = this.devIndex,
                devChNo = this.devChNo,
                dataType = this.dataType,
                tagNo = this.tagNo,
                tagComment = this.tagComment,
                channelInfo = (ChannelInfo)this.channelInfo.Clone()
            };
        }
        #endregion
    }

    /// <summary>
    /// TAG情報変換デリゲート。
    /// 生成したTAG表示文字列を戻り値として返却する
    /// </summary>
    /// <param name="tagInfo"></param>
    /// <returns>TAG表示文字列</returns>
    public delegate string ChannelNoConvertHandler(TagInfo tagInfo);

    /// <summary>
    /// TAG情報を簡単に使うためのユーティリティクラス
    /// </summary>
    public class TagInfoUtility
    {
        /// <summary>
        /// TAGのインデックスを文字列変換するデリゲートに設定する。
        /// </summary>
        public static ChannelNoConvertHandler ChannelNoConvertor;

        /// <summary>
        /// TAG情報からTAG表示文字列を生成する
        /// </summary>
        /// <param name="tag">TAG情報</param>
        /// <param name="labelMode">TAG表示オプション</param>
        /// <returns>TAG表示文字列</returns>
        public static string GetTagDisplayTitle(TagInfo tag, LabelMode labelMode)
        {
            string index = "";

            // A set ChannelNoConvertor replaces the default Tag0001-style index text for every
            // tag.
            if (ChannelNoConvertor != null)
            {
                index = ChannelNoConvertor.Invoke(tag);
            }
            else
            {
                index = MakeTagIndexString(tag.index);
            }

            string title = "";

            // Each bit is tested on its own and the parts join with commas: TagIndex | TagNo for
            // index 2 and tagNo "A-12" gives "Tag0003,A-12".
            if ((labelMode & LabelMode.TagIndex) > 0)
            {
                title = index;
            }

            if ((labelMode & LabelMode.TagNo) > 0)
            {
                if (title.Length > 0)
                {
                    // A null tagNo after other text concatenates as empty, leaving a trailing
                    // comma, as in "Tag0003,".
                    title = title + "," + tag.tagNo;
                }
                else
                {
                    title = tag.tagNo ?? "";
                }
            }

            if ((labelMode & LabelMode.TagComment) > 0)
            {
                if (title.Length > 0)
                {
                    title = title + "," + tag.tagComment;
                }
                else
                {
                    title = tag.tagComment ?? "";
                }
            }

            // With no bit set, or all chosen parts empty, the index text is used: TagNo alone with
            // an empty tagNo gives "Tag0003".
            if (title.Length <= 0)
            {
                title = index;
            }

            return title;
        }

        /// <summary>
        /// TAGのインデックスを文字列に変換して戻す
        /// </summary>
        /// <param name="tagIndex">TAGのインデックス（０始まり）</param>
        /// <returns>TAG文字列（インデックス１始まり変換）</returns>
        public static string MakeTagIndexString(int tagIndex)
        {
            // Index 0 gives "Tag0001"; larger numbers are not cut, so 12344 gives "Tag12345".
            return string.Format("Tag{0:0000}", tagIndex + 1);
        }
    }
}
