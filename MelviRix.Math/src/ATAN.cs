/*
 * Declares the ATAN entry for the Trigonometric category: its sort order, signature text,
 * localized description and one value parameter x that defaults to "0".
 */
using System;
using Jace;
using MelviRix.Math.Properties;

namespace MelviRix.Math
{
    public class ATAN : Function
    {
        public ATAN()
        {
            OrderNo = 9;
            Name = "ATAN";
            InterfaceDesc = "ATAN(x)";            
            Description = Resource.IDS_ATAN;
            Category = "Trigonometric";
            Variables.Add(new Parameter("x", "0", Resource.IDS_Param, ParamTypes.Value));
        }

        public override void RegisteFunction()
        {
        }
    }
}
