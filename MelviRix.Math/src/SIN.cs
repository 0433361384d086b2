/*
 * Declares the SIN entry for the Trigonometric category: its sort order, signature text, localized
 * description and one value parameter x that defaults to "0".
 */
using System;
using MelviRix.Math.Properties;

namespace MelviRix.Math
{
    public class SIN : Function
    {
        public SIN()
        {
            OrderNo = 1;
            Name = "SIN";
            InterfaceDesc = "SIN(x)";
            Description = Resource.IDS_SIN;
            Category = "Trigonometric";
            Variables.Add(new Parameter("x", "0", Resource.IDS_Param, ParamTypes.Value));
        }
        public override void RegisteFunction()
        {
        }
    }
}
