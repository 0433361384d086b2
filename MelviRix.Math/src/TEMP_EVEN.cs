/*
 * Registers TEMP_EVEN, which returns the sample standard deviation of any number of arguments by
 * dividing the summed squared deviations from their mean by n - 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelviRix.Math
{
    /// <summary>
    /// 温度均匀性
    /// </summary>
    public class TEMP_EVEN : Function
    {
        public TEMP_EVEN()
            : base()
        {
            OrderNo = 1;
            Name = "TEMP_EVEN";
            InterfaceDesc = string.Format("{0}(x1,x2,x3...)", Name);
            Description = Properties.Resource.IDS_TEMP_EVEN;
            Category = "CVC";
            Variables.Add(new Parameter("x", "0", Properties.Resource.IDS_Param, ParamTypes.Default));
        }

        public override void RegisteFunction()
        {
            Context.Calculator.AddFunction("TEMP_EVEN", new Jace.DynamicFunc<double, double>(pars =>
            {
                // Called with no arguments, it returns NaN.
                if (pars.Length < 1)
                {
                    return double.NaN;
                }

                double avg = pars.Average();
                List<double> quadrateList = new List<double>();
                for (int i = 0; i < pars.Length; i++)
                {
                    double tempValue = pars[i] - avg;
                    quadrateList.Add(tempValue * tempValue);
                }
                // A single argument would divide by zero, so it yields 0. Example: 20, 22, 24
                // gives mean 22, squares 4, 0, 4, sum 8, and 8 / 2 = 4, so the result is 2.
                if (quadrateList.Count <= 1)
                {
                    return 0;
                }
                return System.Math.Sqrt(quadrateList.Sum() / (quadrateList.Count - 1));
            }));
        }

    }
}
