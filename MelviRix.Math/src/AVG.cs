/*
 * Declares the AVG entry for the Basic category, with sort order, signature text and localized
 * description.
 */
using System;
using Jace;
using MelviRix.Math.Properties;


namespace MelviRix.Math
{
    public class AVG : Function
    {
        public AVG()
        {
            OrderNo = 2;
            Name = "AVG";
            InterfaceDesc = "AVG(x)";
            Description = Resource.IDS_AVG;
            Category = "Basic";
            // There are two value parameters, a and b, both defaulting to "0", so
            // CompositeFunction builds "AVG(0, 0)" until they are edited.
            Variables.Add(new Parameter("a", "0", Resource.IDS_IFParamA, ParamTypes.Value));
            Variables.Add(new Parameter("b", "0", Resource.IDS_IFParamB, ParamTypes.Value));
        }

        public override void RegisteFunction()
        {
        }
    }
}
