/*
 * Drives MathEngine end to end over an in-memory measured provider of two float tags, A1 and A2.
 * Config turns formula strings into a MathConfig through the same JSON the setting stores. Run
 * appends one scan at a time, calls Execute after each, and reads every math channel back from the
 * combined provider that Setup returns, where math channel i sits at index TagNum + i. The tests
 * check the values, and where it matters the DataStatus, for arithmetic, precedence, aggregates,
 * invalid formulas, application functions and the NaN handling of MathCalculationEx against plain
 * MathCalculation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Math;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Math.Tests
{
    /// <summary>
    /// Math channels computed the way the test server (DAQTestBase.SetupMathEngine) runs them:
    /// a measured MemDataProvider, MathEngine.Setup with a MathCalculationEx, StartMath(true), then
    /// Execute after each new scan.
    /// </summary>
    public class MathEngineTests
    {
        /// <summary>
        /// Start time given to the measured provider; results are read back by scan number, not by
        /// time.
        /// </summary>
        static readonly DateTime Start = new DateTime(2026, 1, 1, 10, 0, 0);

        /// <summary>
        /// Makes a float tag at provider index index whose device channel number is one higher, so
        /// index 0 gives channel 1 named A1; formulas can reach it by name, tag("A1"), or by index,
        /// tag(0).
        /// </summary>
        static TagInfo MeasTag(short index, string tagNo)
        {
            var tag = new TagInfo { index = index, devChNo = index + 1, tagNo = tagNo, tagComment = tagNo, dataType = (int)DataType.Float };
            tag.channelInfo = new ChannelInfo { no = index + 1, tagNo = tagNo, tagComment = tagNo, type = (int)ChannelType.Float };
            return tag;
        }

        // The math settings as the test setting stores them: {"MathSetting":{"MathChannel":[...]}}.
        static MathConfig Config(params string[] expressions)
        {
            // Names the channels M1, M2, ... in expression order, each with a range of -1000 to
            // 1000; this order is what lets Run read channel i back as formula i.
            var channels = new JArray(expressions.Select((e, i) => new JObject
            {
                ["TagNo"] = "M" + (i + 1), ["TagComment"] = "math " + (i + 1), ["DeciPos"] = 3,
                ["Min"] = -1000, ["Max"] = 1000, ["Unit"] = "", ["Expression"] = e, ["TLOGTime"] = 3600,
            }));
            var config = new MathConfig();
            // Loading must succeed and keep one tag per expression, invalid ones included, so a
            // formula that does not parse still owns a channel.
            Assert.True(config.LoadMathSetting(new JObject { ["MathSetting"] = new JObject { ["MathChannel"] = channels } }.ToString()));
            Assert.Equal(expressions.Length, config.TagList.Count);
            return config;
        }

        /// <summary>
        /// Feeds one scan per row of (A1, A2) and returns each math channel's (value, status) per scan.
        /// </summary>
        static List<Tuple<double, DataStatus>[]> Run(MathCalculation calc, double[][] scans, params string[] expressions)
        {
            // Measured side: A1 and A2 at indices 0 and 1, one second per scan.
            var meas = new MemDataProvider(new List<TagInfo> { MeasTag(0, "A1"), MeasTag(1, "A2") }, 0, Start, 1.0, 100, true, false);
            var engine = new MathEngine();
            // Setup returns the provider that holds both the measured tags and the math channels;
            // results are read from it, not from meas.
            IDataProvider full = engine.Setup(meas, Config(expressions), calc, 100);
            engine.StartMath(true);

            var results = new List<Tuple<double, DataStatus>[]>();
            for (int no = 0; no < scans.Length; no++)
            {
                // Each tag's record is a 2-byte status word (0) followed by a 4-byte float, so the
                // row {1, 3} becomes 12 bytes: status, 1f, status, 3f.
                var scan = scans[no].SelectMany(v => BitConverter.GetBytes((ushort)0).Concat(BitConverter.GetBytes((float)v))).ToArray();
                // The scan number here is also the position the loop reads back below.
                meas.AppendData(no, scan);
                // Executed after every scan, so each read below sees the math values of that scan.
                engine.Execute();
                results.Add(Enumerable.Range(0, expressions.Length).Select(i =>
                {
                    // Math channel i is tag TagNum + i, past the measured tags; the alarm byte is
                    // read but not checked.
                    full.GetChannel(meas.TagNum + i).GetData(no, out double value, out DataStatus status, out byte alarm);
                    return Tuple.Create(value, status);
                }).ToArray());
            }
            return results;
        }

        /// <summary>
        /// Drops the statuses, so the values of one scan can be compared as a single array.
        /// </summary>
        static double[] Values(Tuple<double, DataStatus>[] scan)
        {
            return scan.Select(r => r.Item1).ToArray();
        }

        [Fact]
        public void FormulasGiveMathChannelsForEachScan()
        {
            var results = Run(new MathCalculationEx(), new[] { new[] { 1.0, 3.0 }, new[] { 5.0, 7.0 } },
                "tag(\"A1\")*2+1", "AVG(tag(\"A1\"), tag(\"A2\"))", "IF(tag(\"A1\")>3, 1, 0)");

            // Scan 1 (A1=1, A2=3): 1*2+1 = 3, AVG(1,3) = 2, and 1>3 is false, giving 0. Scan 2 (5
            // and 7): 11, 6 and 1.
            Assert.Equal(new[] { 3.0, 2.0, 0.0 }, Values(results[0]));
            Assert.Equal(new[] { 11.0, 6.0, 1.0 }, Values(results[1]));
            Assert.All(results.SelectMany(r => r), r => Assert.Equal(DataStatus.STATUS_Normal, r.Item2));
        }

        [Fact]
        public void InvalidFormulaIsReportedAndYieldsNaNWithStatus()
        {
            var calc = new MathCalculationEx();
            // Five channels: a dangling operator, an unknown function, a valid reference as a
            // control, then a positive and a negative value divided by zero.
            var results = Run(calc, new[] { new[] { 1.0, 3.0 } }, "tag(\"A1\")*", "nosuch(tag(\"A1\"))", "tag(\"A1\")", "tag(\"A1\")/0", "-tag(\"A1\")/0");

            string error = "";
            bool hasTagSymbol = false;
            object tagInfo = null;
            // ValidMathExpression is called directly because Run does not expose the parse error;
            // the message comes back in error by ref.
            Assert.False(calc.ValidMathExpression("tag(\"A1\")*", ref error, ref hasTagSymbol, ref tagInfo));
            Assert.NotEmpty(error);
            Assert.False(calc.ValidMathExpression("nosuch(tag(\"A1\"))", ref error, ref hasTagSymbol, ref tagInfo));
            // The message names the unknown function.
            Assert.Contains("nosuch", error);

            // A formula that fails to parse still gives a sample every scan: NaN with STATUS_NA.
            Assert.True(double.IsNaN(results[0][0].Item1));
            Assert.Equal(DataStatus.STATUS_NA, results[0][0].Item2);
            Assert.True(double.IsNaN(results[0][1].Item1));
            Assert.Equal(DataStatus.STATUS_NA, results[0][1].Item2);
            Assert.Equal(1.0, results[0][2].Item1);
            // 1/0 reports plus over and -1/0 minus over, not NA.
            Assert.Equal(DataStatus.STATUS_PlusOver, results[0][3].Item2);
            Assert.Equal(DataStatus.STATUS_MinusOver, results[0][4].Item2);
        }

        [Fact]
        public void ApplicationFunctionEvaluatesInFormula()
        {
            // Sample standard deviation of 20, 22 and 24 is 2.
            var results = Run(new MathCalculationEx(), new[] { new[] { 20.0, 22.0 } },
                "TEMP_EVEN(tag(\"A1\"), tag(\"A2\"), 24)");

            // Compared to five decimals because the deviation is computed in floating point.
            Assert.Equal(2.0, results[0][0].Item1, 5);
            Assert.Equal(DataStatus.STATUS_Normal, results[0][0].Item2);
        }

        [Fact]
        public void CoolingCapacityUsesTheSaturationPressureOfWater()
        {
            // Inlet 20 C at 100 % RH, outlet 20 C dry, 3600 m3/h: the capacity is the latent heat of
            // the inlet's water, set by the saturation pressure at 20 C (2339 Pa), about 44920 W.
            var results = Run(new MathCalculationEx(), new[] { new[] { 20.0, 100.0 } },
                "REFR_COC(tag(\"A1\"), tag(\"A2\"), 20, 0, 0, 3600)");

            // A window of 50 W either side of the expected 44920 W.
            Assert.InRange(results[0][0].Item1, 44870.0, 44970.0);
        }

        [Fact]
        public void OperatorsFollowPrecedence()
        {
            // With A1=2 and A2=3: 1+2*9 = 19; 2^(3^2) = 512, so ^ groups right; 3*(-2) = -6;
            // (7%4)*2 = 6, so % and * run left to right; (true && false) || true = 1, so && binds
            // tighter than ||; 3-2-1 = 0, so - groups left.
            var results = Run(new MathCalculationEx(), new[] { new[] { 2.0, 3.0 } },
                "1+2*3^2", "2^3^2", "(1+2)*-tag(0)", "7%4*2", "1+1==2 && 2<1 || 3>=3", "tag(1)-tag(0)-1");

            Assert.Equal(new[] { 19.0, 512.0, -6.0, 6.0, 1.0, 0.0 }, Values(results[0]));
        }

        [Fact]
        public void QuotedArgumentPicksTagByNameAndNaNIsPickedOut()
        {
            // tag("A2") goes to the tag__s overload (by name), tag(1) to the index one. With the
            // server's MathCalculationEx an aggregate leaves NaN arguments out; the plain
            // MathCalculation (NaN pick-out off) gives NaN.
            string[] formulas = { "tag(\"A2\")-tag(1)", "MAX(tag(\"A1\"), NaN)", "AVG(NaN, tag(\"A2\"), 5)" };
            // The same formulas run through both calculators on the same scan, A1=1 and A2=3.
            var ex = Run(new MathCalculationEx(), new[] { new[] { 1.0, 3.0 } }, formulas);
            var plain = Run(new MathCalculation(false), new[] { new[] { 1.0, 3.0 } }, formulas);

            // 3-3 = 0; MAX over 1 alone = 1; AVG of 3 and 5 = 4, with each NaN left out.
            Assert.Equal(new[] { 0.0, 1.0, 4.0 }, Values(ex[0]));
            Assert.True(double.IsNaN(plain[0][1].Item1));
            Assert.True(double.IsNaN(plain[0][2].Item1));
        }
    }
}
