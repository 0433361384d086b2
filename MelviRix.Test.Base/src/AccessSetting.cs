using System.Xml.Serialization;

namespace MelviRix.Test.Base
{
    /// <summary>
    /// 项目访问权限和用户设置
    /// </summary>
    public class AccessSetting
    {
        /// <summary>
        /// 获取设置或ID
        /// </summary>
        public long ID { get; set; }

        /// <summary>
        /// 获取设置或项目ID
        /// </summary>
        public long ProjectID { get; set; }

        /// <summary>
        /// 获取设置或用户ID
        /// </summary>
        public long UserID { get; set; }

        /// <summary>
        /// 获取设置或访问权限类型
        /// </summary>
        public AccessType AccessType { get; set; }

        /// <summary>
        /// 初始化
        /// </summary>
        public AccessSetting()
        {
            // UserID starts at -1 and AccessType at None, so a new setting grants no access until
            // both are assigned explicitly.
            UserID = -1;
            AccessType = AccessType.None;
        }
    }
}
