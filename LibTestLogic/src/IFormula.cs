/*
 * Contract for a Boolean check of a measured value, configured through its parameter list.
 */
using System;
using System.Collections.Generic;

namespace MelviRix.Test.Logic
{
    public interface IFormula {
        String FormulaExpression { get; }
        List<double> paramList { get; set; }
        Boolean CheckResult(Double measuredValue);
        Boolean CheckParamValid();
        IFormula Copy();
    }
}
