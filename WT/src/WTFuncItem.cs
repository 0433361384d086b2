/*
 * Holds one measurement function parsed from a comma-separated settings line. Fields 0 to 3 give
 * index, unit, minimum and maximum, and fields 8 to 10 give function, module and order. Fields 4
 * to 7 are not read. From the last three fields it builds the Command text.
 */
using MelviRix.Data.Core;
using MelviRix.Log;
using System;
using System.Globalization;

namespace MelviRix.Driver
{
    public class WTFuncItem //WT支持的一项功能
    {
        #region public members
        /// <summary>
        /// 编号（必须为int)
        /// </summary>
        public int Index { get; set; }
        /// <summary>
        /// 功能名
        /// </summary>
        public string Func { get; set; }
        /// <summary>
        /// 模块名
        /// </summary>
        public string Module { get; set; }
        /// <summary>
        /// 顺序
        /// </summary>
        public string Order { get; set; }
        /// <summary>
        /// 单位
        /// </summary>
        public string Unit { get; set; }
        /// <summary>
        /// 指令
        /// </summary>
        public string Command { get; set; }
        /// <summary>
        /// 最小值
        /// </summary>
        public double Min { get; set; }
        /// <summary>
        /// 最大值
        /// </summary>
        public double Max { get; set; }
        /// <summary>
        /// ctor
        /// </summary>
        public WTFuncItem()
        {   //初始化
            // These defaults apply only to this constructor; the string constructor does not call
            // it.
            Index = 0;
            Func = "";
            Module = "";
            Order = "";
            Unit = "";
            Command = "";
            Min = 0.0;
            Max = 100.0;
        }
        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="itemParam"></param>
        public WTFuncItem(string itemParam)
        {   //初始化
            // With fewer than 8 fields nothing is assigned, so the properties keep the language
            // defaults (0 and null strings). They do not get the values from the parameterless
            // constructor.
            string[] paramsStr = itemParam.Split(',');
            if(paramsStr.Length >= 8)
            {
                Index = int.Parse(paramsStr[0]);
                Unit = paramsStr[1];
                // InvariantCulture makes "." the decimal separator on any system locale; malformed
                // text throws FormatException.
                Min = double.Parse(paramsStr[2], CultureInfo.InvariantCulture);
                Max = double.Parse(paramsStr[3], CultureInfo.InvariantCulture);
                // Field 8 is the function name; a line of exactly 8 fields gives an empty name.
                Func = paramsStr.Length > 8 ? paramsStr[8] : "";
                if (paramsStr.Length > 9)
                    Module = paramsStr[9];
                else
                    Module = "";
                if (paramsStr.Length > 10)
                    Order = paramsStr[10];
                else
                    Order = "";
                // Worked example with Func "U": Module "1" and Order "2" give "U,1,2". Module "1"
                // with an empty Order gives "U,1". A non-numeric Module "SIGMA", or Module "0"
                // with any Order, gives "U,SIGMA" or "U,0" because only the length is checked. An
                // empty Module gives just "U".
                int module = -1;
                int order = -1;
                bool isModuleNum = int.TryParse(Module, out module) && module > 0;
                bool isOrderNum = int.TryParse(Order, out order) && order > 0;
                if (isModuleNum && isOrderNum)
                    Command = string.Format("{0},{1},{2}", Func, Module, Order);
                else if (isModuleNum || Module.Length > 0)
                    Command = string.Format("{0},{1}", Func, Module);
                else
                    Command = Func;
            }
        }
        #endregion
    }
}
