/*
 * Pass test for "at most X percent". The first parameter is a percentage compared against a
 * measured fraction, and the expression shows the raw percentage, such as "≤5%". Copy returns a
 * new instance holding a copy of the parameter list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MelviRix.Test.Condition;

namespace MelviRix.Test.Logic
{
    /// <summary>
    /// 计算：<=X%
    /// </summary>
    public class FormulaLeqPc : IFormula
    {
        public string FormulaExpression
        {
            get
            {
                if (CheckParamValid())
                {
                    return string.Format("≤{0}%", paramList[0]);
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
            // Parameter 5 becomes 0.05, so a measured 0.05 passes and 0.051 fails. An empty list
            // throws from First.
            double paramValue = paramList.First() / 100;

            return measuredValue < paramValue || measuredValue == paramValue;
        }

        public FormulaLeqPc()
            : base()
        {
            paramList = new List<double>();
        }

        public bool CheckParamValid()
        {
            return paramList.Count > 0;
        }

        public IFormula Copy()
        {
            FormulaLeqPc newForml = new FormulaLeqPc();
            double[] arrParams = new double[this.paramList.Count];
            this.paramList.CopyTo(arrParams);

            newForml.paramList = arrParams.ToList();

            return newForml;
        }
    }
}
