/*
 * Exercises the symbolic discount formulas through the SQL CLR routines and the PercStrSymb
 * evaluator. Only numbers and the sconto and provvigione1 arguments are used, so no database row
 * is read. The tests cover normalization for each target, validation, sign collapsing, empty
 * versus zero values, the | and COALESCE fallbacks, MIN and MAX by value, IIF comparisons and the
 * positions carried by syntax errors. Error is the text the routines return when a formula cannot
 * be handled.
 */
using System.Linq;
using Vallarex.Arca.PercEng.SqlClr;
using Xunit;
using SyntaxErrorException = Vallarex.Arca.PercEng.Shared.SyntaxErrorException;
using Target = Vallarex.Arca.PercEng.PercStrSymbValueProvider.Target;

namespace Vallarex.Arca.PercEng.Tests
{
    /// <summary>
    /// Symbolic formulas with numbers and the sconto/provvigione1 arguments only: no database.
    /// </summary>
    public class PercStrSymbTests
    {
        const string Error = "-0.000000";

        /// <summary>
        /// Defaults to target 3, and sconto and provvigione1 supply the values of the Sconto and
        /// Provvigione1 variables.
        /// </summary>
        static string evaluate(string formula, int target = 3, string sconto = null, string provvigione1 = null)
        {
            return SqlClrRoutines.PercStrSymbEvaluate(formula, target, false, "", null, sconto: sconto, provvigione1: provvigione1);
        }

        [Fact]
        public void NormalizeWritesCanonicalTextForEachTarget()
        {
            // Redundant parentheses and zeros are dropped and names take their canonical case. The
            // "+ -" pair collapses to "-" and the trailing "+" is dropped.
            Assert.Equal("MAX(Cliente, 5.5) - Articolo", SqlClrRoutines.DoRig_ScontoProvv_Normalize("max(cliente,((05.50)))+ -ARTICOLO +", 1));
            // The three '!' collapse to one, parentheses around a single operand go, and a
            // one-argument COALESCE becomes its argument.
            Assert.Equal("IIF(!ISEMPTY(Cliente), Cliente | 3, Documento)", SqlClrRoutines.DoTes_Sconto_Normalize("iif(!!!isempty(cliente),(cliente|3),coalesce(documento))"));
            Assert.Equal("ListinoScaglione + (-2 - Cliente)", SqlClrRoutines.VBSconR_Sconto_Normalize("listinoscaglione+(-2-cliente)", 2));
        }

        [Fact]
        public void NormalizeGivesTheErrorMarkerForAForbiddenNameBadSyntaxOrALongText()
        {
            Assert.Equal("Sconto + 1", SqlClrRoutines.DoRig_ScontoProvv_Normalize("sconto+1", 3));
            // Sconto is allowed for target 3 but not for target 1, so the same text gives the
            // error marker.
            Assert.Equal(Error, SqlClrRoutines.DoRig_ScontoProvv_Normalize("sconto+1", 1));
            Assert.Equal(Error, SqlClrRoutines.DoTes_Sconto_Normalize("Articolo"));
            Assert.Equal(Error, SqlClrRoutines.VBSconR_Sconto_Normalize("Cliente +* 2", 1));
            // Three hundred ones joined by '+' make 599 characters, which is too long for the
            // normalized text.
            Assert.Equal(Error, SqlClrRoutines.DoTes_Sconto_Normalize(string.Join("+", Enumerable.Repeat("1", 300))));
            // A null formula gives null, not the error marker.
            Assert.Null(SqlClrRoutines.DoTes_Sconto_Normalize(null));
        }

        [Fact]
        public void NormalizedTextParsesAgainToTheSameFormula()
        {
            var formula = "iif(sconto<>0,min(sconto,-(provvigione1|2),3.),-1) + (-sconto+provvigione1)";
            var normalized = SqlClrRoutines.DoRig_ScontoProvv_Normalize(formula, 3);

            Assert.Equal("IIF(Sconto <> 0, MIN(Sconto, -(Provvigione1 | 2), 3.0), -1) + (-Sconto + Provvigione1)", normalized);
            Assert.Equal(normalized, SqlClrRoutines.DoRig_ScontoProvv_Normalize(normalized, 3));
            // With Sconto 10 and Provvigione1 4, the normalized text evaluates to the same result
            // as the original.
            Assert.Equal(evaluate(normalized, sconto: "10", provvigione1: "4"), evaluate(formula.Replace("sconto", "Sconto").Replace("provvigione1", "Provvigione1"), sconto: "10", provvigione1: "4"));
        }

        [Fact]
        public void ValidateIsTrueForAFormulaThatEvaluates()
        {
            Assert.True(SqlClrRoutines.DoRig_ScontoProvv_Validate("Cliente + 5", 1));
            Assert.False(SqlClrRoutines.DoRig_ScontoProvv_Validate("Sconto + 5", 1));
            Assert.True(SqlClrRoutines.DoTes_Sconto_Validate("Documento | Pagamento"));
            Assert.False(SqlClrRoutines.DoTes_Sconto_Validate("Documento |"));
            Assert.True(SqlClrRoutines.VBSconR_Sconto_Validate("", 2));
            Assert.False(SqlClrRoutines.VBSconR_Sconto_Validate("Cliente $ 1", 1));
        }

        [Fact]
        public void EvaluateWithArgumentsAndNumbersNeedsNoDatabase()
        {
            // MAX compares 10+5 as 15 against 5, keeps the text of the larger, and "+ 2" appends a
            // term. Target 9 gives the error marker.
            Assert.Equal("10+5+2", SqlClrRoutines.PercStrSymbEvaluate("MAX(Sconto, 5) + 2", 2, false, "", null, sconto: "10+5"));
            Assert.Equal(Error, SqlClrRoutines.PercStrSymbEvaluate("2", 9, false, "", null));
        }

        [Fact]
        public void SignRunsCollapseByLastSignOrByParity()
        {
            var provider = new PercStrSymbValueProvider(Target.RigaProvvigione2, false, sconto: "10+5");
            var evaluator = new PercStrSymb.Evaluator(provider, new PercStr.Evaluator(PercStr.Evaluator.Mode.NormalArithmetic));

            // By last sign "-+-" becomes '-'. By parity its two minus signs make '+'.
            Assert.Equal("10+5-2", evaluator.Evaluate("Sconto -+- 2", true));
            Assert.Equal("10+5+2", evaluator.Evaluate("Sconto -+- 2", false));
            Assert.Equal("-10-5", evaluator.Evaluate("+-Sconto", true));
            Assert.Equal("10+5", evaluator.Evaluate("--Sconto", false));
            // A minus before parentheses flips each term inside, so -(10+5-3) gives -10-5+3.
            Assert.Equal("-10-5+3", evaluator.Evaluate("-(Sconto - 3)"));
        }

        [Fact]
        public void AnEmptyValueIsNotAZero()
        {
            // An absent value stays empty text, while "000" is a present zero written as 0. Adding
            // 0.00 to an absent value gives 0, not empty.
            Assert.Equal("", evaluate("Sconto"));
            Assert.Equal("0", evaluate("Sconto", sconto: "000"));
            Assert.Equal("", evaluate("Sconto + Provvigione1"));
            Assert.Equal("0", evaluate("Sconto + 0.00"));
            Assert.Equal("-5", evaluate("0 - 5"));
        }

        [Fact]
        public void OrAndCoalesceTakeTheFirstPresentValue()
        {
            Assert.Equal("4", evaluate("Sconto | 4"));
            // Sconto 0 is present, so '|' keeps it instead of the fallback 4.
            Assert.Equal("0", evaluate("Sconto | 4", sconto: "0"));
            Assert.Equal("7", evaluate("COALESCE(Sconto, Provvigione1, 7, 8)"));
            Assert.Equal("3", evaluate("COALESCE(Sconto, Provvigione1, 7)", provvigione1: "3"));
        }

        [Fact]
        public void MinAndMaxCompareByValueAndKeepTheFirstOfATie()
        {
            // For target 3, 10+5 compares as 15. It ties with 15 and is below 16, and a tie keeps
            // the first operand's text.
            Assert.Equal("10+5", evaluate("MIN(Sconto, 15, 16)", sconto: "10+5"));
            Assert.Equal("15", evaluate("MIN(15, Sconto)", sconto: "10+5"));
            Assert.Equal("14", evaluate("MIN(Sconto, 14)", sconto: "10+5"));
            Assert.Equal("20", evaluate("MAX(Sconto, 20, 3)", sconto: "10+5"));
            Assert.Equal("15", evaluate("MAX(15, Sconto)", sconto: "10+5"));
            // The header target compares chained discounts: 10+5 is 14.5.
            Assert.Equal("14.6", SqlClrRoutines.PercStrSymbEvaluate("MAX(Cliente | 10+5, 14.6)", 0, false, "", null));
        }

        [Theory]
        [InlineData("=", "15", "1")]
        [InlineData("=", "14", "2")]
        [InlineData("!=", "14", "1")]
        [InlineData("<>", "15", "2")]
        [InlineData(">", "15", "2")]
        [InlineData(">=", "15", "1")]
        [InlineData("<", "16", "1")]
        [InlineData("<=", "15", "1")]
        public void IifChoosesByEachComparison(string op, string right, string expected)
        {
            // Sconto 10+5 compares as 15, so "= 15" picks 1 and "> 15" picks 2.
            Assert.Equal(expected, evaluate($"IIF(Sconto {op} {right}, 1, 2)", sconto: "10+5"));
        }

        [Fact]
        public void IsEmptyIsZeroAndNegation()
        {
            // 5-5 is a present zero, so ISZERO holds. An absent value is not zero, but ISEMPTY
            // holds for it.
            Assert.Equal("1", evaluate("IIF(ISZERO(Sconto), 1, 2)", sconto: "5-5"));
            Assert.Equal("2", evaluate("IIF(ISZERO(Sconto), 1, 2)"));
            Assert.Equal("1", evaluate("IIF(!ISZERO(Sconto), 1, 2)"));
            Assert.Equal("1", evaluate("IIF(ISEMPTY(Sconto), 1, 2)"));
            Assert.Equal("2", evaluate("IIF(!ISEMPTY(Sconto), 1, 2)"));
            Assert.Equal("1", evaluate("IIF(!!ISEMPTY(Sconto), 1, 2)"));
        }

        [Fact]
        public void ASyntaxErrorCarriesItsPositions()
        {
            var evaluator = new PercStrSymb.Evaluator(new PercStrSymbValueProvider(Target.TestaSconto, false), new PercStr.Evaluator(PercStr.Evaluator.Mode.CumulativeDecrement));

            var error = Assert.Throws<SyntaxErrorException>(() => evaluator.Normalize("MAX(Cliente,, 2)"));
            // The second comma, at index 12, is the unexpected token.
            Assert.Equal(12, error.Errors[0].StartIndex);
            Assert.Equal(",", error.Errors[0].Text);

            var forbidden = Assert.Throws<SyntaxErrorException>(() => evaluator.Normalize("Cliente + articolo"));
            // A forbidden name is reported over its whole span, with "articolo" running from index
            // 10 to 17.
            Assert.Equal(10, forbidden.Errors[0].StartIndex);
            Assert.Equal(17, forbidden.Errors[0].StopIndex);
        }

        [Fact]
        public void AnUnknownCharacterIsASyntaxError()
        {
            var evaluator = new PercStrSymb.Evaluator(new PercStrSymbValueProvider(Target.TestaSconto, false), new PercStr.Evaluator(PercStr.Evaluator.Mode.CumulativeDecrement));

            var error = Assert.Throws<SyntaxErrorException>(() => evaluator.Normalize("Cliente # 2"));
            Assert.Equal("#", error.Errors[0].Text);
            // Through the routine, a bad character gives the error marker instead of an exception.
            Assert.Equal(Error, evaluate("Sconto . 2", sconto: "1"));
        }
    }
}
