/*
 * Names the regions a control can distinguish.
 */
namespace MelviRix.Graph.Core.UI {
    // UI控件的区域类型定义
    public enum AreaType
    {
        /// <summary>
        /// As the first member, None is the default value.
        /// </summary>
        None,                                 // 无范围
        ScrollBox,                             // 滚动条区域
        NextPage,                             // 下一页箭头区域
        PrevPage,                             // 上一页箭头区域
    }
}
