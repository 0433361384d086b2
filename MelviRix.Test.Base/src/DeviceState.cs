/*
 * Records one device's index, acquisition status, communication status and a one-byte
 * communication quality (0 to 255). As a struct it is copied on assignment, so a changed copy
 * leaves the original as it was.
 */
namespace MelviRix.Test.Base
{
    public enum DeviceStatus
    {
        None,
        /// <summary>采集中</summary>
        Acquiring,
        /// <summary>计算中</summary>
        Calculating,
        /// <summary>记录中</summary>
        Recording
    };

    /// <summary>装置状态保存类</summary>
    public struct DeviceState
    {
        ///<summary>装置索引</summary>
        public int index;
        ///<summary>装置状态</summary>
        public DeviceStatus status;
        /// <summary>通信状态</summary>
        public DeviceCommStatus commSts;
        /// <summary>通信质量</summary>
        public byte commQuality;
    }
}
