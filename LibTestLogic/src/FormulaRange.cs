/*
 * Pass test for a closed interval: paramList[0] is the lower bound and paramList[1] the upper
 * bound, both inclusive. FormulaExpression shows "lower～upper" only when the bounds are strictly
 * increasing. Copy clones the parameter list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MelviRix.Test.Condition;

namespace MelviRix.Test.Logic
{
    /// <summary>
    /// 计算：X ～ Y
    /// X下限，Y上限
    /// </summary>
    public class FormulaRange : IFormula
    {
        public string FormulaExpression
        {
            get 
            {
                if (CheckParamValid())
                {
                    return string.Format("{0}～{1}", (from p in paramList select p.ToString()).ToArray());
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
            // Unlike FormulaCalcuRange there is no Max or Min, so reversed bounds such as 5 and 1
            // let no value pass. With bounds 1 and 5, both 1 and 5 pass.
            return measuredValue >= paramList[0] && measuredValue <= paramList[1];
        }

        public FormulaRange() : base()
        {
            paramList = new List<double>();
        }

        public bool CheckParamValid()
        {
            // Equal bounds count as invalid, so 3 and 3 yields an empty expression even though
            // CheckResult would accept exactly 3.
            return paramList.Count >= 2 && paramList[1] > paramList[0];
        }

        public IFormula Copy()
        {
            FormulaRange newForml = new FormulaRange();
            double[] arrParams = new double[this.paramList.Count];
            this.paramList.CopyTo(arrParams);
            
            newForml.paramList = arrParams.ToList();
            
            return newForml;
        }
    }
}
