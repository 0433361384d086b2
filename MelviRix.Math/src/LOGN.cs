/*
 * Declares the LOGN entry for the Basic category, with sort order, signature text "LOGN(a,b)" and
 * localized description.
 */
using System;
using Jace;
using MelviRix.Math.Properties;


namespace MelviRix.Math
{
    public class LOGN : Function
    {
        public LOGN()
        {
            OrderNo = 17;
            Name = "LOGN";
            InterfaceDesc = "LOGN(a,b)";            
            Description = Resource.IDS_LOGN;
            Category = "Basic";
            // Both parameters default to "1" rather than "0", so the initial composite text is
            // "LOGN(1, 1)".
            Variables.Add(new Parameter("a", "1", Resource.IDS_IFParamA, ParamTypes.Value));
            Variables.Add(new Parameter("b", "1", Resource.IDS_IFParamB, ParamTypes.Value));
        }

        public override void RegisteFunction()
        {
        }
    }
}
