/*
 * Declares the TAN entry for the Trigonometric category: its sort order, signature text, localized
 * description and one value parameter x that defaults to "0".
 */
using System;
using Jace;
using MelviRix.Math.Properties;


namespace MelviRix.Math
{
    public class TAN : Function
    {
        public TAN()
        {
            OrderNo = 7;
            Name = "TAN";
            InterfaceDesc = "TAN(x)";            
            Description = Resource.IDS_TAN;
            Category = "Trigonometric";
            Variables.Add(new Parameter("x", "0", Resource.IDS_Param, ParamTypes.Value));

        }

        public override void RegisteFunction()
        {
        }
    }
}
