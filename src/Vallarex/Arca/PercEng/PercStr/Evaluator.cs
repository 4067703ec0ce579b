/*
 * Turns a discount string, a run of signed numbers, into one decimal and into canonical text, and
 * compares two such strings by value. parseTerms parses the text with the PercStr grammar and
 * pairs each number with its collapsed sign. Evaluate combines the signed terms according to the
 * Mode, either summing them or multiplying them as percentage factors. Comparisons evaluate both
 * sides with last-sign-wins collapsing and round each result to eight decimals before comparing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Antlr4.Runtime;
using Vallarex.Arca.PercEng.PercStrSymb;
using Vallarex.Arca.PercEng.Shared;
using static Vallarex.Arca.PercEng.Parser.PercStrParser;

namespace Vallarex.Arca.PercEng.PercStr
{
    /// <summary>
    /// Evaluates and normalizes discount strings such as "10+5", in one of three modes.
    /// </summary>
    public class Evaluator : IEvaluator
    {
        public enum Mode
        {
            /// <summary>Chained discounts: "10+5" gives 14.5.</summary>
            CumulativeDecrement,
            /// <summary>Sum of the terms: "10+5" gives 15.</summary>
            NormalArithmetic,
            /// <summary>Chained increases: "10+5" gives 15.5.</summary>
            CumulativeIncrement
        }

        /// <summary>
        /// Decimals kept by comparisons, as in afn_PercStrEvaluate_clr's result.
        /// </summary>
        const int ComparableDecimals = 8;

        /// <summary>
        /// Fixed at construction, it decides how Evaluate combines terms and therefore how every
        /// comparison ranks strings.
        /// </summary>
        private readonly Mode mode;

        public Evaluator(Mode mode)
        {
            this.mode = mode;
        }

        public decimal Evaluate(string expression)
        {
            // By default a run of signs collapses to its last sign.
            return Evaluate(expression, true);
        }

        public decimal Evaluate(string expression, bool useLastSignWins)
        {
            // Blank text counts as no discount and gives 0 in every mode.
            if (string.IsNullOrWhiteSpace(expression))
                return 0m;

            var terms = parseTerms(expression, useLastSignWins)
                .Select(t => t.Sign == "-" ? -toDecimal(t.Number) : toDecimal(t.Number));

            switch (mode)
            {
                case Mode.NormalArithmetic:
                    return terms.Sum();
                case Mode.CumulativeDecrement:
                    // Each term multiplies what remains: for "10+5", 1 - 0.9 * 0.95 = 0.145, times
                    // 100 gives 14.5. A negative term raises the factor, so "-10" gives (1 - 1.1)
                    // * 100 = -10.
                    return (1m - terms.Aggregate(1m, (product, t) => product * (1m - t / 100m))) * 100m;
                case Mode.CumulativeIncrement:
                    // For "10+5", 1.1 * 1.05 = 1.155, so the result is 15.5.
                    return (terms.Aggregate(1m, (product, t) => product * (1m + t / 100m)) - 1m) * 100m;
                default:
                    // Reached only with a Mode value outside the three named ones, such as a cast
                    // integer.
                    throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unsupported mode");
            }
        }

        /// <summary>
        /// Canonical text: no spaces, sign runs collapsed, no leading '+', normalized numbers.
        /// </summary>
        public string Normalize(string expression)
        {
            if (string.IsNullOrWhiteSpace(expression))
                return "";

            var text = new StringBuilder();
            foreach (var term in parseTerms(expression, true))
            {
                // The first term's sign is written only when it is '-', so "+10+5" becomes "10+5"
                // while "-10+5" keeps its leading minus.
                if (term.Sign == "-" || text.Length > 0)
                    text.Append(term.Sign);
                // DEC() separates numbers written with a decimal mark from integers, which the two
                // normalizers treat differently.
                text.Append(term.Number.DEC() != null
                    ? NumberNormalizer.NormalizeDecimal(term.Number.GetText())
                    : NumberNormalizer.NormalizeInteger(term.Number.GetText()));
            }
            return text.ToString();
        }

        public decimal ToComparableValue(decimal value)
        {
            // A value such as 14.5000000001 becomes 14.50000000, and a midpoint rounds away from
            // zero.
            return Math.Round(value, ComparableDecimals, MidpointRounding.AwayFromZero);
        }

        public bool CompareEq(string left, string right) => compare(left, right) == 0;
        public bool CompareNe(string left, string right) => compare(left, right) != 0;
        public bool CompareLt(string left, string right) => compare(left, right) < 0;
        public bool CompareLe(string left, string right) => compare(left, right) <= 0;
        public bool CompareGt(string left, string right) => compare(left, right) > 0;
        public bool CompareGe(string left, string right) => compare(left, right) >= 0;

        int compare(string left, string right)
        {
            // Both sides use the default sign collapsing. A blank side counts as 0, and text that
            // does not parse throws SyntaxErrorException.
            return ToComparableValue(Evaluate(left)).CompareTo(ToComparableValue(Evaluate(right)));
        }

        static decimal toDecimal(NumberContext number)
        {
            // The number's text carries no sign, because the caller applies the term's sign.
            return decimal.Parse(number.GetText().Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Each number with its collapsed sign; throws SyntaxErrorException for bad text.
        /// </summary>
        static IEnumerable<(string Sign, NumberContext Number)> parseTerms(string expression, bool useLastSignWins)
        {
            var lexer = new Parser.PercStrLexer(new AntlrInputStream(expression));
            var parser = new Parser.PercStrParser(new CommonTokenStream(lexer));
            parser.RemoveErrorListeners();
            var errorListener = new ErrorListener();
            parser.AddErrorListener(errorListener);

            var tree = parser.percStr();
            if (errorListener.HasErrors)
                throw new SyntaxErrorException(errorListener.Errors);

            // A leading run of signs stands before the first number; each later number follows one.
            var signs = tree.signs().Select(s => s.GetText()).ToList();
            // When the text starts with a number there is one fewer sign run than numbers, so an
            // empty sign goes first. For "10+5" the runs ["+"] become ["", "+"] to match the
            // numbers 10 and 5.
            if (signs.Count < tree.number().Length)
                signs.Insert(0, "");
            // Sign runs and numbers are paired by index. Evaluate and Normalize treat any sign
            // other than "-" as positive.
            return tree.number().Select((number, i) => (SignSequenceHelper.CollapseSign(signs[i], useLastSignWins), number)).ToList();
        }
    }
}
