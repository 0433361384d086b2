using System;
using MelviRix.Data.Core;

namespace MelviRix.WPF.Controls
{
    /// <summary>
    /// 通道值表显示Bool类型时采用的进制类型
    /// </summary>
    public enum ChannelValueBoolModifyType {  Bool = 0, Hex,  Decimal}
    /// <summary>
    /// 通道ID属性修改类
    /// </summary>
    public class ChannelValueIDModify
    {
        /// <summary>
        /// 通道值表显示Bool类型时采用的进制
        /// </summary>
        public ChannelValueBoolModifyType BoolModifyType { get; set; }
        /// <summary>
        ///  通道名称是否以缩略方式显示
        /// </summary>
        public bool IsShowShortName { get; set; } = false;
	    /// <summary>
        /// 是否显示X单位
        /// </summary>
        public bool IsShowXUnit { get; set; } = false;

        /// <summary>
        /// 静态实例
        /// </summary>
        public readonly static ChannelValueIDModify Instance = new ChannelValueIDModify();
    }

}
