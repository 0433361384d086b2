/*
 * Describes an attached file: its kind, names, content bytes and where it is stored. Ext and
 * FullPath are worked out from FileName and FolderPath on each read. Both return an empty string
 * rather than null when the parts they need are missing.
 */
using System;
using Newtonsoft.Json;

namespace MelviRix.Test.Base
{
    // 添付类型
    public enum AnnexTypes
    {
        /// <summary>
        /// Zero, which is also the value of an AnnexTypes field that was never set.
        /// </summary>
        UnKnown = 0,
        CoBrand, // 共有标记
        SamplePhoto,
    }

    // <summary>
    // 附件数据结构；包括文件二进制内容及其他辅助信息
    // </summary>
    public class AnnexFileInfo
    {
        #region properties
        public Int64 ID { get; set; }

        public AnnexTypes AnnexType { get; set; }

        /// <summary>
        /// 文件分类名
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 文件二进制内容
        /// </summary>
        [JsonIgnore]
        public byte[] Content { get; set; }

        /// <summary>
        /// 原有附件名称(原有文件名, nullable)
        /// </summary>
        public string OldFileName { get; set; }

        /// <summary>
        /// 要保、已保存的附件名称
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// 要保、已保存的相对路径
        /// </summary>
        public string FolderPath { get; set; }

        /// <summary>
        /// 文件扩展名
        /// </summary>
        public string Ext
        {
            get
            {
                String v = "";
                // Path.GetExtension keeps the dot, e.g. "a.jpg" gives ".jpg"; a name with no
                // extension gives an empty string.
                if (!string.IsNullOrEmpty(FileName))
                {
                    v = System.IO.Path.GetExtension(FileName);
                }

                return v;
            }
        }

        /// <summary>
        /// 相对路径(带文件名)
        /// </summary>
        public string FullPath
        {
            get
            {
                String v = "";
                // Both parts must be non-empty. e.g. FolderPath "sub" and FileName "a.jpg" are
                // joined with the platform separator into "sub/a.jpg" on Unix.
                if (!string.IsNullOrEmpty(FileName) && !string.IsNullOrEmpty(FolderPath))
                {
                    v = System.IO.Path.Combine(FolderPath, FileName);
                }

                return v;
            }
        }
        #endregion

        /// <summary>
        /// 构造函数
        /// </summary>
        public AnnexFileInfo()
        {
            // New instances start with ID -1 rather than the default 0.
            this.ID = (-1);
        }
    }
}
