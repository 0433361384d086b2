using System.Collections.Generic;

namespace MelviRix.Test.Panel.Common
{
    /// <summary>
    /// 报告组
    /// </summary>
    public class ReportGroup
    {
        /// <summary>
        /// 组名
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 使用的模板文件名（不带路径）
        /// </summary>
        public string TemplateFileName { get; set; }

        /// <summary>
        /// 测试ID列表
        /// </summary>
        public List<long> TestIdList { get; set; }

        /// <summary>
        /// 所包含的词条的指示代码表
        /// </summary>
        public Dictionary<long, string> ReportKeyDict { get; set; }
    }
}
