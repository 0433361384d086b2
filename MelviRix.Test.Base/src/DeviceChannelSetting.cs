/*
 * Describes one device channel by its own ID, the ID of its device, a reference count and the
 * channel info, with -1 IDs and a null channel as defaults. IsConfigEqual compares two such
 * records first by the two IDs and then by the channel info.
 */
using MelviRix.Data.Core;

namespace MelviRix.Test.Base
{
    // -------------------------------------------------------------------------
    /// <summary>
    /// 描述设备中的每一个通道的状态
    /// </summary>
    public class DeviceChannelSetting
    {
        /// <summary>
        /// 获取或设置ID
        /// </summary>
        public long ID { get; set; }

        /// <summary>
        /// 获取或设置设备ID
        /// </summary>
        public long DevID { get; set; }

        /// <summary>
        /// 获取或设置总引用个数
        /// </summary>
        public int RefNum { get; set; }

        /// <summary>
        /// 获取或设置设备的通道信息
        /// </summary>
        public ChannelInfo Channel { get; set; }

        /// <summary>
        /// 创建测试通道对象
        /// </summary>
        public DeviceChannelSetting()
        {
            ID = -1;
            DevID = -1;
            RefNum = 0;
            Channel = null;
        }

        /// <summary>
        /// 判断两个通道对象的配置是否完全相同
        /// </summary>
        /// <param name="other"></param>
        /// <returns>true-完全相同，false-不完全相同</returns>
        public bool IsConfigEqual(DeviceChannelSetting other)
        {
            bool result = false;
            // A null argument leaves the result false.
            if (other != null)
            {
                // RefNum is not compared, so two records that differ only in reference count can
                // still be equal.
                result = (this.ID == other.ID && this.DevID == other.DevID);
                if (result)
                {
                    // If both channels are present, ChannelInfo.IsConfigEqual decides. If exactly
                    // one is present, the records are unequal. If both are null, the true result
                    // from the ID check stands.
                    if (this.Channel != null && other.Channel != null)
                    {
                        result = this.Channel.IsConfigEqual(other.Channel);
                    }
                    else if((this.Channel != null && other.Channel == null) || 
                            (this.Channel == null && other.Channel != null))
                    {
                        result = false;
                    }
                }
            }
            return result;
        }
    }
}
