/*
 * Declares the CEILING entry for the Basic category: its sort order, signature text, localized
 * description and one value parameter x that defaults to "0".
 */
using System;
using Jace;
using MelviRix.Math.Properties;


namespace MelviRix.Math
{
    public class CEILING : Function
    {

        public CEILING()
        {
            OrderNo = 10;
            Name = "CEILING";
            InterfaceDesc = "CEILING(x)";                        
            Description = Resource.IDS_CEILING;
            Category = "Basic";
            Variables.Add(new Parameter("x", "0", Resource.IDS_Param, ParamTypes.Value));
        }
        public override void RegisteFunction()
        {
        }
    }
}
