using System;
using System.Linq;

namespace MelviRix.Test.Logic
{
    /// <summary>
    /// 统计通道构造体定义
    /// </summary>
    public struct StatisticChannel
    {
        /// <summary>
        /// 统计组名
        /// </summary>
        public string groupName;
        /// <summary>
        /// 通道号
        /// </summary>
        public int chIndex;
        /// <summary>
        /// 小数点位数
        /// </summary>
        public int deciPos;
        /// <summary>
        /// 通道类型
        /// </summary>
        public ChannelKind kind;
        /// <summary>
        /// 是否环境温度
        /// </summary>
        public bool isAmbientCh;
        /// <summary>
        /// 操作台ID
        /// </summary>
        public long benchID;
        /// <summary>
        /// 终端名
        /// </summary>
        public string terminalName;
        /// <summary>
        /// 设备ID
        /// </summary>
        public long devID;
        /// <summary>
        /// 设备通道号
        /// </summary>
        public long devChNo;
        /// <summary>
        /// 名称
        /// </summary>
        public String name;

        /// <summary>
        /// 最大值
        /// </summary>
        public Double maxTemper;
        /// <summary>
        /// 最小值
        /// </summary>
        public Double minTemper;
        /// <summary>
        /// 最大值时间
        /// </summary>
        public DateTime maxTemperTime;
        /// <summary>
        /// 最小值时间
        /// </summary>
        public DateTime minTemperTime;
        /// <summary>
        /// 初始时的对环境差配列
        /// </summary>
        public Double[] startAmbientTempers;
        /// <summary>
        /// 极值时的对环境差配列
        /// </summary>
        public Double[] AmbientTempersOnMaxTemper;
        /// <summary>
        /// 终了时的对环境差配列
        /// </summary>
        public Double[] endAmbientTempers;
        /// <summary>
        /// 初始值
        /// </summary>
        public Double startTemper;
        /// <summary>
        /// 终了值
        /// </summary>
        public Double endTemper;
        /// <summary>
        /// 是否使用基准值
        /// </summary>
        public bool useBaseTemper;
        /// <summary>
        /// 基准值
        /// </summary>
        public Double baseTemper;
        /// <summary>
        /// 单位
        /// </summary>
        public String unit;
        /// <summary>
        /// 温升上限
        /// </summary>
        public Double UplimitTemper;
        /// <summary>
        /// 稳定值
        /// </summary>
        public Double[] SteadyStateTempers;
        /// <summary>
        /// 稳定时间
        /// </summary>
        public Double[] SteadyStateHours;
        /// <summary>
        /// 稳定时间
        /// </summary>
        public DateTime[] SteadyStateTimes;

        /// <summary> 温度差值 </summary>
        public Double MaxTemperRise
        {
            // Both operands are rounded to deciPos before subtracting. Example: deciPos 1,
            // maxTemper 85.26 and ambient mean 24.94 give 85.3 - 24.9 = 60.4. An empty
            // AmbientTempersOnMaxTemper makes the result NaN.
            get
            {
                return Round(maxTemper) - Round(GetAverage(AmbientTempersOnMaxTemper));
            }
        }
        /// <summary> 回归温度值 </summary>
        public Double RegressionTemper
        {
            get
            {
                // NaN means no base value applies; callers test it with Double.IsNaN.
                Double value = Double.NaN;

                if (useBaseTemper)
                {
                    value = MaxTemperRise + baseTemper;
                }

                return value;
            }
        }
        /// <summary> 回归温度值01 </summary>
        public int RegressionTemper01
        {
            get
            {
                // int.MinValue marks "no value" when RegressionTemper is NaN.
                int value = int.MinValue;

                if (!Double.IsNaN(RegressionTemper))
                {
                    // Adding 0.5 and truncating rounds halves upward for non-negative values, e.g.
                    // 60.5 gives 61 and 60.4 gives 60.
                    value = (int)(RegressionTemper + 0.5f); // 四舍五入
                }

                return value;
            }
        }
        /// <summary> (最大值 - 最小值) </summary>
        public Double PeakToPeakTemper
        {
            get
            {
                // Each extreme is rounded to deciPos first, so the span matches the displayed
                // values. Example: 85.26 and 79.94 at deciPos 1 give 85.3 - 79.9 = 5.4.
                return Round(maxTemper) - Round(minTemper);
            }
        }
        /// <summary> (终了值 - 对环境温差平均值) </summary>
        public Double endTemperRise
        {
            get
            {
                // Same rule as MaxTemperRise, using the end value and the end ambient samples; an
                // empty array yields NaN.
                return Round(endTemper) - Round(GetAverage(endAmbientTempers));
            }
        }
        /// <summary> 回归温度值 </summary>
        public Double endRegressionTemper
        {
            get
            {
                Double value = Double.NaN;

                if (useBaseTemper)
                {
                    value = endTemperRise + baseTemper;
                }

                return value;
            }
        }
        #region 私有方法
        /// <summary>
        /// A null array throws; an empty one returns NaN, which then propagates through every
        /// difference built on it.
        /// </summary>
        private Double GetAverage(Double[] values)
        {
            int length = values.Length;
            Double result = 0.0;

            if (length == 0)
            {
                result = Double.NaN;
            }
            else
            {
                result = values.Sum() / length;
            }

            return result;
        }

        private Double Round(Double value)
        {
            // Math.Round with digits rounds midpoints to even, and deciPos must be within 0..15 or
            // it throws ArgumentOutOfRangeException.
            return System.Math.Round(value, deciPos);
        }
        #endregion
    }
}
