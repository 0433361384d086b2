/*
 * Bundles the expression calculator, data access and function list that functions reach through
 * Function.Context.
 */
using Jace;
using System;
using System.Collections.Generic;


namespace MelviRix.Math
{
    public class MathContext 
    {
        public CalculationEngine Calculator { get; set; }
        public IDataAccess DataAccess { get; set; }
        public List<IFunction> FuncList { get; set; }

    }
}
