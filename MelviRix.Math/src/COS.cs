/*
 * Declares the COS entry for the Trigonometric category: its sort order, signature text, localized
 * description and one value parameter x that defaults to "0".
 */
using System;
using MelviRix.Math.Properties;

namespace MelviRix.Math
{
    public class COS : Function
    {
        public COS()
        {
            OrderNo = 2;
            Name = "COS";
            InterfaceDesc = "COS(x)";            
            Description = Resource.IDS_COS;
            Category = "Trigonometric";
            Variables.Add(new Parameter("x", "0", Resource.IDS_Param, ParamTypes.Value));
        }
        public override void RegisteFunction()
        {
        }
    }
}
