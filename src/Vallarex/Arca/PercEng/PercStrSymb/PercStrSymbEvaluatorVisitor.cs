/*
 * Evaluates a PercStrSymb parse tree into a result string, where "" means no value. Numbers are
 * normalized, and identifiers are fetched from the value provider and passed through a PercStr
 * evaluator. Additions and subtractions are combined symbolically, by joining signed operand
 * strings rather than computing a sum. Ordering, equality and zero tests are delegated to the
 * injected comparer. Boolean rules return bool.ToString() text, which IIF and negation read back.
 */
using Antlr4.Runtime;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;
using System;
using System.Linq;
using Vallarex.Arca.BLS.Shared.Extensions;
using Vallarex.Arca.PercEng.Interfaces;
using Vallarex.Arca.PercEng.PercStr;
using static Vallarex.Arca.PercEng.Parser.PercStrSymbParser;

namespace Vallarex.Arca.PercEng.PercStrSymb
{
    internal class PercStrSymbEvaluatorVisitor : Parser.PercStrSymbBaseVisitor<string>
    {
        private readonly IValueProvider valueProvider;
        private readonly PercStr.Evaluator normalizer;
        private readonly bool useLastSignWins;
        private readonly PercStr.IEvaluator exprComparer;

        public PercStrSymbEvaluatorVisitor(IValueProvider valueProvider, PercStr.IEvaluator exprComparer, bool useLastSignWins = true)
        {
            this.exprComparer = exprComparer;
            this.valueProvider = valueProvider ?? throw new ArgumentNullException(nameof(valueProvider));
            // The identifier normalizer always uses CumulativeDecrement mode, whatever comparer is
            // injected.
            this.normalizer = new PercStr.Evaluator(PercStr.Evaluator.Mode.CumulativeDecrement);
            this.useLastSignWins = useLastSignWins;
        }

        public override string VisitPercStrSymb(PercStrSymbContext context)
        {
            var expr = context.expr();

            if (expr == null)
                return "";

            // Leading '+' signs are removed, then any all-zero value collapses, so "+0.0" becomes
            // "0".
            return emptyIfOnlyZeros(Visit(expr).TrimStart('+'));
        }

        public override string VisitTrailingNoise([NotNull] TrailingNoiseContext context)
        {
            return "";
        }

        public override string VisitUnaryExpr([NotNull] UnaryExprContext context)
        {
            // The operator token may hold several signs; "--" collapses to "-" when the last sign
            // wins and to "+" by parity.
            var sign = SignSequenceHelper.CollapseSign(context.op.GetText(), useLastSignWins);
            var val = Visit(context.expr());
            // A minus flips every sign inside the operand, so "5+3" becomes "-5-3".
            return sign == "+" ? val : invertSign(val);
        }

        public override string VisitAddSubExpr([NotNull] AddSubExprContext context)
        {
            // In concat, "" and "0" act as neutral operands: "0" plus "" gives "0", and "" minus
            // "3" gives "-3".
            string concat(string left, string right, string op)
            {
                if (left == "0")
                {
                    if (right == "") return "0";
                    if (right == "0") return "0";
                    // A zero left side with a real right side is dropped, so the result is the
                    // signed right side alone.
                    left = "";
                }

                if (left == "")
                {
                    if (right == "") return "";
                    if (right == "0") return "0";
                    if (op == "+") return right;
                    return invertSign(right);
                }

                if (right == "" || right == "0") return left;

                switch (op)
                {
                    case "+":
                        {
                            var firstRight = right[0];
                            var hasSign = firstRight == '+' || firstRight == '-';
                            // A right side that already starts with a sign is appended as it is:
                            // "5" and "-3" give "5-3", while "5" and "3" give "5+3".
                            return hasSign ? left + right : left + "+" + right;
                        }
                    case "-":
                        // Subtraction negates the whole right string: "5" minus "3-2" gives
                        // "5-3+2".
                        return left + invertSign(right);
                    default:
                        throw new ArgumentOutOfRangeException(nameof(op), op, "Operator must be '+' or '-'");
                }
            }

            var left = Visit(context.expr(0));
            var right = Visit(context.expr(1));

            // Operands are collapsed first so that values like "0.00" reach the "0" checks in
            // concat.
            var leftEmptyIfZero = emptyIfOnlyZeros(left);
            right = emptyIfOnlyZeros(right);
            var op = SignSequenceHelper.CollapseSign(context.op.GetText(), useLastSignWins);

            return concat(leftEmptyIfZero, right, op);
        }

        public override string VisitOrExpr([NotNull] OrExprContext context)
        {
            var left = Visit(context.expr(0));
            var right = Visit(context.expr(1));

            // Returns the left value unless it is empty; both sides are visited either way.
            return left == "" ? right : left;
        }

        public override string VisitWrapExpr([NotNull] WrapExprContext context)
        {
            return Visit(context.expr());
        }

        public override string VisitMinFn(MinFnContext context)
        {
            var result = context.expr().Select(Visit).ToArray();

            if (result.Length == 1)
                return result[0];

            var minIndex = 0;

            for (int i = 1; i < result.Length; i++)
            {
                // Only a strictly smaller value replaces the current one, so among equal minima
                // the first argument wins; all arguments are evaluated beforehand.
                if (this.exprComparer.CompareLt(result[i], result[minIndex]))
                {
                    minIndex = i;
                }
            }

            return result[minIndex];
        }

        public override string VisitMaxFn(MaxFnContext context)
        {
            var result = context.expr().Select(Visit).ToArray();

            if (result.Length == 1)
                return result[0];

            var maxIndex = 0;

            for (int i = 1; i < result.Length; i++)
            {
                // As with MIN, ties keep the earliest argument.
                if (this.exprComparer.CompareGt(result[i], result[maxIndex]))
                {
                    maxIndex = i;
                }
            }


            return result[maxIndex];
        }

        public override string VisitIifFn(IifFnContext context)
        {
            var condition = Visit(context.boolExpr());
            // The condition text is compared with "True", so "" or any other text selects the
            // second branch; only the chosen branch is visited.
            return condition == true.ToString()
                ? Visit(context.expr(0))
                : Visit(context.expr(1));
        }

        public override string VisitCoalesceFn(CoalesceFnContext context)
        {
            // Arguments are visited in order, and visiting stops at the first non-empty result.
            foreach (ExprContext item in context.expr())
            {
                var result = Visit(item);
                if (result != "")
                    return result;
            }

            return "";
        }

        public override string VisitInteger(IntegerContext context)
        {
            return NumberNormalizer.NormalizeInteger(context.GetText());
        }

        public override string VisitDecimal(DecimalContext context)
        {
            return NumberNormalizer.NormalizeDecimal(context.GetText());
        }

        public override string VisitId(IdContext context)
        {
            var valor = valueProvider.GetValue(context.GetText());
            // The provider's raw value goes through the PercStr normalizer before use.
            return normalizer.Normalize(valor);
        }

        public override string VisitCompareExpr([NotNull] CompareExprContext context)
        {
            var leftStr = Visit(context.expr(0));
            var rightStr = Visit(context.expr(1));
            var op = context.op.Text;

            // An operator outside the listed forms throws NotImplementedException; "<>" and "!="
            // behave the same.
            bool result = op switch
            {
                "=" => this.exprComparer.CompareEq(leftStr, rightStr),
                ">" => this.exprComparer.CompareGt(leftStr, rightStr),
                "<" => this.exprComparer.CompareLt(leftStr, rightStr),
                ">=" => this.exprComparer.CompareGe(leftStr, rightStr),
                "<=" => this.exprComparer.CompareLe(leftStr, rightStr),
                "!=" => this.exprComparer.CompareNe(leftStr, rightStr),
                "<>" => this.exprComparer.CompareNe(leftStr, rightStr),
                _ => throw new NotImplementedException(),
            };

            return result.ToString();
        }

        public override string VisitIsEmptyFn([NotNull] IsEmptyFnContext context)
        {
            // Whitespace-only results count as empty.
            return (string.IsNullOrWhiteSpace(Visit(context.expr())))
                .ToString();
        }

        public override string VisitIsZeroFn([NotNull] IsZeroFnContext context)
        {
            var value = Visit(context.expr());

            // An empty value is not treated as zero, so ISZERO of a missing value is "False".
            if (string.IsNullOrWhiteSpace(value))
                return false.ToString();

            var parsed = this.exprComparer.Evaluate(value);

            // The comparer parses the text, and its comparable decimal is tested against zero.
            return (this.exprComparer.ToComparableValue(parsed) == decimal.Zero).ToString();
        }

        public override string VisitNegateExpr([NotNull] NegateExprContext context)
        {
            // bool.Parse accepts only true or false text, ignoring case; any other operand text
            // throws FormatException.
            return (!bool.Parse(Visit(context.boolExpr())))
                .ToString();
        }

        /// <summary>
        /// Transforma em vazio, caso o valor seja numérico e vazio.
        /// Mantém como não vazio, valores presentes.
        /// Mantém o zero numérico, como numérico.
        /// </summary>
        static string emptyIfOnlyZeros(string s)
        {
            if (s == "0") return s;
            // "-0.0" trims to nothing and, because it contains a '0', becomes "0"; "+" trims to
            // nothing with no '0' and becomes ""; "10" stays "10".
            var r = s.Trim('0', '+', '-', '.', ' ') == "" ? "" : s;
            if (r == "" && s.Contains('0')) r = "0";
            return r;
        }


        static string invertSign(string s)
        {
            if (s == "") return s;

            var firstchar = s[0];
            // An unsigned start gets an explicit '+' so that the flip gives it a '-': "5" becomes
            // "-5", while "-5" becomes "+5".
            if (firstchar != '-' && firstchar != '+')
            {
                s = "+" + s;
            }

            var chars = s.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                chars[i] = chars[i] switch
                {
                    '+' => '-',
                    '-' => '+',
                    _ => chars[i]
                };
            }

            return new string(chars);
        }
    }
}
