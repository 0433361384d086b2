/*
 * Declares the COT entry for the Trigonometric category: its sort order, signature text, localized
 * description and one value parameter x that defaults to "0".
 */
using System;
using Jace;
using MelviRix.Math.Properties;


namespace MelviRix.Math
{
    public class COT : Function
    {
        public COT()
        {
            OrderNo = 8;
            Name = "COT";
            InterfaceDesc = "COT(x)";            
            Description = Resource.IDS_COT;
            Category = "Trigonometric";
            Variables.Add(new Parameter("x", "0", Resource.IDS_Param, ParamTypes.Value));
        }
        public override void RegisteFunction()
        {
        }
    }
}
