/*
 * Declares the ASIN entry for the Trigonometric category: its sort order, signature text,
 * localized description and one value parameter x that defaults to "0".
 */
using System;
using Jace;
using MelviRix.Math.Properties;

namespace MelviRix.Math
{
    public class ASIN : Function
    {
        public ASIN()
        {
            OrderNo = 5;
            Name = "ASIN";
            InterfaceDesc = "ASIN(x)";            
            Description = Resource.IDS_ASIN;
            Category = "Trigonometric";
            Variables.Add(new Parameter("x", "0", Resource.IDS_Param, ParamTypes.Value));
        }
        public override void RegisteFunction()
        {
        }
    }
}
