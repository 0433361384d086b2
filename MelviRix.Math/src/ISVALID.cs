/*
 * Declares the ISVALID entry for the Basic category: its sort order, signature text, localized
 * description and one value parameter x that defaults to "0".
 */
using MelviRix.Math.Properties;
using System;

namespace MelviRix.Math
{
    public class ISVALID : Function
    {
        public ISVALID()
        {
            OrderNo = 14;
            Name = "ISVALID";
            InterfaceDesc = "ISVALID(x)";
            Description = Resource.IDS_ISVALID;
            Category = "Basic";
            Variables.Add(new Parameter("x", "0", Resource.IDS_Param, ParamTypes.Value));
        }
        public override void RegisteFunction()
        {
        }
    }
}
