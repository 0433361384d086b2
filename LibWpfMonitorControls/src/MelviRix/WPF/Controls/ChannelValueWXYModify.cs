using MelviRix.Data.Core;

namespace MelviRix.WPF.Controls
{
    /// <summary>
    /// XY图通道数据属性修改类
    /// </summary>
    public class ChannelValueWXYModify
    {
        /// <summary>
        /// 选择的X轴的通道的波形
        /// </summary>
        public int XAxisWaveIndex { get; set; } = 0;
        /// <summary>
        /// 选择的轴的通道的名称
        /// </summary>
        public string XAxisWaveName { get; set; }
        /// <summary>
        /// 选择的轴的通道的isStream的属性
        /// </summary>
        public bool XAxisWaveIsStream { get; set; } = false;
        /// <summary>
        /// 通道值表显示Bool类型时采用的进制
        /// </summary>
        public ChannelValueBoolModifyType BoolModifyType { get; set; }
    }
}
