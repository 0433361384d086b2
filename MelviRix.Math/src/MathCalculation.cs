/*
 * Evaluates per-tag math expressions with a Jace CalculationEngine and ties each result to alarm
 * and TLOG processing. Setup stores the tag list and helper calculators, then registers constants,
 * expression functions and the regex patterns used to find tag numbers in expressions. Expression
 * functions reach live data through the IDataAccess given to Setup. CalculateExpression evaluates
 * only while Status is Running, which StartMath sets. It records which math tag is being evaluated
 * so TLOG functions can read that tag's statistics, then derives a status code, feeds TLOG and
 * returns the value with the status the alarm calculator gives back. Control functions in
 * expressions, such as startrecord, only raise the matching public events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Globalization;

using MathNet.Numerics.LinearAlgebra;
using Jace;
using Jace.Execution;

namespace MelviRix.Math
{
    public class MathCalculation
    {
        protected CalculationEngine calculator;
        protected IDataAccess dataAccess;
        private TLOGCalculation tlogCalc;
        private AlarmCalculator alarmCalc;
        private MovingAverageCalculation MACalc;
        private SlopeCalculation slopeCalc;
        protected List<TagConfig> tagList;
        protected List<string> tagNoExtractRegexList;
        /// <summary>
        /// Math tag whose expression is currently being evaluated. CalculateExpression sets it
        /// before Calculate, and the tlog functions read it. It is -1 until the first evaluation.
        /// </summary>
        protected int currentMathTagIndex = -1;
        /// <summary>
        /// Added to a math tag index before the TLOG and alarm calls. For example, math tag 2 with
        /// offset 10 is passed to both as 12.
        /// </summary>
        private int mathTagIndexOffset = 0;
        //-------------------------------------------------
        public EventHandler ResetMathEvent;

        // 記録記録
        public EventHandler StartRecordEvent;
        public EventHandler StopRecordEvent;

        // 列記録
        public EventHandler<StartRecordRawArgs> StartRecordRawEvent;
        public EventHandler StopRecordRawEvent;

        // 積算
        public EventHandler StartIntegrateEvent;
        public EventHandler StopIntegrateEvent;        
        //-------------------------------------------------

        public MathCalculation(bool isDoubleNaNPickOut = false)
        {
            // isDoubleNaNPickOut is passed straight to the engine; the other engine flags are the
            // same for every instance.
            calculator = new CalculationEngine(CultureInfo.CurrentCulture, ExecutionMode.Interpreted, true, false, true, isDoubleNaNPickOut);
            dataAccess = null;
            tlogCalc = null;
            alarmCalc = null;
            tagList = null;
            // Stays None until Setup moves it to Stop; CalculateExpression evaluates only in
            // Running.
            Status = MathStatus.None;

            MACalc = new MovingAverageCalculation();
            slopeCalc = new SlopeCalculation();
            tagNoExtractRegexList = new List<string>();
        }

        public MathStatus Status
        {
            get;
            private set;
        }

        /// <summary>
        /// Must run before any calculation. dataAccess is assigned first because RegisteConsts
        /// reads the interval from it. The tlog, alarm and reset paths dereference the tlogCalc and
        /// alarmCalc stored here.
        /// </summary>
        public virtual void Setup(List<TagConfig> tagList, IDataAccess dataAccess, TLOGCalculation tlogCalc, AlarmCalculator alarmCalc, int mathTagIndexOffset)
        {
            this.dataAccess = dataAccess;
            this.tlogCalc = tlogCalc;
            this.alarmCalc = alarmCalc;
            this.tagList = tagList;
            this.Status = MathStatus.Stop;
            this.mathTagIndexOffset = mathTagIndexOffset;
            RegisteConsts();
            RegisteFunctions();
            RegisteTagNoExtractRegex();
        }

        public void UpdateMathExpression(int mathTagIndex, string expression, bool expressionValid)
        {
            // Indexes out of range are ignored. tagList is the same list object passed to Setup,
            // so its entries are changed in place, and Setup must have run first.
            if (mathTagIndex >= 0 && mathTagIndex <tagList.Count)
            {
                tagList[mathTagIndex].expression = expression;
                tagList[mathTagIndex].expressionValid = expressionValid;
            }
        }

        public virtual void StartMath(bool reset)
        {
            if (reset)
            {
                // ResetMath dereferences tlogCalc, so StartMath(true) needs Setup to have run.
                ResetMath();
            }
            SetStatus(MathStatus.Running);
        }

        public virtual void StopMath()
        {
            SetStatus(MathStatus.Stop);
        }

        public virtual void ResetMath()
        {
            tlogCalc.ResetTLOG();
            MACalc.Reset();
        }

        /// <summary>
        /// Empty virtual hook for subclasses.
        /// </summary>
        public virtual void PrevCalculate()
        {

        }

        public virtual void PostCalculate()
        {

        }

        // 式の計算を行う
        public virtual Tuple<double, ushort> CalculateExpression(int mathTagIndex, DateTime time)
        {
            // The default is NaN with status 0. Every path below rebuilds the tuple with
            // CalcDataStatus, so NaN results carry 0x0200.
            var result = new Tuple<double, ushort>(double.NaN, 0);
            if (this.Status == MathStatus.Running)
            {
                var taginfo = tagList[mathTagIndex];
                if (taginfo.expressionValid)
                {
                    double d = double.NaN;
                    ushort hope = 0;
                    // Set before Calculate so that tlog functions inside this expression read this
                    // tag's TLOG statistics.
                    this.currentMathTagIndex = mathTagIndex;
                    try
                    {
                        // 結果と故障率、自タグを参照して警報を算出する
                        d = calculator.Calculate(taginfo.expression);   // 式の計算
                    }
                    catch (Exception)
                    {
                        // 式が不正
                    }
                    // An expression that throws leaves d as NaN. It still flows through status,
                    // TLOG and alarm, starting with status 0x0200.
                    hope = this.CalcDataStatus(d);
                    CalculateTLOG(mathTagIndex + mathTagIndexOffset, d, time);
                    // The alarm calculator receives the status from CalcDataStatus, and its return
                    // value becomes Item2 of the result.
                    hope = alarmCalc.Calculate(mathTagIndex + mathTagIndexOffset, d, hope, time);
                    result = new Tuple<double, ushort>(d, hope);    // item2:Alarm,故障結果
                }
                else
                {
                    // An invalid expression is not evaluated and skips TLOG and alarm; it returns
                    // NaN with status 0x0200.
                    result = new Tuple<double, ushort>(result.Item1, CalcDataStatus(result.Item1));
                }
            }
            else
            {
                // When Status is not Running, it returns the same NaN with 0x0200 without touching
                // TLOG or alarm state.
                result = new Tuple<double, ushort>(result.Item1, CalcDataStatus(result.Item1));
            }
            return result;
        }
        
        // 記録記録
        public void StartRecord()
        {
        }

        public void StopRecord()
        {
        }

        // 列記録
        public void StartRecordRaw(int start, int length)
        {
        }

        public void StopRecordRaw()
        {
        }

        // 積算
        public void StartIntegrate()
        {
        }

        public void StopIntegrate()
        {
        }        

        // TLOG演算
        public void CalculateTLOG(int tagIndex, double value, DateTime time)
        {
            // CalculateExpression calls this with the math tag index plus mathTagIndexOffset.
            tlogCalc.Calculate(tagIndex, value, time);
        }

        public HashSet<int> GetTLOGNeedCalculateTagIndexs()
        {
            return tlogCalc.GetNeedCalculateTagIndexs();
        }

        public List<string> ExtractRefTagNos(string expression)
        {
            // 正規表現によるタグNo抽出
            var ret = new List<string>();
            // A null expression gives an empty list.
            if (expression != null)
            {
                // Any exception from the regex work ends extraction, and the list collected so far
                // is returned.
                try
                {
                    // Patterns run in registration order, so results are grouped by pattern rather
                    // than by position in the expression, and repeats are kept. For example,
                    // tag("A") + tlogmax("B") + tag("A") gives A, A, B.
                    foreach (var pat in tagNoExtractRegexList)
                    {
                        // IgnoreCase lets TAG("X") match the same as tag("X").
                        var regex = new Regex(pat, RegexOptions.IgnoreCase);
                        for (var match = regex.Match(expression); match.Success; match = match.NextMatch())
                        {
                            int no = 0;
                            // Group 0 is the whole match and is skipped. Each registered pattern
                            // has one capture group, which holds the quoted tag number.
                            foreach (Group grp in match.Groups)
                            {
                                // もしないのであれば、正規表現を修正してください。
                                if (no > 0)
                                {
                                    ret.Add(grp.Value);
                                }
                                no++;
                            }
                        }
                    }
                }
                catch (Exception)
                {

                }
            }
            return ret;
        }

        /// <summary>
        /// 式を検査します。The expression is parsed with the registered functions and constants but
        /// not evaluated. A tlog call (tlogmax/min/pp/sum/ave) whose argument is a quoted tag number
        /// or a tag index sets hasVariableTagSymbol and returns that argument (string tag number or
        /// int index) in argTagInfo, for the TLOG registration.
        /// </summary>
        /// <returns>true: 有効, false: 不正 (errMsg に理由)</returns>
        public bool ValidMathExpression(string expression, ref string errMsg, ref bool hasVariableTagSymbol, ref object argTagInfo)
        {
            errMsg = "";
            hasVariableTagSymbol = false;
            argTagInfo = null;
            try
            {
                // Parses the expression against the registered constants and functions without
                // evaluating it, so functions such as startrecord don't raise events here.
                calculator.Build(expression);
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                return false;
            }
            // Only the first tlog call in the expression is reported. A quoted argument is
            // returned as a string and a bare digit argument as an int: tlogave(3) gives 3, and
            // tlogave("T1") gives "T1".
            var match = Regex.Match(expression, @"\btlog(?:max|min|pp|sum|ave)\s*\(\s*(?:""([^""]+)""|(\d+))\s*\)", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                hasVariableTagSymbol = true;
                if (match.Groups[1].Success)
                {
                    argTagInfo = match.Groups[1].Value;
                }
                else
                {
                    int tagIndex;
                    // A digit run too large for int makes TryParse fail. argTagInfo then stays
                    // null while hasVariableTagSymbol is true.
                    if (int.TryParse(match.Groups[2].Value, out tagIndex))
                    {
                        argTagInfo = tagIndex;
                    }
                }
            }
            return true;
        }

        // 演算子登録
        public virtual List<IFunction> MakeFunctionList()
        {
            var ret = new List<IFunction>();
            // Every function created below shares this one context. dataAccess is null until Setup
            // has run.
            var context = new MathContext()
            {
                Calculator = calculator, 
                DataAccess = dataAccess,
            };
            // Creates each type in this assembly whose GetInterface("IFunction") lookup succeeds,
            // using Activator.CreateInstance with no arguments.
            foreach (var type in System.Reflection.Assembly.GetExecutingAssembly().GetTypes())
            {
                if (type.GetInterface("IFunction") != null)
                {
                    var func = System.Activator.CreateInstance(type) as IFunction;
                    // A function is kept only when its Name and its Category are both non-empty.
                    if (func != null && func.Name.Length > 0 && CheckFunctionCategory(func.Category))
                    {
                        func.Context = context;
                        func.Initialize();
                        ret.Add(func);
                    }
                }
            }
            // Sorted by Category, then by OrderNo within the same category.
            ret.Sort(new Comparison<IFunction>((func1, func2) =>
                {
                    int t = func1.Category.CompareTo(func2.Category);
                    if (t == 0)
                    {
                        t = func1.OrderNo.CompareTo(func2.OrderNo);
                    }
                    return t;
                }
                )); 
            return ret;
        }

        // -------------------------------------------------------
        // 関数群

        // 式内の定数を登録する
        protected virtual void RegisteConsts()
        {
            calculator.AddConstant("NaN", double.NaN);
            // These are the largest and most negative finite doubles; CalcDataStatus maps them to
            // 0x0600 and 0x0700.
            calculator.AddConstant("POver", double.MaxValue);
            calculator.AddConstant("MOver", double.MinValue);

            // 計測周期(ミリ秒)
            calculator.AddConstant("interval", dataAccess.GetInterval());
        }

        // 式内の関数を登録する
        protected virtual void RegisteFunctions()
        {
            // 演算初期化
            calculator.AddFunction("resetmath", () => 
            {
                // 積算をリセットする
                if (ResetMathEvent != null)
                    ResetMathEvent.Invoke(this, null);

                // Each control function returns 1 so it can sit inside an expression. It only
                // raises its event with null event args, and does nothing when no handler is
                // attached.
                return 1;
            });

            // 記録記録
            calculator.AddFunction("startrecord", () =>
            {
                // 記録記録を開始する

                // イベント
                if(StartRecordEvent != null)
                    StartRecordEvent.Invoke(this, null);

                return 1;
            });

            calculator.AddFunction("stoprecord", () =>
            {
                // 記録を停止する

                // イベント
                if (StopRecordEvent != null)
                    StopRecordEvent.Invoke(this, null);

                return 1;
            });


            // 列記録
            calculator.AddFunction("startrecordraw", (start, length) =>
            {
                // 列記録を開始する

                // イベント
                if (StartRecordRawEvent != null)
                {
                    StartRecordRawArgs args = new StartRecordRawArgs();
                    args.Length = (int)length;
                    // Both arguments arrive as doubles and are cast to int, which truncates toward
                    // zero, so 2.9 becomes 2.
                    args.Start = (int)start;
                    StartRecordRawEvent.Invoke(this, args);
                }

                return 1;
            });

            calculator.AddFunction("stoprecordraw", () =>
            {
                // 記録を停止する

                // イベント
                if (StopRecordRawEvent != null)
                    StopRecordRawEvent.Invoke(this, null);

                return 1;
                
            });

            // 積算
            calculator.AddFunction("startintegrate", () =>
            {
                // 積算を開始する

                // イベント
                if (StartIntegrateEvent != null)
                    StartIntegrateEvent.Invoke(this, null);

                return 1;
            });

            calculator.AddFunction("stopintegrate", () =>
            {
                // 積算を停止する

                // イベント
                if (StopIntegrateEvent != null)
                    StopIntegrateEvent.Invoke(this, null);

                return 1;
            });

            // 現在値、現在の警報を参照する
            calculator.AddFunction("tag", tagIndex => 
            {
                // The numeric argument is cast to int; an index the data access rejects gives NaN.
                return dataAccess.GetNewestTagData((int)tagIndex);
            });
            calculator.AddFunction("tag__s", tagNo => 
            {
                // The __s variants take a tag number or comment string and resolve it with
                // GetTagIndex before the same read.
                return dataAccess.GetNewestTagData(dataAccess.GetTagIndex(tagNo)); 
            });
            calculator.AddFunction("pretag", tagIndex => 
            { 
                return dataAccess.GetPreTagData((int)tagIndex); 
            });
            calculator.AddFunction("pretag__s", tagNo => 
            { 
                return dataAccess.GetPreTagData(dataAccess.GetTagIndex(tagNo)); 
            });
            calculator.AddFunction("alarm", () => 
            { 
                // Tests every tag and all four low alarm bits.
                return dataAccess.GetNewestTagAlarm(-1, -1); 
            }); // Alarm Any
            calculator.AddFunction("alarm1", tagIndex => 
            {
                return dataAccess.GetNewestTagAlarm((int)tagIndex, -1);
            });
            calculator.AddFunction("alarm1__s", tagNo => 
            { 
                return dataAccess.GetNewestTagAlarm(dataAccess.GetTagIndex(tagNo), -1); 
            });
            calculator.AddFunction("alarm2", (tagIndex, alarmLevel) => 
            { 
                // alarmLevel selects a single bit; for example, 2 tests mask 4.
                return dataAccess.GetNewestTagAlarm((int)tagIndex, (int)alarmLevel);
            });
            calculator.AddFunction("alarm2__s", (tagNo, alarmLevel) => 
            { 
                return dataAccess.GetNewestTagAlarm(dataAccess.GetTagIndex(tagNo), (int)alarmLevel);
            });

            // 関数
            calculator.AddFunction("tlogmax", (double tagIndex) => 
            {
                // Each tlog function returns the TLOG value kept under currentMathTagIndex, the
                // math tag whose expression is being evaluated. The result therefore depends on
                // CalculateExpression having set that field.
                return tlogCalc.GetMax(currentMathTagIndex); 
            });
            calculator.AddFunction("tlogmax__s", (string tagNo) => 
            {
                return tlogCalc.GetMax(currentMathTagIndex); 
            });
            calculator.AddFunction("tlogmin", (double tagIndex) => 
            {
                return tlogCalc.GetMin(currentMathTagIndex); 
            });
            calculator.AddFunction("tlogmin__s", (string tagNo) => 
            {
                return tlogCalc.GetMin(currentMathTagIndex); 
            });
            calculator.AddFunction("tlogpp", (double tagIndex) => 
            {
                return tlogCalc.GetPP(currentMathTagIndex); 
            });
            calculator.AddFunction("tlogpp__s", (string tagNo) => 
            {
                return tlogCalc.GetPP(currentMathTagIndex); 
            });
            calculator.AddFunction("tlogsum", (double tagIndex) => 
            {
                return tlogCalc.GetSum(currentMathTagIndex); 
            });
            calculator.AddFunction("tlogsum__s", (string tagNo) => 
            {
                return tlogCalc.GetSum(currentMathTagIndex); 
            });
            calculator.AddFunction("tlogave", (double tagIndex) => {
                return tlogCalc.GetAve(currentMathTagIndex); 
            });
            calculator.AddFunction("tlogave__s", (string tagNo) => 
            {
                return tlogCalc.GetAve(currentMathTagIndex); 
            });

            // 移動平均値
            calculator.AddFunction("movave", (tagIndex, windowSize) =>
            {
                // The index form and the name form pass different keys to the moving-average
                // calculator: the double index or the tag string. Each key is passed together with
                // that tag's newest value and the newest data time.
                return MACalc.CalcMovingAverage(tagIndex, windowSize, dataAccess.GetNewestTagData((int)tagIndex), dataAccess.GetNewestDataTime());
            });
            calculator.AddFunction("movave__s", (tagNo, windowSize) =>
            {
                return MACalc.CalcMovingAverage(tagNo, windowSize, dataAccess.GetNewestTagData(dataAccess.GetTagIndex(tagNo)), dataAccess.GetNewestDataTime());
            });

            // 微分
            calculator.AddFunction("slope", (tagIndex, windowSize, calcInterval) =>
            {
                // Same pattern as movave, with calcInterval passed through to the slope calculator
                // as well.
                return slopeCalc.CalcSlope(tagIndex, windowSize, calcInterval, dataAccess.GetNewestTagData((int)tagIndex), dataAccess.GetNewestDataTime());
            });

            calculator.AddFunction("slope__s", (tagNo, windowSize, calcInterval) =>
            {
                return slopeCalc.CalcSlope(tagNo, windowSize, calcInterval, dataAccess.GetNewestTagData(dataAccess.GetTagIndex(tagNo)), dataAccess.GetNewestDataTime());
            });

        }

        // 式内のタグNo抽出用の正規表現を登録する
        protected virtual void RegisteTagNoExtractRegex()
        {
            // Each pattern captures the quoted tag number of one function, and the two-argument
            // forms stop at the comma, so alarm2("T1", 2) yields T1. The \b anchor keeps tag( from
            // matching inside pretag(.
            tagNoExtractRegexList.Add(@"\btag\s*\(\s*""([^""]+)""\s*\)");
            tagNoExtractRegexList.Add(@"\bpretag\s*\(\s*""([^""]+)""\s*\)");
            tagNoExtractRegexList.Add(@"\balarm1\s*\(\s*""([^""]+)""\s*\)");
            tagNoExtractRegexList.Add(@"\balarm2\s*\(\s*""([^""]+)""\s*,");
            tagNoExtractRegexList.Add(@"\btlogmax\s*\(\s*""([^""]+)""\s*\)");
            tagNoExtractRegexList.Add(@"\btlogmin\s*\(\s*""([^""]+)""\s*\)");
            tagNoExtractRegexList.Add(@"\btlogpp\s*\(\s*""([^""]+)""\s*\)");
            tagNoExtractRegexList.Add(@"\btlogsum\s*\(\s*""([^""]+)""\s*\)");
            tagNoExtractRegexList.Add(@"\btlogave\s*\(\s*""([^""]+)""\s*\)");
            tagNoExtractRegexList.Add(@"\bmovave\s*\(\s*""([^""]+)""\s*,");
            tagNoExtractRegexList.Add(@"\bslope\s*\(\s*""([^""]+)""\s*,");
        }


        // DataStatusを求める
        private ushort CalcDataStatus(double value)
        {
            ushort ret = 0;
            // NaN gives the NaN code; an infinity, like MaxValue or MinValue, gives the over-range
            // or under-range code.
            if (Double.IsNaN(value))
            {
                ret = 0x0200;
            }
            else if (Double.IsPositiveInfinity(value) || value == Double.MaxValue)
            {
                ret = 0x0600;   // $1 + $4 + POver
            }
            else if (Double.IsNegativeInfinity(value) || value == Double.MinValue)
            {
                ret = 0x0700;   // $1 + $4 + MOver
            }
            else
            {
                ret = 0x0000;
            }
            return ret;
        }

        private void SetStatus(MathStatus status)
        {
            this.Status = status;
        }

        private bool CheckFunctionCategory(String category)
        {
            // An empty category excludes the function from MakeFunctionList.
            return category.Length > 0;
        }

    }
}
