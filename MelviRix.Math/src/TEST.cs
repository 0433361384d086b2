/*
 * Defines a one-argument identity function named Test whose TestGroup category makes
 * MathCalculationEx.CheckFunctionCategory reject it, so the reflection-built extension list leaves
 * it out.
 */
using System;

namespace MelviRix.Math
{
    public class TEST : Function
    {
        public TEST()
            : base()
        {
            OrderNo = 1;
            Name = "Test";
            InterfaceDesc = string.Format("{0}(x)", Name);
            Description = Properties.Resource.IDS_TestExperssion;
            Category = "TestGroup";
            Variables.Add(new Parameter("x", "0", Properties.Resource.IDS_Param, ParamTypes.Default));
        }

        public override void RegisteFunction()
        {
            // Registers under Name, so formulas spell it Test.
            Context.Calculator.AddFunction(Name, x =>  x);
        }
    }
}
