/*
 * Pass test for a percentage band scaled by a factor. With parameters Y, X and Z, the band runs
 * from Y×(X−Z/100) to Y×(X+Z/100), bounds included. FormulaExpression shows "Y×（X±Z%）" once three
 * parameters exist, and Copy clones the parameter list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MelviRix.Test.Condition;

namespace MelviRix.Test.Logic
{
    /// <summary>
    /// 计算：Y × X两端百分比
    /// </summary>
    public class FormulaCalcuRate : IFormula
    {
        public string FormulaExpression
        {
            get 
            {
                if (CheckParamValid())
                {
                    return string.Format("{0}×（{1}±{2}%）", (from p in paramList select p.ToString()).ToArray());
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public List<double> paramList
        {
            get;
            set;
        }

        /// <summary>
        /// Does not consult CheckParamValid, so fewer than three parameters throws
        /// ArgumentOutOfRangeException on indexing.
        /// </summary>
        public bool CheckResult(double measuredValue)
        {
            // Example: Y 2, X 1 and Z 5 give 2×0.95 = 1.9 and 2×1.05 = 2.1. A negative Y swaps the
            // two ends, and the Max and Min below absorb that.
            double minValue = paramList[0] * (paramList[1] - paramList[2] / 100);
            double maxValue = paramList[0] * (paramList[1] + paramList[2] / 100);

            return measuredValue <= System.Math.Max(minValue, maxValue) && measuredValue >= System.Math.Min(minValue, maxValue);
        }

        public bool CheckParamValid()
        {
            return paramList.Count >= 3;
        }

        public FormulaCalcuRate()
            : base()
        {
            paramList = new List<double>();
        }

        public IFormula Copy()
        {
            FormulaCalcuRate newForml = new FormulaCalcuRate();
            double[] arrParams = new double[this.paramList.Count];
            this.paramList.CopyTo(arrParams);

            newForml.paramList = arrParams.ToList();

            return newForml;
        }
    }
}
