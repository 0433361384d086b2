using System;
using System.Collections.Generic;
using System.Linq;

namespace MelviRix.Data.Core
{
    /// <summary>
    /// 데이터 값 포매팅 델리게이트
    /// </summary>
    /// <param name="value">값</param>
    /// <param name="status">"값의 상태(정상, 과대, 과소, 에러)</param>
    /// <param name="deciPos">소수점 이하 자리수</param>
    /// <param name="unit">단위</param>
    /// <param name="newValue">포매팅된 값</param>
    /// <param name="preUnit">값 앞에 붙는 유닛</param>
    public delegate void Formater(double value, DataStatus status, int deciPos, string unit, out string newValue, out string preUnit);

    /// <summary>
    /// 데이터 프로바이더 익스텐션
    /// </summary>
    public class DataHelper
    {
        /// <summary>
        /// DataProvider에서 사용하며 DPM에 저장시 군별 파형 개수
        /// </summary>
        public static int NUM_WavePerGroup = 50;

        /// <summary>
        /// NumTrip of DPM (4)
        /// </summary>
        public const int NUM_Trip = 4;

        /// <summary>
        /// NumGroup of DPM (50)
        /// </summary>
        public const int NUM_Group = 50;
        /// <summary>
        /// NoData flag masking value
        /// </summary>
        public const UInt16 MASK_NoData = 0x8000;

        /// <summary>
        /// Data Status Value masking value
        /// </summary>
        public const UInt16 MASK_DataStatus = 0x0F00;

        /// <summary>
        /// 값의 포맷
        /// </summary>
        public static Formater ValueFormater
        {
            // When set, it replaces the built-in SI-prefix formatting in both ConvertValueToString
            // overloads. It is static, so it affects the whole process.
            get;
            set;
        }

        /// <summary>
        /// 계측값의 포맷
        /// </summary>
        public static Formater MeasValueFormater
        {
            get;
            set;
        }

        /// <summary>
        /// 데이터 값과 상태를 double형의 실수로 가져온다.
        /// </summary>
        /// <param name="value">값</param>
        /// <param name="status">상태</param>
        /// <returns>상태에 따른 실수 값</returns>
        public static double GetRealValue(double value, DataStatus status)
        {
            double retValue = 0;
            if (status == DataStatus.STATUS_Normal)
            {
                retValue = value;
            }
            else if (status == DataStatus.STATUS_PlusOver)
            {
                retValue = Double.PositiveInfinity;
            }
            else if (status == DataStatus.STATUS_MinusOver)
            {
                retValue = Double.NegativeInfinity;
            }
            else
            {
                retValue = Double.NaN;
            }
            return retValue;
        }

        /// <summary>
        /// 값과 상태를 유닛을 고려한 문자열로 변경
        /// </summary>
        /// <param name="value">값</param>
        /// <param name="status">상태</param>
        /// <param name="deciPos">소수점 이하 자리 수</param>
        /// <param name="unit">유닛</param>
        /// <param name="exponent">10의 지수로 표현할 지</param>
        /// <returns>변경된 문자열</returns>
        public static string FormatData(double value, DataStatus status, int deciPos, string unit, bool exponent = false)
        {
            string ret;
            if (status == DataStatus.STATUS_Normal)
            {
                if (deciPos < 0)
                {
                    deciPos = 0;
                }
                // F gives fixed decimals and E gives scientific notation; a negative deciPos is
                // clamped to 0. Culture follows the current thread.
                string format = exponent == false ? string.Format("F{0}", deciPos) : string.Format("E{0}", deciPos);
                ret = value.ToString(format) + unit;
            }
            else
            {
                // Any non-normal status shows its label, and the unit is dropped.
                ret = DataStatusHelper.GetStatusLabel(status);
            }
            return ret;
        }

        /// <summary>
        /// Convert a double value in to appropriate format.
        /// (e.g. 1.001E+06 -> 1.001, M)
        /// </summary>
        /// <param name="value">Double value</param>
        /// <param name="status">Value status</param>
        /// <param name="deciPos">Decimal point position</param>
        /// <param name="unit">Unit</param>
        /// <param name="newValue">Formated value string</param>
        /// <param name="preUnit">Value unit</param>
        public static void ConvertValueToString(double value, DataStatus status, int deciPos, string unit, out string newValue, out string preUnit)
        {
            if (ValueFormater != null)
            {
                ValueFormater(value, status, deciPos, unit, out newValue, out preUnit);
            }
            else
            {
                DataHelper.ConvertDoubleToString(value, status, deciPos, unit, out newValue, out preUnit);
            }
        }

        /// <summary>
        /// 데이터 값을 출력 포맷에 맞게 소수자리로 변환하여 문자열로 리턴
        /// </summary>
        /// <param name="value">데이터 값</param>
        /// <param name="status">상태</param>
        /// <param name="deciPos">소수자리</param>
        /// <param name="unit">단위</param>
        /// <param name="formatType">포맷 타입(0: Value / 1: Value+PreUnit / 그 외: Value+PreUnit+Unit)</param>
        /// <returns>문자열</returns>
        public static string ConvertValueToString(double value, DataStatus status, int deciPos, string unit, int formatType)
        {
            string str = "";
            string val;
            string preUnit;
            if (ValueFormater != null)
            {
                ValueFormater(value, status, deciPos, unit, out val, out preUnit);
            }
            else
            {
                DataHelper.ConvertDoubleToString(value, status, deciPos, unit, out val, out preUnit);
            }

            if (formatType == 0)
            {
                str = val;
            }
            else if (formatType == 1)
            {
                str = val + preUnit;
            }
            else
            {
                str = val + preUnit + unit;
            }

            return str;
        }

        /// <summary>
        /// 프로바이더의 마지막 측정데이터의 시간을 가져옴.
        /// (마지막 데이터의 시간을 알 수 없으나 마지막 측정 번호의 시간을 DateNo로 가져와서 데이터방식의 1개 차이를 두어 리턴)
        /// </summary>
        /// <param name="provider">프로바이더</param>
        /// <returns>시간</returns>
        public static DateTime GetProviderLastDataTime(IDataProvider provider)
        {
            DateTime ret = DateTime.MinValue;

            if (provider.DataNum > 0)
            {
                // Time of sample DataNum-1, e.g. with 10 samples at a 0.5 s interval it is
                // OriginTime + 4.5 s. This assumes sample numbering starts at OriginTime with no
                // gaps. With no data it returns MinValue.
                ret = provider.OriginTime.AddSeconds(provider.Interval * (provider.DataNum - 1));
            }

            return ret;
        }

        /// <summary>
        /// 지정한 데이터 번호로 측정 시간을 가져온다.
        /// </summary>
        /// <param name="provider">프로바이더</param>
        /// <param name="dataNo">측정 번호</param>
        /// <returns>측정 시간</returns>
        public static DateTime GetProviderDataTime(IDataProvider provider, long dataNo)
        {
            // Linear in dataNo, with no range check: numbers before OriginNo give earlier times.
            return provider.OriginTime.AddSeconds(provider.Interval * (dataNo - provider.OriginNo));
        }

        /// <summary>
        /// 프로바이더들 전체에 대한 측정 시간 범위를 구한다. 프로바이더가 하나도 없을 경우 시작시간 역전.
        /// </summary>
        /// <param name="providers">프로바이더 리스트</param>
        /// <param name="startTime">시작시간</param>
        /// <param name="endTime">종료시간</param>
        public static void GetProviderTimeRange(List<IDataProvider> providers, out DateTime startTime, out DateTime endTime)
        {
            // With an empty list startTime stays MaxValue and endTime stays MinValue, so the start
            // lies after the end.
            startTime = DateTime.MaxValue;
            endTime = DateTime.MinValue;

            for (int i = 0; i < providers.Count; i++)
            {
                IDataProvider provider = providers[i];
                if (provider.OriginTime < startTime)
                {
                    startTime = provider.OriginTime;
                }

                var endT = DataHelper.GetProviderLastDataTime(provider);
                if (endT > endTime)
                {
                    endTime = endT;
                }
            }
        }

        /// <summary>
        /// 측정의 끝시간을 조회
        /// </summary>
        /// <param name="provider">데이터 프로바이더</param>
        /// <returns>측정 끝시간</returns>
        public static DateTime GetProviderNextDataTime(IDataProvider provider)
        {
            DateTime ret = DateTime.MinValue;

            // One interval past the last sample, e.g. 10 samples at 0.5 s give OriginTime + 5 s.
            // With no data it equals OriginTime.
            ret = provider.OriginTime.AddSeconds(provider.Interval * provider.DataNum);

            return ret;
        }

        /// <summary>
        /// 입력한 모니터 그룹 번호에 해당하는 프로바이더를 가져옴
        /// </summary>
        /// <param name="providers">프로바이더</param>
        /// <param name="monitorGroupNo">모니터 그룹 번호</param>
        /// <returns>해당하는 프로바이더</returns>
        public static IDataProvider GetProvider(List<IDataProvider> providers, int monitorGroupNo)
        {
            IDataProvider provider = null;
            // Group numbers are 1-based positions in the list; out-of-range numbers return null.
            if (monitorGroupNo > 0 && monitorGroupNo <= providers.Count)
            {
                provider = providers[monitorGroupNo - 1];
            }
            return provider;
        }

        /// <summary>
        /// 현재 검색중인 프로바이더에 해당하는 모니터 그룹 번호를 1부터 시작하여 가져온다
        /// </summary>
        /// <param name="providers">프로바이더 리스트</param>
        /// <param name="tag">태그</param>
        /// <returns>모니터 그룹 번호</returns>
        public static int CalcTagMonitorGroupNo(List<IDataProvider> providers, TagInfo tag)
        {
            // Defaults to group 1 even when no provider holds the tag. Matching uses reference
            // equality of TagInfo.
            int no = 1;

            for (int i = 0; i < providers.Count; i++)
            {
                // 리스트에서 해당 프로바이더가 있는지 확인
                if (providers[i].Tags.Where(t => t == tag).Count() > 0)
                {
                    // 모니터 그룹 번호 설정하여 알림.
                    no = i + 1;
                    break;
                }
            }

            return no;
        }

        public static TagInfo GetProviderTag(IDataProvider provider, long logicalChNo, string tagID)
        {
            TagInfo tag = null;

            for (int i = 0; i < provider.TagNum && tag == null; i++)
            {
                // A non-negative channel number takes precedence. The tag ID is used only when the
                // channel number is negative and the ID is not empty.
                if ((logicalChNo >= 0 && provider.Tags[i].channelInfo.no == logicalChNo) || (logicalChNo < 0 && !String.IsNullOrEmpty(tagID) && provider.Tags[i].tagNo == tagID))
                {
                    tag = provider.Tags[i];
                    break;
                }
            }

            return tag;
        }

        public static TagInfo GetProviderTag(List<IDataProvider> providers, int monitorGroupNo, long logicalChNo, string tagID)
        {
            TagInfo tag = null;

            IDataProvider provider = DataHelper.GetProvider(providers, monitorGroupNo);

            if (provider != null)
            {
                for (int i = 0; i < provider.TagNum && tag == null; i++)
                {
                    if ((logicalChNo >= 0 && provider.Tags[i].channelInfo.no == logicalChNo) || (logicalChNo < 0 && !String.IsNullOrEmpty(tagID) && provider.Tags[i].tagNo == tagID))
                    {
                        tag = provider.Tags[i];
                        break;
                    }
                }
            }

            return tag;
        }

        public static TagInfo GetProviderTag(List<IDataProvider> providers, long logicalChNo, string tagID)
        {
            TagInfo tag = null;

            for (int i = 0; i < providers.Count && tag == null; i++)
            {
                // The first provider in list order holding a match wins.
                tag = GetProviderTag(providers[i], logicalChNo, tagID);
            }

            return tag;
        }

        /// <summary>
        /// 프로바이더에서 주어진 논리ch번호에 대한 IChannel을 가져온다
        /// </summary>
        /// <param name="provider">프로바이더</param>
        /// <param name="logicalChNo">논리 ch 번호</param>
        /// <param name="tagID">Tag ID</param>
        /// <returns>ch 번호 채널</returns>
        public static IChannel GetProviderChannel(IDataProvider provider, long logicalChNo, string tagID)
        {
            IChannel channel = null;

            for (int i = 0; i < provider.TagNum && channel == null; i++)
            {
                if ((logicalChNo >= 0 && provider.Tags[i].channelInfo.no == logicalChNo) || (logicalChNo < 0 && !String.IsNullOrEmpty(tagID) && provider.Tags[i].tagNo == tagID))
                {
                    channel = provider.GetChannel(i);
                    break;
                }
            }

            return channel;
        }

        /// <summary>
        /// 프로바이더에서 주어진 논리ch번호에 대한 IChannel을 가져온다
        /// </summary>
        /// <param name="providers">프로바이더</param>
        /// <param name="monitorGroupNo">모니터 그룹 번호</param>
        /// <param name="logicalChNo">논리 ch 번호</param>
        /// <param name="tagID">Tag ID</param>
        /// <returns>ch 번호 채널</returns>
        public static IChannel GetProviderChannel(List<IDataProvider> providers, int monitorGroupNo, long logicalChNo, string tagID)
        {
            IChannel channel = null;

            IDataProvider provider = DataHelper.GetProvider(providers, monitorGroupNo);

            if (provider != null)
            {
                for (int i = 0; i < provider.TagNum && channel == null; i++)
                {
                    if ((logicalChNo >= 0 && provider.Tags[i].channelInfo.no == logicalChNo) || (logicalChNo < 0 && !String.IsNullOrEmpty(tagID) && provider.Tags[i].tagNo == tagID))
                    {
                        channel = provider.GetChannel(i);
                        break;
                    }
                }
            }

            return channel;
        }

        /// <summary>
        /// The channel of the given logical channel number (or tag ID) among the channels, as GetProviderChannel matches.
        /// </summary>
        public static IChannel GetChannel(IChannel[] channels, long logicalChNo, string tagID)
        {
            return Array.Find(channels, ch => ch != null && FindTag(new List<TagInfo> { ch.GetTagInfo() }, logicalChNo, tagID) != null);
        }

        /// <summary>
        /// 리스트에서 주어진 ch번호와 Tag ID에 대한 태그를 찾는다
        /// </summary>
        /// <param name="tags">태그 리스트</param>
        /// <param name="chNo">논리 ch 번호</param>
        /// <param name="tagID">Tag ID</param>
        /// <returns>태그</returns>
        public static TagInfo FindTag(List<TagInfo> tags, long chNo, string tagID)
        {
            return tags.Find(item => (chNo >= 0 && item.channelInfo.no == chNo) || (chNo < 0 && !String.IsNullOrEmpty(tagID) && item.tagNo == tagID));
        }

        /// <summary>
        /// 해당 시간에 가장 가까운 이벤트 번호를 반환(이하)
        /// </summary>
        /// <param name="provider">프로바이더</param>
        /// <param name="time">시간</param>
        /// <returns>데이터 번호</returns>
        public static long GetEqualOrLessDataNo(IDataProvider provider, DateTime time)
        {
            // Floor gives the sample at or before time, e.g. 2.7 intervals after origin gives
            // OriginNo+2. The result is clamped to OriginNo..NextNo-1. A zero Interval gives
            // infinity or NaN before the long cast.
            long diff = (long)Math.Floor((time - provider.OriginTime).TotalSeconds / provider.Interval);
            long result = diff + provider.OriginNo;

            if (result < provider.OriginNo)
            {
                result = provider.OriginNo;
            }
            // With no samples NextNo-1 is below OriginNo, and this clamp wins.
            if (result > provider.NextNo - 1)
            {
                result = provider.NextNo - 1;
            }
            return result;
        }

        /// <summary>
        /// 해당 시간에 가장 가까운 이벤트 번호를 반환(이상)
        /// </summary>
        /// <param name="provider">프로바이더</param>
        /// <param name="time">시간</param>
        /// <returns>데이터 번호</returns>
        public static long GetEqualOrBigDataNo(IDataProvider provider, DateTime time)
        {
            // Ceiling rounds up to the next sample. There is no upper clamp, so times past the end
            // give numbers at or beyond NextNo.
            long diff = (long)Math.Ceiling((time - provider.OriginTime).TotalSeconds / provider.Interval);
            long result = diff + provider.OriginNo;

            if (result < provider.OriginNo)
            {
                result = provider.OriginNo;
            }

            return result;
        }



        /// <summary>
        /// line01 holds the scaled number and line02 holds the SI prefix, or the unit itself for
        /// unitless, %, or s. Values are scaled so that 1.5e6 with F2 becomes "1.50" and "M".
        /// </summary>
        private static void ConvertDoubleToString(double value, DataStatus status, int deciPos, string unit, out string line01, out string line02)
        {
            line01 = "";
            line02 = "";

            if (status == DataStatus.STATUS_Normal)
            {
                string format = string.Format("F{0}", deciPos);

                double doubleAbsValue = Math.Abs(value);
                if (!Double.IsNaN(value))
                {
                    // No prefix is applied here, since "k%" or "ms" would read as a different
                    // quantity.
                    if ((string.IsNullOrEmpty(unit)) || (unit == "%") || (unit == "s"))
                    {
                        line01 = string.Format("{0}", value.ToString(format));
                        line02 = unit;
                    }
                    else
                    {
                        if (doubleAbsValue >= 1e+9)
                        {
                            line01 = string.Format("{0}", (value / 1e+9).ToString(format));
                            line02 = "G";
                        }
                        else if (doubleAbsValue >= 1e+6)
                        {
                            line01 = string.Format("{0}", (value / 1e+6).ToString(format));
                            line02 = "M";
                        }
                        else if (doubleAbsValue >= 1e+3)
                        {
                            line01 = string.Format("{0}", (value / 1e+3).ToString(format));
                            line02 = "k";
                        }
                        else if (doubleAbsValue >= 1e-1)
                        {
                            line01 = string.Format("{0}", value.ToString(format));
                            line02 = "";
                        }
                        else if (doubleAbsValue >= 1e-4)
                        {
                            line01 = string.Format("{0}", (value * 1e+3).ToString(format));
                            line02 = "m";
                        }
                        else if (doubleAbsValue >= 1e-7)
                        {
                            line01 = string.Format("{0}", (value * 1e+6).ToString(format));
                            line02 = "μ";
                        }
                        else if (doubleAbsValue >= 1e-10)
                        {
                            line01 = string.Format("{0}", (value * 1e+9).ToString(format));
                            line02 = "n";
                        }
                        else
                        {
                            line01 = string.Format("{0}", value.ToString(format));
                        }
                    }
                }
                else
                {
                    line01 = string.Format("{0}", "***");   // 값이 숫자가 아닌 경우
                }
            }
            else
            {
                line01 = DataStatusHelper.GetStatusLabel(status);   // status 값
            }
        }
    }
}
