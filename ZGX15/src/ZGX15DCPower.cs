/*
 * Exposes a fixed set of status and measurement channels for the DC supply: ReadChannelInfo
 * describes them, and ReadData fills them by querying the device once per channel. The ChannelTag
 * enum gives both the channel index and the key into TagHandlerDict, which holds each channel's
 * query command and value type. ReadValue from the base class turns each reply into a double. When
 * the device reports shared three-phase output, the current channel holds the sum of three phase
 * currents.
 */
using MelviRix.Data.Core;
using MelviRix.DriverEx;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelviRix.Driver
{
    public partial class ZGX15DCPower : ZGX15Common, IDevDCPower
    {
        #region 公共方法

        /// <summary>
        /// 获取驱动基础信息。
        /// </summary>
        /// <param name="devTypes">支持的设备类型，如:“BD/BM/S35”、“BI8-USBCAN”、“IRDA35Pro”</param>
        /// <param name="portNos">软件自身监听的网络端口列表。</param>
        /// <param name="configUrl">配置页面的URL网页，如果为空的话将会尝试链接到内置配置页面。</param>
        /// <param name="id">驱动ID，当此ID大于32768时，得到的驱动数据将会被定义为扩展设备。</param>
        /// <returns>获取成功时返回true，否则返回false。</returns>
        public override bool GetDriverInfo(out string[] devTypes, out UInt16[] portNos, out string configUrl, out int id)
        {
            // Constants returned without contacting the device; configUrl keeps a {0} format
            // placeholder.
            devTypes = new[] {"PritaTia-ZGX15DC"};
            portNos = new ushort[] {1024};
            configUrl = @"http://{0}";
            id = 40066;
            return true;
        }

        /// <summary>
        /// 读取设备的所有通道信息。
        /// </summary>
        /// <param name="comm">当前驱动绑定的通信公共对象。如果需要读取数据，直接调用驱动类型接口的相关函数进行实现。</param>
        /// <param name="channels">返回的通道列表集合。</param>
        /// <returns>设备读取到的所有通道信息。</returns>
        public override bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            // One entry is added per ChannelTag value below ChannelCount, in enum order, so
            // channels[i] is the channel whose tag value is i; the indexing below relies on that.
            channels = new List<ChannelInfo>();
            //加载所有通道的基本信息。
            for (int i = 0; i < (Int32) ChannelTag.ChannelCount; ++i)
            {
                ChannelInfo info = new ChannelInfo
                {
                    no = i,
                    tagNo = ((ChannelTag) i).ToString(),
                    tagComment = ((ChannelTag) i).ToString(),
                    decimalPoint = 3,
                    min = 0.0,
                    max = 100,
                    unit = "",
                    type = (Int32) DataType.Real | (Int32) ChannelType.MonitorChannel,
                };
                channels.Add(info);
            }
            //单独给各个通道设置值。          
            channels[(int) ChannelTag.OutputSts].max = 2;
            channels[(int) ChannelTag.OutputSts].type = (Int32) DataType.Integer;
            channels[(int) ChannelTag.OutputSts].decimalPoint = 0;

            channels[(int) ChannelTag.PowerSts].max = 2;
            channels[(int) ChannelTag.PowerSts].type = (Int32) DataType.Integer;
            channels[(int) ChannelTag.PowerSts].decimalPoint = 0;

            channels[(int) ChannelTag.HasFault].max = 2;
            channels[(int) ChannelTag.HasFault].type = (Int32) DataType.Integer;
            channels[(int) ChannelTag.HasFault].decimalPoint = 0;

            channels[(int) ChannelTag.IsReady].max = 2;
            channels[(int) ChannelTag.IsReady].type = (Int32) DataType.Integer;
            channels[(int) ChannelTag.IsReady].decimalPoint = 0;

            // Measurement channels keep the real type from the defaults and get their own ranges,
            // precision and units.
            channels[(int) ChannelTag.MeasVDC].max = 600;
            channels[(int) ChannelTag.MeasVDC].decimalPoint = 2;
            channels[(int) ChannelTag.MeasVDC].unit = "V";

            channels[(int) ChannelTag.MeasIDC].max = 100;
            channels[(int) ChannelTag.MeasIDC].decimalPoint = 2;
            channels[(int) ChannelTag.MeasIDC].unit = "A";

            channels[(int) ChannelTag.MeasOutP].max = 100;
            channels[(int) ChannelTag.MeasOutP].decimalPoint = 3;
            channels[(int) ChannelTag.MeasOutP].unit = "kW";

            channels[(int) ChannelTag.MeasOutQ].max = 100;
            channels[(int) ChannelTag.MeasOutQ].decimalPoint = 3;
            channels[(int) ChannelTag.MeasOutQ].unit = "kVar";

            //将可写的通道添加可写标识。
            for (int i = 0; i < (Int32) ChannelTag.ChannelCount; ++i)
            {
                // In the current table every handler is built with canWrite false, so this loop
                // marks no channel writable. Making an entry in TagHandlerDict writable is enough
                // to set the flag.
                ChannelInfo info = channels[i];
                if (TagHandlerDict.TryGetValue((ChannelTag) i, out var handleInfo) && handleInfo.CanWrite)
                {
                    // ORs the write flag into the channel's existing type bits.
                    info.type = (Int32) (info.type | (Int64) ChannelType.WriteChannel);
                }
            }

            return true;
        }

        /// <summary>
        /// 读取设备的实时数据。
        /// </summary>
        /// <param name="comm"></param>
        /// <param name="dataTime">数据对应的测量时间</param>
        /// <param name="dataDict">返回的数据列表</param>
        /// <param name="configChanged">通道对应的设备配置被发生改变</param>
        /// <param name="sessionChanged">设备重启或者重连之后SessionID发生了变化</param>
        /// <returns>读取到的数据集合，Dictionary 的 Key 是通道的索引index值，Value 是通道的数据(是 List 集合，兼容大量数据)。</returns>
        public override bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict,
            out bool configChanged, out bool sessionChanged)
        {
            Boolean ret = false;
            // The timestamp is taken before any query, so it marks the start of the read cycle.
            dataTime = DateTime.Now;
            dataDict = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;

            ret = true;
            for (var i = 0; i < (Int32) ChannelTag.ChannelCount; ++i)
            {
                // Channels without a handler are skipped. The first failed read stops the loop,
                // and false is returned with the values read so far.
                if (TagHandlerDict.TryGetValue((ChannelTag) i, out var tagInfo))
                {
                    if (ReadValue(comm, tagInfo, out double val))
                    {
                        dataDict.Add(i, new List<double>() {val,});
                    }
                    else
                    {
                        ret = false;
                        break;
                    }
                }
            }

            // 处理三相共用情况下单相数据更新电流限制最大值对应的数据。
            if (ret && IsThreePhaseMultipled())
            {
                // This runs only when every channel read succeeded and the device reports shared
                // three-phase output. The phase B and C currents are read and added to the phase A
                // reading, e.g. 10 + 12 + 11 gives 33 for MeasIDC. The C read is skipped if B
                // fails, and either failure returns false.
                double tagVal2 = 0;
                double tagVal3 = 0;

                bool ret2 = ReadDoubleValue(comm, "MEAS:IDCB?", out tagVal2);
                bool ret3 = ret2 && ReadDoubleValue(comm, "MEAS:IDCC?", out tagVal3);
                if (ret2 && ret3)
                {
                    // Relies on MeasIDC having been added by the loop; its one-value list is
                    // replaced, not appended to.
                    dataDict[(int) ChannelTag.MeasIDC] = new List<double>()
                    {
                        dataDict[(int) ChannelTag.MeasIDC].First() + tagVal2 + tagVal3
                    };
                }
                else
                {
                    ret = false;
                }
            }

            return ret;
        }

        #endregion

        #region 公共属性

        #endregion

        #region 私有方法

        #endregion

        #region 字段属性

        /// <summary>
        /// Each entry gives the base query command, to which ReadValue appends '?', and says how to
        /// parse the reply. Every entry is a read-only Number or Bool tag with no string map.
        /// </summary>
        private readonly Dictionary<ChannelTag, TagHandleInfo<ChannelTag>> TagHandlerDict =
            new Dictionary<ChannelTag, TagHandleInfo<ChannelTag>>()
            {
                {ChannelTag.PowerSts, new TagHandleInfo<ChannelTag>(ChannelTag.PowerSts, TagValueType.Bool, null, false, "STAT:POWER")},
                {ChannelTag.OutputSts, new TagHandleInfo<ChannelTag>(ChannelTag.OutputSts, TagValueType.Bool, null, false, "STAT:OUTPUT")},
                {ChannelTag.HasFault, new TagHandleInfo<ChannelTag>(ChannelTag.HasFault, TagValueType.Bool, null, false, "STAT:FAULT")},
                {ChannelTag.IsReady, new TagHandleInfo<ChannelTag>(ChannelTag.IsReady, TagValueType.Bool, null, false, "STAT:READY")},
                {ChannelTag.MeasVDC, new TagHandleInfo<ChannelTag>(ChannelTag.MeasVDC, TagValueType.Number, null, false, "MEAS:VDCA")},
                {ChannelTag.MeasIDC, new TagHandleInfo<ChannelTag>(ChannelTag.MeasIDC, TagValueType.Number, null, false, "MEAS:IDCA")},
                {ChannelTag.MeasOutP, new TagHandleInfo<ChannelTag>(ChannelTag.MeasOutP, TagValueType.Number, null, false, "MEAS:OUTP")},
                {ChannelTag.MeasOutQ, new TagHandleInfo<ChannelTag>(ChannelTag.MeasOutQ, TagValueType.Number, null, false, "MEAS:OUTQ")},
            };

        /// <summary>
        /// 设备通道标签。
        /// </summary>
        private enum ChannelTag
        {
            /// <summary>
            /// These values also serve as channel indexes, so they must stay contiguous from 0.
            /// </summary>
            PowerSts = 0,
            OutputSts = 1,
            HasFault = 2,
            IsReady = 3,
            MeasVDC = 4,
            MeasIDC = 5,
            MeasOutP = 6,
            MeasOutQ = 7,
            /// <summary>
            /// Count sentinel, not a channel: loops stop before it, so a new tag goes before it and
            /// this value rises by one.
            /// </summary>
            ChannelCount = 8,
        }

        #endregion
    }
}
