/*
 * Declares the CSC entry for the Trigonometric category: its sort order, signature text, localized
 * description and one value parameter x that defaults to "0".
 */
using System;
using Jace;
using MelviRix.Math.Properties;


namespace MelviRix.Math
{
    public class CSC : Function
    {
        public CSC()
        {
            OrderNo = 3;
            Name = "CSC";
            InterfaceDesc = "CSC(x)";            
            Description = Resource.IDS_CSC;
            Category = "Trigonometric";
            Variables.Add(new Parameter("x", "0", Resource.IDS_Param, ParamTypes.Value));
        }
        public override void RegisteFunction()
        {
        }
    }
}
