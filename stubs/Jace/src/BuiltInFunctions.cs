// Stands in for the Jace library: the built-in functions of the fork (the function catalogue's ABS,
// AVG, MAX, MIN, MEDIAN, IF, ISVALID, LOGN, LOGE, LOG10, ROUND, TRUNCATE, FLOOR, CEILING, SQRT and the
// trigonometric functions).
using System;
using System.Linq;

namespace Jace
{
    internal static class BuiltInFunctions
    {
        public static void Register(CalculationEngine engine)
        {
            engine.Register("abs", 1, a => System.Math.Abs(a[0]));
            engine.Register("sqrt", 1, a => System.Math.Sqrt(a[0]));
            engine.Register("round", 1, a => System.Math.Round(a[0], MidpointRounding.AwayFromZero));
            engine.Register("truncate", 1, a => System.Math.Truncate(a[0]));
            engine.Register("floor", 1, a => System.Math.Floor(a[0]));
            engine.Register("ceiling", 1, a => System.Math.Ceiling(a[0]));
            engine.Register("loge", 1, a => System.Math.Log(a[0]));
            engine.Register("log10", 1, a => System.Math.Log10(a[0]));
            // LOGN(a, b): logarithm of a to the base b.
            engine.Register("logn", 2, a => System.Math.Log(a[0], a[1]));

            engine.Register("sin", 1, a => System.Math.Sin(a[0]));
            engine.Register("cos", 1, a => System.Math.Cos(a[0]));
            engine.Register("tan", 1, a => System.Math.Tan(a[0]));
            engine.Register("asin", 1, a => System.Math.Asin(a[0]));
            engine.Register("acos", 1, a => System.Math.Acos(a[0]));
            engine.Register("atan", 1, a => System.Math.Atan(a[0]));
            engine.Register("cot", 1, a => 1.0 / System.Math.Tan(a[0]));
            engine.Register("sec", 1, a => 1.0 / System.Math.Cos(a[0]));
            engine.Register("csc", 1, a => 1.0 / System.Math.Sin(a[0]));
            engine.Register("acot", 1, a => System.Math.Atan(1.0 / a[0]));

            // 1 when x is a usable measured value: not NaN, not infinite, not the over-range marks
            // (double.MaxValue / double.MinValue, the constants POver and MOver).
            engine.Register("isvalid", 1, a =>
            {
                double x = a[0];
                bool valid = !double.IsNaN(x) && !double.IsInfinity(x) && x != double.MaxValue && x != double.MinValue;
                return valid ? 1 : 0;
            });

            // IF(condition, then, else): a non-zero condition (NaN included) picks "then".
            engine.Register("if", new FunctionInfo(3, a => a[0] != 0 ? a[1] : a[2]) { IsConditional = true });

            engine.Register("max", new FunctionInfo(-1, a => Aggregate(engine, a, v => v.Max())) { MinArgCount = 1 });
            engine.Register("min", new FunctionInfo(-1, a => Aggregate(engine, a, v => v.Min())) { MinArgCount = 1 });
            engine.Register("avg", new FunctionInfo(-1, a => Aggregate(engine, a, v => v.Average())) { MinArgCount = 1 });
            engine.Register("median", new FunctionInfo(-1, a => Aggregate(engine, a, Median)) { MinArgCount = 1 });
        }

        /// <summary>
        /// Applies an aggregate. With NaN pick-out NaN arguments are left out (all NaN gives NaN);
        /// without it any NaN argument gives NaN.
        /// </summary>
        private static double Aggregate(CalculationEngine engine, double[] values, Func<double[], double> aggregate)
        {
            double[] used = values;
            if (engine.IsDoubleNaNPickOut)
            {
                used = values.Where(v => !double.IsNaN(v)).ToArray();
            }
            if (used.Length == 0 || used.Any(double.IsNaN))
            {
                return double.NaN;
            }
            return aggregate(used);
        }

        private static double Median(double[] values)
        {
            double[] sorted = values.OrderBy(v => v).ToArray();
            int mid = sorted.Length / 2;
            return (sorted.Length % 2 == 1) ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2;
        }
    }
}
