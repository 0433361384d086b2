/*
 * Registers REFR_COC, a calculator function taking in_temp, in_humi, out_temp, out_humi, calc_v
 * and v. It returns a value proportional to h1 - h2, where each h is computed from one temperature
 * and humidity pair. The registered lambda checks the argument count, turns the humidity
 * percentages into fractions and passes everything to Calc.
 */
using System;

namespace MelviRix.Math
{
    public class REFR_COC : Function
    {
        public REFR_COC()
            : base()
        {
            OrderNo = 1;
            Name = "REFR_COC";
            InterfaceDesc = string.Format("{0}(in_temp,in_humi,out_temp,out_humi,calc_v,v)", Name);
            Description = Properties.Resource.IDS_REFR_COC;
            Category = "CVC";
            Variables.Add(new Parameter("in_temp", "0", "进风干球温度，℃", ParamTypes.Default));
            Variables.Add(new Parameter("in_humi", "0", "进风相对湿度，RH%", ParamTypes.Default));
            Variables.Add(new Parameter("out_temp", "0", "出风干球温度，℃", ParamTypes.Default));
            Variables.Add(new Parameter("out_humi", "0", "出风相对湿度，RH%", ParamTypes.Default));
            Variables.Add(new Parameter("calc_v", "0", "计算风量，m³/h", ParamTypes.Default));
            Variables.Add(new Parameter("v", "0", "风量，m3/h", ParamTypes.Default));
        }

        public override void RegisteFunction()
        {
            Context.Calculator.AddFunction("REFR_COC", new Jace.DynamicFunc<double, double>(pars =>
            {
                // Any other argument count returns NaN instead of throwing, e.g. REFR_COC called
                // with five arguments gives NaN.
                if (pars.Length != 6)
                {
                    return double.NaN;
                }

                double 进风干球温度 = pars[0];
                // Humidities arrive as percentages and Calc expects fractions: 60 becomes 0.6.
                double 进风相对湿度 = pars[1] / 100;
                double 出风干球温度 = pars[2];
                double 出风相对湿度 = pars[3] / 100;
                double 计算风量 = pars[4];
                double 风量 = pars[5];
                return Calc(进风干球温度, 进风相对湿度, 出风干球温度, 出风相对湿度, 计算风量, 风量);
            }));
        }

        private static double Calc(double 进风干球温度, double 进风相对湿度, double 出风干球温度, double 出风相对湿度, double 计算风量, double 风量)
        {

            double 大气压 = 101325;
            double c1 = -5800.2206;
            double c2 = 1.3914993;
            double c3 = -0.048640239;
            double c4 = 0.00004176480;
            double c5 = -0.0000000144520930;
            double c6 = 6.54596730;

            double 单位制冷量风量 = double.NaN;

            // Celsius to kelvin, e.g. 25 becomes 298.15. The c1 to c6 expression below is
            // evaluated on this kelvin value and then scaled by the humidity fraction.
            double ts1 = (进风干球温度 + 273.15);
            double ps1 = System.Math.Exp(c1 / ts1 + c2 + c3 * ts1 + c4 * System.Math.Pow(ts1, 2) + c5 * System.Math.Pow(ts1, 3) + c6 * System.Math.Log(ts1));
            double ps1_2 = 进风相对湿度 * ps1;

            double ts2 = (出风干球温度 + 273.15);
            double ps2 = System.Math.Exp(c1 / ts2 + c2 + c3 * ts2 + c4 * System.Math.Pow(ts2, 2) + c5 * System.Math.Pow(ts2, 3) + c6 * System.Math.Log(ts2));
            double ps2_2 = 出风相对湿度 * ps2;

            double dsl = 622 * ps1_2 / (大气压 - ps1_2);
            double ds2 = 622 * ps2_2 / (大气压 - ps2_2);
            double h1 = 1.01 * 进风干球温度 + 0.001 * dsl * (2501 + 1.84 * 进风干球温度);
            double h2 = 1.01 * 出风干球温度 + 0.001 * ds2 * (2501 + 1.84 * 出风干球温度);
            // The density and its reciprocal v use only the outlet values.
            double rou = 0.003484 * 大气压 / ts2 - 0.001340 * ps2_2 / ts2;
            double v = 1 / rou;

            // calc_v takes precedence, and the v argument supplies the volume only when calc_v is
            // exactly 0, e.g. calc_v 0 with v 1000 uses 1000. The sign follows h1 - h2, so the
            // result is negative when h2 exceeds h1.
            if (计算风量 == 0) { 单位制冷量风量 = 风量 * (h1 - h2) * 1000 / (3600 * (v * (1 + ds2 / 1000))); }
            else { 单位制冷量风量 = 计算风量 * (h1 - h2) * 1000 / (3600 * (v * (1 + ds2 / 1000))); }

            return 单位制冷量风量;
        }


    }
}
