/*
 * Declares the MAX entry for the Basic category, with sort order, signature text and localized
 * description.
 */
using System;
using Jace;
using MelviRix.Math.Properties;


namespace MelviRix.Math
{
    public class MAX : Function
    {
        public MAX()
        {
            OrderNo = 4;
            Name = "MAX";
            InterfaceDesc = "MAX(x)";
            Description = Resource.IDS_MAX;
            Category = "Basic";
            // There are two value parameters, a and b, both defaulting to "0", so
            // CompositeFunction builds "MAX(0, 0)" until they are edited.
            Variables.Add(new Parameter("a", "0", Resource.IDS_IFParamA, ParamTypes.Value));
            Variables.Add(new Parameter("b", "0", Resource.IDS_IFParamB, ParamTypes.Value));
        }
        public override void RegisteFunction()
        {
        }
    }
}
