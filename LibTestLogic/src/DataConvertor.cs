/*
 * Converts between doubles and the strings used for display and reports, and looks up a name by
 * its value. DoubleToString and StringToDouble form a pair: double.MinValue and double.MaxValue
 * are written as "-OVER" and "+OVER" and read back as the same extremes. NaN and infinities become
 * an empty string, which reads back as NaN. The report helpers reformat numeric text to a fixed
 * number of decimals or replace empty text with a resource label. MeasureDataToString shows the
 * status label instead of the number unless the status is valid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Test.Base;

namespace MelviRix.Test.Logic
{
    /// <summary>
    /// 各种格式转换
    /// </summary>
    public class DataConvertor
    {
        /// <summary>
        /// 数值转字符串
        /// </summary>
        /// <param name="value">数值型</param>
        /// <param name="deciPos">小数点位数</param>
        /// <returns>字符串表示</returns>
        public static string DoubleToString(double value, int deciPos = 2)
        {
            string strValue = "";
            // The "F" format gives a fixed count of decimals with rounding, so deciPos 2 turns
            // 3.14159 into "3.14". The current culture decides the decimal separator.
            string strFormat = "F" + Convert.ToString(deciPos);

            // NaN and both infinities give an empty string. StringToDouble turns that back into
            // NaN, so an infinity does not survive a round trip.
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                strValue = "";
            }
            else if (value == double.MinValue)
            {
                strValue = "-OVER";
            }
            else if (value == double.MaxValue)
            {
                strValue = "+OVER";
            }
            else
            {
                strValue = value.ToString(strFormat);
            }

            return strValue;
        }

        /// <summary>
        /// 字符串转数值
        /// </summary>
        /// <param name="strValue"></param>
        /// <returns></returns>
        public static double StringToDouble(string strValue)
        {
            double value;

            // The two sentinel strings are checked before parsing. Any other text that TryParse
            // rejects, including an empty string or null, yields NaN.
            if (strValue == "-OVER")
            {
                value = double.MinValue;
            }
            else if (strValue == "+OVER")
            {
                value = double.MaxValue;
            }
            else if (!double.TryParse(strValue, out value))
            {
                value = double.NaN;
            }

            return value;
        }

        /// <summary>
        /// 格式化用于报表显示的数据
        /// </summary>
        /// <param name="strValue">待格式化字符串</param>
        /// <param name="deciPos">小数位</param>
        /// <returns>格式化后的字符串
        /// </returns>
        public static string FormatValueForReport(string strValue, Int16 deciPos = 2)
        {
            string result = strValue;
            double dataItem;
            string strFormat = "F" + Convert.ToString(deciPos);

            // Text that does not parse is returned unchanged, so "N/A" stays "N/A". Text that does
            // parse is rewritten, so "1.23456" with deciPos 2 becomes "1.23".
            if (!double.TryParse(strValue, out dataItem))
            {
                dataItem = double.NaN;
            }

            if (!double.IsNaN(dataItem))
            {
                result = dataItem.ToString(strFormat);
            }

            return result;
        }

        /// <summary>
        /// 唯一化报表的字符串数据
        /// </summary>
        /// <param name="strValue">待格式化字符串</param>
        /// <returns>格式化后的字符串</returns>
        public static string FormatStringForReport(string strValue)
        {
            // Only empty text is replaced by the no-data resource string. A null argument throws
            // here because Length is read directly.
            if (strValue.Length <= 0)
            {
                return Resource.IDS_NoData;
            }
            else
            {
                return strValue;
            }
        }

        /// <summary>
        /// 测量数据转字符串
        /// </summary>
        /// <param name="data">数值</param>
        /// <param name="deciPos">小数位</param>
        /// <returns>字符串表示</returns>
        public static string MeasureDataToString(double data, DataStatus sts, int deciPos = 3)
        {
            string strData = string.Empty;
            string strFormat = "F" + Convert.ToString(deciPos);

            // Only a valid status shows the number, with three decimals by default. Any other
            // status shows its label, and data is ignored.
            if (sts == DataStatus.DATA_STS_VALID)
            {
                strData = data.ToString(strFormat);
            }
            else
            {
                strData = sts.GetStatusLabel();
            }

            return strData;
        }

        /// <summary>
        /// 根据给定的value，从容器items中获取Name
        /// </summary>
        /// <param name="items">指定获取Name的容器</param>
        /// <param name="value">查询量</param>
        /// <returns>与查询量对应的Name</returns>
        static public string GetName(List<NameValueItem> items, int value)
        {
            // SingleOrDefault returns null when no item matches, which gives an empty name. It
            // throws InvalidOperationException when more than one item has the value.
            NameValueItem item = items.Where(d => d.Value == value).SingleOrDefault();
            if (item == null)
                return "";
            return item.Name;
        }
    }
}
