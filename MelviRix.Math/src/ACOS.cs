/*
 * Declares the ACOS entry for the Trigonometric category: its sort order, signature text,
 * localized description and one value parameter x that defaults to "0".
 */
using System;
using Jace;
using MelviRix.Math.Properties;

namespace MelviRix.Math
{
    public class ACOS : Function
    {
        public ACOS()
        {
            OrderNo = 6;
            Name = "ACOS";
            InterfaceDesc = "ACOS(x)";            
            Description = Resource.IDS_ACOS;
            Category = "Trigonometric";
            Variables.Add(new Parameter("x", "0", Resource.IDS_Param, ParamTypes.Value));
        }

        public override void RegisteFunction()
        {
        }
    }
}
