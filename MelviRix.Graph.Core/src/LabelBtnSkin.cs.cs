/*
 * Groups a button's label text with the color and alignment used to draw it.
 */
using MelviRix.Platform;



namespace MelviRix.Graph.Core.UI 
{
    // 标签按钮皮肤信息
    public struct LabelBtnSkin
    {
        public string label;                    // 按键标签文字
        public PColor labelFontColor;             // 按键文字颜色
        public Alignment labelAlign;            // 按键对齐方式
    };
}
