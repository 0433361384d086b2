/*
 * Declares the MIN entry for the Basic category, with sort order, signature text and localized
 * description.
 */
using System;
using Jace;
using MelviRix.Math.Properties;

namespace MelviRix.Math
{
    public class MIN : Function
    {
        public MIN()
        {
            OrderNo = 6;
            Name = "MIN";
            InterfaceDesc = "MIN(x)";
            Description = Resource.IDS_MIN;
            Category = "Basic";
            // There are two value parameters, a and b, both defaulting to "0", so
            // CompositeFunction builds "MIN(0, 0)" until they are edited.
            Variables.Add(new Parameter("a", "0", Resource.IDS_IFParamA, ParamTypes.Value));
            Variables.Add(new Parameter("b", "0", Resource.IDS_IFParamB, ParamTypes.Value));
        }
        public override void RegisteFunction()
        {
        }
    }
}
