/*
 * Declares the LOG10 entry for the Basic category: its sort order, signature text, localized
 * description and one value parameter x that defaults to "0".
 */
using System;
using Jace;
using MelviRix.Math.Properties;

namespace MelviRix.Math
{
    public class LOG10 : Function
    {
        public LOG10()
        {
            OrderNo = 16;
            Name = "LOG10";
            InterfaceDesc = "LOG10(x)";            
            Description = Resource.IDS_LOG10;
            Category = "Basic";
            Variables.Add(new Parameter("x", "0", Resource.IDS_Param, ParamTypes.Value));
        }

        public override void RegisteFunction()
        {
        }
    }
}
