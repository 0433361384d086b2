/*
 * Pass test for "at least X percent". The first parameter is a percentage, the measured value is
 * compared as a fraction, and the expression shows the raw percentage, such as "≥95%". Copy clones
 * the parameter list into a new instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MelviRix.Test.Condition;

namespace MelviRix.Test.Logic
{
    /// <summary>
    /// 计算：>=X%
    /// </summary>
    public class FormulaGeqPc : IFormula
    {
        public string FormulaExpression
        {
            get
            {
                if (CheckParamValid())
                {
                    return string.Format("≥{0}%", paramList[0]);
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

        public bool CheckResult(double measuredValue)
        {
            // Dividing by 100 turns parameter 95 into 0.95, so the measured value must be a
            // fraction: 0.95 passes and 0.9 fails.
            double paramValue = paramList.First() / 100;

            // The bound is inclusive and NaN fails. An empty list has already thrown from First
            // above.
            return (measuredValue > paramValue) || (measuredValue == paramValue);
        }

        public bool CheckParamValid()
        {
            return paramList.Count >= 1;
        }

        public FormulaGeqPc()
            : base()
        {
            paramList = new List<double>();
        }

        public IFormula Copy()
        {
            FormulaGeqPc newForml = new FormulaGeqPc();
            double[] arrParams = new double[this.paramList.Count];
            this.paramList.CopyTo(arrParams);

            newForml.paramList = arrParams.ToList();

            return newForml;
        }
    }
}
