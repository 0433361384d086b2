/*
 * Pass test for a tolerance band: paramList[0] is the centre and paramList[1] the allowed
 * deviation. A measured value passes when it lies within centre ± deviation, bounds included.
 * FormulaExpression renders "centre±deviation" once at least two parameters exist. Copy gives the
 * new instance its own parameter list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MelviRix.Test.Condition;

namespace MelviRix.Test.Logic
{
    /// <summary>
    /// 计算：Y - X 至 Y + X 为合格
    /// </summary>
    public class FormulaCalcuRange : IFormula
    {
        public string FormulaExpression
        {
            get 
            {
                if (CheckParamValid())
                {
                    return string.Format("{0}±{1}", (from p in paramList select p.ToString()).ToArray());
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
        /// Does not call CheckParamValid, so with fewer than two parameters the indexing throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public bool CheckResult(double measuredValue)
        {
            // Max and Min below make a negative deviation act like its absolute value. Centre 10
            // with deviation -0.5 gives ends 10.5 and 9.5, so values from 9.5 to 10.5 pass.
            double minValue = paramList[0] - paramList[1];
            double maxValue = paramList[0] + paramList[1];

            return measuredValue <= System.Math.Max(minValue, maxValue) && measuredValue >= System.Math.Min(minValue, maxValue);
        }

        public FormulaCalcuRange() : base()
        {
            paramList = new List<double>();
        }

        public bool CheckParamValid()
        {
            return paramList.Count >= 2;
        }

        public IFormula Copy()
        {
            FormulaCalcuRange newForml = new FormulaCalcuRange();
            double[] arrParams = new double[this.paramList.Count];
            this.paramList.CopyTo(arrParams);
            
            newForml.paramList = arrParams.ToList();
            
            return newForml;
        }
    }
}
