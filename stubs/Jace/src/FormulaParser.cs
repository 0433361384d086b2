// Stands in for the Jace library: the formula reader (tokenizer and AST builder of Jace), written as a
// recursive-descent parser that turns a formula into a delegate.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Jace
{
    /// <summary>
    /// Grammar, lowest precedence first (as Jace: unary minus binds tighter than ^, so -2^2 = 4):
    ///   or      := and ('||' and)*
    ///   and     := compare ('&amp;&amp;' compare)*
    ///   compare := sum (('&lt;' | '&lt;=' | '&gt;' | '&gt;=' | '==' | '!=') sum)*
    ///   sum     := product (('+' | '-') product)*
    ///   product := power (('*' | '/' | '%') power)*
    ///   power   := signed ('^' power)?
    ///   signed  := ('-' | '+') signed | primary
    ///   primary := number | name | name '(' [argument (sep argument)*] ')' | '(' or ')'
    ///   argument := "text" | or
    /// Numbers use the culture's decimal separator; arguments are separated by the culture's list
    /// separator (',' when it equals the decimal separator).
    /// </summary>
    internal class FormulaParser
    {
        private readonly CalculationEngine engine;
        private readonly string text;
        private readonly char decimalSeparator;
        private readonly char argumentSeparator;
        private int pos;

        public FormulaParser(CalculationEngine engine, string text)
        {
            this.engine = engine;
            this.text = text;
            decimalSeparator = engine.Culture.NumberFormat.NumberDecimalSeparator[0];
            string listSeparator = engine.Culture.TextInfo.ListSeparator;
            argumentSeparator = (string.IsNullOrEmpty(listSeparator) || listSeparator[0] == decimalSeparator) ? ',' : listSeparator[0];
            if (argumentSeparator == decimalSeparator)
            {
                argumentSeparator = ';';
            }
        }

        /// <summary>
        /// Returns nested closures that re-evaluate the whole formula on each call, whatever
        /// execution mode or optimizer flag the engine was given. Jace itself, in Compiled mode,
        /// compiles the formula into a delegate through expression trees, and with the optimizer on
        /// it first folds constant parts such as 2*3 into one value.
        /// </summary>
        public Func<double> Parse()
        {
            Func<double> result = ParseOr();
            SkipSpaces();
            if (pos < text.Length)
            {
                throw Error(string.Format("Unexpected '{0}'", text[pos]));
            }
            return result;
        }

        private Func<double> ParseOr()
        {
            Func<double> left = ParseAnd();
            while (Accept("||"))
            {
                Func<double> a = left, b = ParseAnd();
                left = () => (a() != 0 || b() != 0) ? 1 : 0;
            }
            return left;
        }

        private Func<double> ParseAnd()
        {
            Func<double> left = ParseCompare();
            while (Accept("&&"))
            {
                Func<double> a = left, b = ParseCompare();
                left = () => (a() != 0 && b() != 0) ? 1 : 0;
            }
            return left;
        }

        private Func<double> ParseCompare()
        {
            Func<double> left = ParseSum();
            while (true)
            {
                Func<double> a = left;
                if (Accept("<="))
                {
                    Func<double> b = ParseSum();
                    left = () => a() <= b() ? 1 : 0;
                }
                else if (Accept(">="))
                {
                    Func<double> b = ParseSum();
                    left = () => a() >= b() ? 1 : 0;
                }
                else if (Accept("=="))
                {
                    Func<double> b = ParseSum();
                    left = () => a() == b() ? 1 : 0;
                }
                else if (Accept("!="))
                {
                    Func<double> b = ParseSum();
                    left = () => a() != b() ? 1 : 0;
                }
                else if (Accept("<"))
                {
                    Func<double> b = ParseSum();
                    left = () => a() < b() ? 1 : 0;
                }
                else if (Accept(">"))
                {
                    Func<double> b = ParseSum();
                    left = () => a() > b() ? 1 : 0;
                }
                else
                {
                    return left;
                }
            }
        }

        private Func<double> ParseSum()
        {
            Func<double> left = ParseProduct();
            while (true)
            {
                Func<double> a = left;
                if (Accept("+"))
                {
                    Func<double> b = ParseProduct();
                    left = () => a() + b();
                }
                else if (Accept("-"))
                {
                    Func<double> b = ParseProduct();
                    left = () => a() - b();
                }
                else
                {
                    return left;
                }
            }
        }

        private Func<double> ParseProduct()
        {
            Func<double> left = ParsePower();
            while (true)
            {
                Func<double> a = left;
                if (Accept("*"))
                {
                    Func<double> b = ParsePower();
                    left = () => a() * b();
                }
                else if (Accept("/"))
                {
                    Func<double> b = ParsePower();
                    left = () => a() / b();
                }
                else if (Accept("%"))
                {
                    Func<double> b = ParsePower();
                    left = () => a() % b();
                }
                else
                {
                    return left;
                }
            }
        }

        private Func<double> ParsePower()
        {
            Func<double> basis = ParseSigned();
            if (Accept("^"))
            {
                // Right-associative: 2^3^2 = 2^9.
                Func<double> exponent = ParsePower();
                return () => System.Math.Pow(basis(), exponent());
            }
            return basis;
        }

        private Func<double> ParseSigned()
        {
            if (Accept("-"))
            {
                Func<double> operand = ParseSigned();
                return () => -operand();
            }
            if (Accept("+"))
            {
                return ParseSigned();
            }
            return ParsePrimary();
        }

        private Func<double> ParsePrimary()
        {
            SkipSpaces();
            if (pos >= text.Length)
            {
                throw Error("Unexpected end of formula");
            }
            char c = text[pos];
            if (c == '(')
            {
                pos++;
                Func<double> inner = ParseOr();
                Expect(')');
                return inner;
            }
            if (char.IsDigit(c) || (c == decimalSeparator && pos + 1 < text.Length && char.IsDigit(text[pos + 1])))
            {
                double value = ReadNumber();
                return () => value;
            }
            if (char.IsLetter(c) || c == '_')
            {
                string name = ReadName();
                SkipSpaces();
                if (pos < text.Length && text[pos] == '(')
                {
                    pos++;
                    return ParseCall(name);
                }
                double constant;
                if (!engine.TryGetConstant(name, out constant))
                {
                    throw Error(string.Format("Unknown name '{0}'", name));
                }
                return () => constant;
            }
            if (c == '"')
            {
                throw Error("A quoted text may only stand as a function's first argument");
            }
            throw Error(string.Format("Unexpected '{0}'", c));
        }

        /// <summary>
        /// Reads the arguments after "name(" and binds the registered function. A "text" first
        /// argument selects the name__s overload.
        /// </summary>
        private Func<double> ParseCall(string name)
        {
            string textArgument = null;
            var args = new List<Func<double>>();
            SkipSpaces();
            if (!Accept(")"))
            {
                do
                {
                    SkipSpaces();
                    if (pos < text.Length && text[pos] == '"')
                    {
                        if (args.Count > 0 || textArgument != null)
                        {
                            throw Error(string.Format("'{0}' takes a quoted text only as its first argument", name));
                        }
                        textArgument = ReadText();
                    }
                    else
                    {
                        args.Add(ParseOr());
                    }
                }
                while (Accept(argumentSeparator.ToString()));
                Expect(')');
            }

            FunctionInfo info;
            int count = args.Count + (textArgument != null ? 1 : 0);
            if (textArgument != null)
            {
                if (!engine.TryGetFunction(name + CalculationEngine.StringOverloadSuffix, out info) || info.WithText == null)
                {
                    throw Error(string.Format(engine.TryGetFunction(name, out info)
                        ? "Function '{0}' takes no quoted text" : "Unknown function '{0}'", name));
                }
            }
            else if (!engine.TryGetFunction(name, out info) || info.Numeric == null)
            {
                throw Error(string.Format("Unknown function '{0}'", name));
            }
            if ((info.ArgCount >= 0 && count != info.ArgCount) || count < info.MinArgCount)
            {
                throw Error(string.Format("Function '{0}' takes {1} argument(s), not {2}", name,
                    info.ArgCount >= 0 ? info.ArgCount.ToString() : "at least " + info.MinArgCount, count));
            }

            Func<double>[] argFuncs = args.ToArray();
            if (info.IsConditional)
            {
                Func<double> condition = argFuncs[0], whenTrue = argFuncs[1], whenFalse = argFuncs[2];
                return () => condition() != 0 ? whenTrue() : whenFalse();
            }
            if (textArgument != null)
            {
                Func<string, double[], double> withText = info.WithText;
                string textValue = textArgument;
                return () => withText(textValue, Evaluate(argFuncs));
            }
            Func<double[], double> numeric = info.Numeric;
            return () => numeric(Evaluate(argFuncs));
        }

        private static double[] Evaluate(Func<double>[] argFuncs)
        {
            var values = new double[argFuncs.Length];
            for (int i = 0; i < argFuncs.Length; i++)
            {
                values[i] = argFuncs[i]();
            }
            return values;
        }

        private double ReadNumber()
        {
            int start = pos;
            while (pos < text.Length && char.IsDigit(text[pos]))
            {
                pos++;
            }
            if (pos < text.Length && text[pos] == decimalSeparator)
            {
                pos++;
                while (pos < text.Length && char.IsDigit(text[pos]))
                {
                    pos++;
                }
            }
            if (pos < text.Length && (text[pos] == 'e' || text[pos] == 'E'))
            {
                int mark = pos;
                pos++;
                if (pos < text.Length && (text[pos] == '+' || text[pos] == '-'))
                {
                    pos++;
                }
                if (pos < text.Length && char.IsDigit(text[pos]))
                {
                    while (pos < text.Length && char.IsDigit(text[pos]))
                    {
                        pos++;
                    }
                }
                else
                {
                    pos = mark;
                }
            }
            string token = text.Substring(start, pos - start);
            double value;
            if (!double.TryParse(token, NumberStyles.Float, engine.Culture, out value))
            {
                throw Error(string.Format("Bad number '{0}'", token));
            }
            return value;
        }

        private string ReadName()
        {
            int start = pos;
            while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_'))
            {
                pos++;
            }
            return text.Substring(start, pos - start);
        }

        private string ReadText()
        {
            int start = ++pos;
            while (pos < text.Length && text[pos] != '"')
            {
                pos++;
            }
            if (pos >= text.Length)
            {
                throw Error("Missing closing '\"'");
            }
            return text.Substring(start, pos++ - start);
        }

        private bool Accept(string token)
        {
            SkipSpaces();
            if (string.CompareOrdinal(text, pos, token, 0, token.Length) == 0)
            {
                pos += token.Length;
                return true;
            }
            return false;
        }

        private void Expect(char c)
        {
            if (!Accept(c.ToString()))
            {
                throw Error(pos < text.Length ? string.Format("Expected '{0}' but found '{1}'", c, text[pos])
                    : string.Format("Expected '{0}' at the end", c));
            }
        }

        private void SkipSpaces()
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos]))
            {
                pos++;
            }
        }

        private ParseException Error(string message)
        {
            return new ParseException(string.Format("{0} at position {1} of \"{2}\".", message, pos + 1, text));
        }
    }
}
