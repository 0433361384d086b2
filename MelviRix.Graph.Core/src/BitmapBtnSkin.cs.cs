/*
 * Holds the up and down state images, plus their alignment, for skinning a bitmap button.
 */
using MelviRix.Platform;


namespace MelviRix.Graph.Core.UI
{
    // 位图按钮皮肤信息
    public struct BitmapBtnSkin
    {
        public PBitmap ImageUp;                 // 按键弹起状态图片
        public PBitmap ImageDown;               // 按键按下状态图片
        public Alignment ImageAlignment;        // 按键图片对齐方式
    };
}
