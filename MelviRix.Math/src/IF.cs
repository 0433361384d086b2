/*
 * Declares the IF entry for the Basic category, with sort order, signature text and localized
 * description.
 */
using System;
using Jace;
using MelviRix.Math.Properties;


namespace MelviRix.Math
{
    public class IF : Function
    {

        public IF()
        {
            OrderNo = 18;
            Name = "IF";
            InterfaceDesc = "IF(a, b, c)";            
            Description = Resource.IDS_IF;
            Category = "Basic";
            // The three value parameters a, b and c all default to "0", in call order, so the
            // initial composite text is "IF(0, 0, 0)".
            Variables.Add(new Parameter("a", "0", Resource.IDS_IFParamA, ParamTypes.Value));
            Variables.Add(new Parameter("b", "0", Resource.IDS_IFParamB, ParamTypes.Value));
            Variables.Add(new Parameter("c", "0", Resource.IDS_IFParamC, ParamTypes.Value));
        }

        public override void RegisteFunction()
        {
        }
    }
}
