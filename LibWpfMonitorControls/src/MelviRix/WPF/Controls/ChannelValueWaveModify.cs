using MelviRix.Data.Core;

namespace MelviRix.WPF.Controls
{
    /// <summary>
    /// 通道值表数据属性修改类
    /// </summary>
    public class ChannelValueWaveModify
    {
        /// <summary>
        /// 通道值表显示Bool类型时采用的进制
        /// </summary>
        public ChannelValueBoolModifyType BoolModifyType { get; set; }

        /// <summary>
        /// 是否显示时间戳
        /// </summary>
        public bool IsShowFullTimestamp { get; set; } = false;
	
	    /// <summary>
        /// 是否显示Min Max边界值
        /// </summary>
        public bool IsShowMinAndMaxValue { get; set; } = false;

        /// <summary>
        /// 是否显示XY图的半径数据
        /// </summary>
        public bool IsShowXYValue { get; set; } = false;
    }
}
