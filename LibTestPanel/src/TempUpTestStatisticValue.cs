/*
 * Wraps one StatisticChannel for display and turns each statistic into text on every read, with no
 * caching. Missing values become "-": NaN, infinities, the extreme values of double, int or
 * DateTime, and arrays too short for the requested index. Numbers use the channel's own decimal
 * places. Ambient channels show "-" in the rise, regression, upper-limit and ambient-reading
 * columns. Bench and device names come from the lookup lists in the SystemData passed in, and its
 * time mode decides how steady-state times are shown.
 */
using CustomWindow;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using System;

namespace MelviRix.Test.Panel
{
    public class TempUpTestStatisticValue
    {
        /// <summary>
        /// Both fields are set once in the constructor and read by every property.
        /// </summary>
        private StatisticChannel channel;
        private SystemData sysData;

        public TempUpTestStatisticValue(StatisticChannel channel, SystemData sysData)
        {
            this.channel = channel;
            this.sysData = sysData;
        }

        public string GroupName {
            get { return channel.groupName; }
        }
        public int ChIndex {
            get { return channel.chIndex; }
        }
        public Boolean IsAmbientCh {
            get { return channel.isAmbientCh; }
        }
        /// <summary>
        /// Text form of IsAmbientCh using the localized yes word; the report generator writes its
        /// own mark instead.
        /// </summary>
        public string IsAmbientCh01 {
            get {
                if (channel.isAmbientCh) {
                    return Resource.IDS_Yes;
                } else {
                    return "";
                }
            }
        }
        public string BenchOrDevice
        {
            get { return GetBenchOrDeviceName(); }
        }
        public string TerminalOrChannel
        {
            get { return GetTerminalOrChannel(); }
        }
        public string Name
        {
            get { return channel.name; }
        }

        public string Unit {
            get { return channel.unit; }
        }

        /// <summary>
        /// Decided from the unit text alone.
        /// </summary>
        public Boolean IsTemperatureChannel
        {
            get { return ChannelHelper.IsTemperatureChannel(channel.unit); }
        }
        public string MaxTemper
        {
            get { return Convert(channel.maxTemper); }
        }
        public string MinTemper
        {
            get { return Convert(channel.minTemper); }
        }
        public string MaxTermperTime
        {
            get { return Convert(channel.maxTemperTime); }
        }
        public string MinTermperTime
        {
            get { return Convert(channel.minTemperTime); }
        }
        /// <summary>
        /// Up to three ambient readings are exposed per moment, at array positions 0 to 2; a
        /// shorter array or an ambient channel gives "-".
        /// </summary>
        public string StartAmbientTempers01
        {
            get { if (!channel.isAmbientCh) return GetAmbientTemper(channel.startAmbientTempers, 0);
                else return "-";
            }
        }
        public string StartAmbientTempers02
        {
            get { if (!channel.isAmbientCh) return GetAmbientTemper(channel.startAmbientTempers, 1);
                else return "-";
            }
        }
        public string StartAmbientTempers03
        {
            get { if (!channel.isAmbientCh) return GetAmbientTemper(channel.startAmbientTempers, 2);
                else return "-";
            }
        }
        /// <summary>
        /// Ambient readings taken at the time of this channel's maximum follow the same rules as
        /// the start readings.
        /// </summary>
        public string AmbientTempersOnMaxTemper01
        {
            get { if (!channel.isAmbientCh) return GetAmbientTemper(channel.AmbientTempersOnMaxTemper, 0);
                else return "-";
            }
        }
        public string AmbientTempersOnMaxTemper02
        {
            get { if (!channel.isAmbientCh) return GetAmbientTemper(channel.AmbientTempersOnMaxTemper, 1);
                else return "-";
            }
        }
        public string AmbientTempersOnMaxTemper03
        {
            get { if (!channel.isAmbientCh) return GetAmbientTemper(channel.AmbientTempersOnMaxTemper, 2);
                else return "-";
            }
        }
        public string StartTemper
        {
            get { return Convert(channel.startTemper); }
        }
        public string EndTemper
        {
            get { return Convert(channel.endTemper); }
        }
        /// <summary>
        /// Like the other rise, regression and upper-limit columns, this one shows "-" for ambient
        /// channels.
        /// </summary>
        public string MaxTemperRise
        {
            get { if (!channel.isAmbientCh) return Convert(channel.MaxTemperRise);
                else return "-";
            }
        }
        public string RegressionTemper
        {
            get { if (!channel.isAmbientCh) return Convert(channel.RegressionTemper);
                else return "-";
            }
        }
        public string RegressionTemper01
        {
            get { if (!channel.isAmbientCh) return Convert(channel.RegressionTemper01);
                else return "-";
            }
        }
        public string PeakToPeakTemper
        {
            get { if (!channel.isAmbientCh) return Convert(channel.PeakToPeakTemper);
                else return "-";
            }
        }
        public string UplimitTemper
        {
            get { if (!channel.isAmbientCh) return Convert(channel.UplimitTemper);
                else return "-";
            }
        }
        /// <summary>
        /// End ambient readings follow the same three-slot rule as the start readings.
        /// </summary>
        public string EndAmbientTempers01
        {
            get { if (!channel.isAmbientCh) return GetAmbientTemper(channel.endAmbientTempers, 0);
                else return "-";
            }
        }
        public string EndAmbientTempers02
        {
            get { if (!channel.isAmbientCh) return GetAmbientTemper(channel.endAmbientTempers, 1);
                else return "-";
            }
        }
        public string EndAmbientTempers03
        {
            get { if (!channel.isAmbientCh) return GetAmbientTemper(channel.endAmbientTempers, 2);
                else return "-";
            }
        }
        public string EndTemperRise
        {
            get { if (!channel.isAmbientCh) return Convert(channel.endTemperRise);
                else return "-";
            }
        }
        public string EndRegressionTemper
        {
            get { if (!channel.isAmbientCh) return Convert(channel.endRegressionTemper);
                else return "-";
            }
        }
        /// <summary>
        /// Exposes up to five steady-state readings, each with an optional time suffix; see
        /// GetSteadyStateTemper.
        /// </summary>
        public string SteadyStateTemper01
        {
            get { return GetSteadyStateTemper(channel.SteadyStateTempers, channel.SteadyStateHours, channel.SteadyStateTimes, 0); }
        }
        public string SteadyStateTemper02
        {
            get { return GetSteadyStateTemper(channel.SteadyStateTempers, channel.SteadyStateHours, channel.SteadyStateTimes, 1); }
        }
        public string SteadyStateTemper03
        {
            get { return GetSteadyStateTemper(channel.SteadyStateTempers, channel.SteadyStateHours, channel.SteadyStateTimes, 2); }
        }
        public string SteadyStateTemper04
        {
            get { return GetSteadyStateTemper(channel.SteadyStateTempers, channel.SteadyStateHours, channel.SteadyStateTimes, 3); }
        }
        public string SteadyStateTemper05
        {
            get { return GetSteadyStateTemper(channel.SteadyStateTempers, channel.SteadyStateHours, channel.SteadyStateTimes, 4); }
        }

        /// <summary>
        /// DateTime.MinValue and MaxValue mark a missing time; other values use the current
        /// culture's default date and time format.
        /// </summary>
        private string Convert(DateTime time)
        {
            if (time == DateTime.MinValue || time == DateTime.MaxValue) {
                return "-";
            } else {
                return time.ToString();
            }
        }

        /// <summary>
        /// Public so the report generator can format group extremes with this channel's decimals;
        /// e.g. with deciPos 1 the format is "F1", so 23.456 gives "23.5" and double.MaxValue gives
        /// "-".
        /// </summary>
        public string Convert(double value)
        {
            if (Double.IsNaN(value) || Double.IsNegativeInfinity(value) || Double.IsPositiveInfinity(value) || value == double.MinValue || value == double.MaxValue) {
                return "-";
            } else {
                return value.ToString(String.Format("F{0}", channel.deciPos));
            }
        }

        /// <summary>
        /// Int32 extremes are treated as missing.
        /// </summary>
        private string Convert(int value)
        {
            if (value == Int32.MinValue || value == Int32.MaxValue) {
                return "-";
            } else {
                return value.ToString();
            }
        }

        /// <summary>
        /// An index beyond the array length yields "-" instead of an exception, so arrays shorter
        /// than three entries are accepted.
        /// </summary>
        private string GetAmbientTemper(double[] ambientTemper, int index)
        {
            string str = "";
            if (ambientTemper.Length > index) {
                if (Double.IsNaN(ambientTemper[index]) || Double.IsNegativeInfinity(ambientTemper[index])
                    || Double.IsPositiveInfinity(ambientTemper[index]) || ambientTemper[index] == double.MinValue || ambientTemper[index] == double.MaxValue) {
                    str = "-";
                } else {
                    str = ambientTemper[index].ToString(String.Format("F{0}", channel.deciPos));
                }
            } else {
                str = "-";
            }
            return str;
        }

        /// <summary>
        /// Returns the value and a time joined by "|", e.g. "65.3|1.50" in elapsed-time mode (hours
        /// with two decimals) or "65.3|14:05:30" otherwise. The suffix is dropped when the hours or
        /// times array is shorter than the index, and a missing temperature gives a bare "-".
        /// </summary>
        private string GetSteadyStateTemper(double[] steadyStateTempers, double[] steadyStateHours, DateTime[] steadyStateTimes, int index)
        {
            string str = "";

            if (steadyStateTempers.Length > index) {
                if (Double.IsNaN(steadyStateTempers[index]) || Double.IsNegativeInfinity(steadyStateTempers[index]) || Double.IsPositiveInfinity(steadyStateTempers[index])
                    || steadyStateTempers[index] == double.MinValue || steadyStateTempers[index] == double.MaxValue) {
                    str = "-";
                } else {
                    str = steadyStateTempers[index].ToString(String.Format("F{0}", channel.deciPos));
                    if (this.sysData.timeMode == TrendTimeMode.ElapsedTimeMode) {
                        if (index < steadyStateHours.Length) {
                            str += "|";
                            str += steadyStateHours[index].ToString("F2");
                        }
                    } else {
                        if (index < steadyStateTimes.Length) {
                            str += "|";
                            str += steadyStateTimes[index].ToString("HH:mm:ss");
                        }
                    }
                }
            } else {
                str = "-";
            }
            return str;
        }

        /// <summary>
        /// Only device and bench channels get a name, looked up by ID in the sysData lists; any
        /// other kind gives an empty string.
        /// </summary>
        private string GetBenchOrDeviceName()
        {
            string str = "";
            // 裝置名稱
            if (channel.kind == ChannelKind.Devcie) {
                str = DataConvertor.GetName(sysData.deviceList, (int)channel.devID);
            }
            // Benchmark名稱
            if (channel.kind == ChannelKind.Bench) {
                str = DataConvertor.GetName(sysData.benchList, (int)channel.benchID);
            }
            return str;
        }

        /// <summary>
        /// Devices get a label built from the channel number, benches use the stored terminal name,
        /// and any other kind gets an empty string.
        /// </summary>
        private string GetTerminalOrChannel()
        {
            string str = "";
            // 裝置通道
            if (channel.kind == ChannelKind.Devcie) {
                str = ChannelLabelMaker.MakeDevChannelLabel((uint)channel.devChNo);
            }
            // Benchmark端子
            if (channel.kind == ChannelKind.Bench) {
                str = channel.terminalName;
            }
            return str;
        }

    }


}
