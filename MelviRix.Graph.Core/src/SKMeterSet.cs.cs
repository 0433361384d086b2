/*
 * Holds the gradient ellipses, colors, output bitmap size and flash rate for rendering a meter
 * image, as plain data with no logic of its own.
 */
using MelviRix.Platform;

namespace MelviRix.Graph.Core.UI {
    // 椭圆径向渐变参数
    public struct EllipseGrad
    {
        /// <summary>
        /// The stated range is not enforced here, so whoever fills this struct must keep both
        /// scales within it.
        /// </summary>
        public float hScale;                    // 渐变椭圆的横向系数，取值范围[0-1]，所有渐变类型中的参数含义均相同
        public float vScale;                    // 渐变椭圆的纵向系数，取值范围[0-1]
    };

    // 进度条集合参数
    public struct SKMeterSet
    {
        public EllipseGrad gradRadiusScale;     // 外围半径渐变系数
        public EllipseGrad centerOffsetScale;   // 中心点偏离系数
        public EllipseGrad offsetScale;         // 垂直偏离系数
        public PColor background;                 // 背景色图片渐变色
        public PColor offset;                     // 垂直偏移量图片渐变色
        public PColor borderLine;                 // 边界线颜色
        public int bmpWidth;                    // 输出图像的宽度
        public int bmpHeight;                   // 输出图像的高度
        public int    flashNum;                   // 进度条闪动的频率
    };

}
