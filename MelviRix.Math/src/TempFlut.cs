/*
 * Registers TEMP_FLUT(i, t, x1, x2, ...), which keeps rolling windows across calls for each index
 * i and each x argument. Each call appends the new values and trims every window to t * 60 /
 * GetInterval() entries. It puts each value's squared deviation from its window mean into a second
 * window. It returns the mean over the x arguments of sqrt(sum of squares / (count - 1)). The
 * history stays in dicCache until Reset empties it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelviRix.Math
{
    /// <summary>
    /// 温度波动性
    /// </summary>
    public class TEMP_FLUT : Function
    {
        /// <summary>
        /// Keyed by the truncated first argument, so formulas that pass the same i share one
        /// history.
        /// </summary>
        private Dictionary<int, CacheTempFlut> dicCache = new Dictionary<int, CacheTempFlut>();

        public TEMP_FLUT()
            : base()
        {
            OrderNo = 1;
            Name = "TEMP_FLUT";
            InterfaceDesc = string.Format("{0}(x)", Name);
            Description = Properties.Resource.IDS_TEMP_FLUT;
            Category = "CVC";
            Variables.Add(new Parameter("i", "0", Properties.Resource.IDS_Param_FlutIndex, ParamTypes.Default));
            Variables.Add(new Parameter("t", "30", Properties.Resource.IDS_Param_t, ParamTypes.Default));
            Variables.Add(new Parameter("x", "0", Properties.Resource.IDS_Param, ParamTypes.Default));

        }

        public override void RegisteFunction()
        {
            Context.Calculator.AddFunction("TEMP_FLUT", new Jace.DynamicFunc<double, double>(pars =>
            {
                var index = (int)pars[0];
                // Window length in samples, e.g. t 30 with an interval of 60 gives 30; the cast to
                // long truncates any fraction.
                long maxIndex = (long)(pars[1] * 60 / Context.DataAccess.GetInterval());
                CacheTempFlut cache = new CacheTempFlut();

                // Queues are created only the first time an index is seen, one pair for each x
                // argument present in that call.
                if (!dicCache.ContainsKey(index))
                {
                    for (int i = 2; i < pars.Length; i++)
                    {
                        cache.DataList.Add(new Queue<double>());
                        cache.SquareList.Add(new Queue<double>());
                    }
                    dicCache.Add(index, cache);
                }
                cache = dicCache[index];
                var flutList = new List<double>();
                for (int i = 2; i < pars.Length; i++)
                {
                    cache.DataList[i - 2].Enqueue(pars[i]);
                    if (cache.DataList[i - 2].Count > maxIndex)
                    {
                        cache.DataList[i - 2].Dequeue();
                    }
                    double average = cache.DataList[i - 2].Average();
                    // The deviation is measured against a mean that already includes the new
                    // value, so the first call for an index gives 0.
                    var delt = pars[i] - average;

                    var square = delt * delt;
                    cache.SquareList[i - 2].Enqueue(square);
                    if (cache.SquareList[i - 2].Count > maxIndex)
                    {
                        cache.SquareList[i - 2].Dequeue();
                    }
                    // Example: squares 0 then 1 give sqrt(1 / 1) = 1. With only one square the
                    // result is 0, which avoids dividing by zero.
                    var squareTotal = cache.SquareList[i - 2].Sum();
                    var count = cache.SquareList[i - 2].Count;
                    if (count > 1)
                    {
                        flutList.Add(System.Math.Sqrt(squareTotal / (count - 1)));
                    }
                    else
                    {
                        flutList.Add(0);
                    }
                }

                // Two x arguments with results 1 and 3 return 2.
                return flutList.Average();
            }));
        }

        public override void Reset()
        {
            foreach (var cache in dicCache)
            {
                cache.Value.Reset();
            }
            dicCache.Clear();
        }


    }

    /// <summary>
    /// 用于温度波动性计算缓存
    /// </summary>
    public class CacheTempFlut
    {
        /// <summary>
        /// DataList[k] holds recent values of the argument pars[k + 2], and SquareList[k] holds its
        /// matching squared deviations.
        /// </summary>
        public List<Queue<double>> DataList { get; set; }
        public List<Queue<double>> SquareList { get; set; }

        public CacheTempFlut()
        {
            DataList = new List<Queue<double>>();
            SquareList = new List<Queue<double>>();
        }

        public void Reset()
        {
            DataList.Clear();
            SquareList.Clear();
        }

    }
}
