/*
 * Pass test for "not greater than X", where X is the first parameter. The result test is the same
 * inclusive upper bound as FormulaLeq; only the expression differs, reading "≯X". Copy clones the
 * parameter list into a new instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MelviRix.Test.Condition;

namespace MelviRix.Test.Logic
{
    /// <summary>
    /// 计算：不大于X
    /// </summary>
    public class FormulaNotGreaterThan : IFormula
    {
        public string FormulaExpression
        {
            get
            {
                if (CheckParamValid())
                {
                    // Every parameter is passed to Format, but only {0} appears, so extra
                    // parameters are not shown.
                    return string.Format("≯{0}", (from p in paramList select p.ToString()).ToArray());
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
            // With X 5, values up to and including 5 pass and NaN fails. An empty list throws from
            // First.
            return measuredValue < paramList.First() || measuredValue == paramList.First();
        }

        public FormulaNotGreaterThan()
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
            FormulaNotGreaterThan newForml = new FormulaNotGreaterThan();
            double[] arrParams = new double[this.paramList.Count];
            this.paramList.CopyTo(arrParams);

            newForml.paramList = arrParams.ToList();

            return newForml;
        }
    }
}
