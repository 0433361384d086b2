// Stands in for the Jace library (Jace.CalculationEngine, the modified fork the math parts were built
// against): parses infix formulas by recursive descent and evaluates them. Only the members the
// product calls are here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jace.Execution;

namespace Jace
{
    /// <summary>
    /// Evaluates formulas such as <c>tag("A1")*2+1</c> or <c>IF(tag(0)&gt;3, 1, 0)</c>.
    /// Names of functions and constants are case-insensitive. A call whose first argument is a
    /// "quoted" text goes to the function registered as <c>name__s</c>. Comparisons and
    /// <c>&amp;&amp;</c>/<c>||</c> give 1 or 0. A bad formula or an unknown name throws
    /// <see cref="ParseException"/>.
    /// </summary>
    public class CalculationEngine
    {
        /// <summary>Suffix of the overload that takes a text first argument.</summary>
        internal const string StringOverloadSuffix = "__s";

        private readonly Dictionary<string, FunctionInfo> functions = new Dictionary<string, FunctionInfo>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, double> constants = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Func<double>> cache = new Dictionary<string, Func<double>>(StringComparer.Ordinal);
        private readonly object sync = new object();
        private readonly bool cacheEnabled;

        /// <param name="isDoubleNaNPickOut">true: MAX, MIN, AVG and MEDIAN leave NaN arguments out
        /// (NaN only when every argument is NaN); false: a NaN argument makes the result NaN.</param>
        public CalculationEngine(CultureInfo cultureInfo, ExecutionMode executionMode, bool cacheEnabled,
            bool optimizerEnabled, bool adjustVariableCase, bool isDoubleNaNPickOut)
            : this(cultureInfo, executionMode, cacheEnabled, optimizerEnabled, adjustVariableCase, true, true, isDoubleNaNPickOut)
        {
        }

        /// <param name="defaultFunctions">true: the built-in functions (ABS, AVG, IF, SIN ...) are registered.</param>
        /// <param name="defaultConstants">true: the constants pi and e are registered.</param>
        public CalculationEngine(CultureInfo cultureInfo, ExecutionMode executionMode, bool cacheEnabled,
            bool optimizerEnabled, bool adjustVariableCase, bool defaultFunctions, bool defaultConstants, bool isDoubleNaNPickOut)
        {
            Culture = cultureInfo ?? CultureInfo.CurrentCulture;
            IsDoubleNaNPickOut = isDoubleNaNPickOut;
            this.cacheEnabled = cacheEnabled;
            if (defaultFunctions)
            {
                BuiltInFunctions.Register(this);
            }
            if (defaultConstants)
            {
                constants["pi"] = System.Math.PI;
                constants["e"] = System.Math.E;
            }
        }

        internal CultureInfo Culture { get; }

        internal bool IsDoubleNaNPickOut { get; }

        /// <summary>
        /// Parses (or takes from the cache) and evaluates the formula.
        /// </summary>
        public double Calculate(string formulaText)
        {
            return Build(formulaText)();
        }

        /// <summary>
        /// Parses the formula without evaluating it. Throws <see cref="ParseException"/> on bad
        /// syntax, an unknown function or constant, or a wrong argument count.
        /// </summary>
        public Func<double> Build(string formulaText)
        {
            if (string.IsNullOrWhiteSpace(formulaText))
            {
                throw new ParseException("The formula is empty.");
            }
            lock (sync)
            {
                Func<double> compiled;
                if (cacheEnabled && cache.TryGetValue(formulaText, out compiled))
                {
                    return compiled;
                }
                compiled = new FormulaParser(this, formulaText).Parse();
                if (cacheEnabled)
                {
                    cache[formulaText] = compiled;
                }
                return compiled;
            }
        }

        /// <summary>
        /// Adds or replaces a constant usable by name in formulas.
        /// </summary>
        public void AddConstant(string constantName, double value)
        {
            lock (sync)
            {
                constants[constantName] = value;
                cache.Clear();
            }
        }

        public void AddFunction(string functionName, Func<double> function)
        {
            Register(functionName, 0, a => function());
        }

        public void AddFunction(string functionName, Func<double, double> function)
        {
            Register(functionName, 1, a => function(a[0]));
        }

        public void AddFunction(string functionName, Func<double, double, double> function)
        {
            Register(functionName, 2, a => function(a[0], a[1]));
        }

        public void AddFunction(string functionName, Func<double, double, double, double> function)
        {
            Register(functionName, 3, a => function(a[0], a[1], a[2]));
        }

        public void AddFunction(string functionName, Func<string, double> function)
        {
            Register(functionName, new FunctionInfo(1, (s, a) => function(s)));
        }

        public void AddFunction(string functionName, Func<string, double, double> function)
        {
            Register(functionName, new FunctionInfo(2, (s, a) => function(s, a[0])));
        }

        public void AddFunction(string functionName, Func<string, double, double, double> function)
        {
            Register(functionName, new FunctionInfo(3, (s, a) => function(s, a[0], a[1])));
        }

        /// <summary>
        /// Adds a function taking any number of arguments.
        /// </summary>
        public void AddFunction(string functionName, DynamicFunc<double, double> functionDelegate)
        {
            Register(functionName, -1, a => functionDelegate(a));
        }

        internal void Register(string functionName, int argCount, Func<double[], double> function)
        {
            Register(functionName, new FunctionInfo(argCount, function));
        }

        internal void Register(string functionName, FunctionInfo info)
        {
            if (string.IsNullOrEmpty(functionName))
            {
                throw new ArgumentException("A function needs a name.", nameof(functionName));
            }
            lock (sync)
            {
                functions[functionName] = info;
                cache.Clear();
            }
        }

        internal bool TryGetFunction(string name, out FunctionInfo info)
        {
            return functions.TryGetValue(name, out info);
        }

        internal bool TryGetConstant(string name, out double value)
        {
            return constants.TryGetValue(name, out value);
        }
    }

    /// <summary>
    /// A registered function: its argument count (-1 = any number) and how it is called.
    /// </summary>
    internal class FunctionInfo
    {
        public FunctionInfo(int argCount, Func<double[], double> numeric)
        {
            ArgCount = argCount;
            Numeric = numeric;
        }

        /// <summary>For a <c>name__s</c> overload; argCount counts the text argument too.</summary>
        public FunctionInfo(int argCount, Func<string, double[], double> withText)
        {
            ArgCount = argCount;
            WithText = withText;
        }

        public int ArgCount { get; }
        public Func<double[], double> Numeric { get; }
        public Func<string, double[], double> WithText { get; }
        /// <summary>Variadic built-ins need at least one argument.</summary>
        public int MinArgCount { get; set; }
        /// <summary>IF: only the chosen branch is evaluated.</summary>
        public bool IsConditional { get; set; }
    }
}
