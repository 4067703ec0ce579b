/*
 * Checks the PercStr routines exposed through SqlClrRoutines and the Evaluator behind them: how a
 * chain of signed terms is valued in each mode, how text is rewritten in canonical form, how runs
 * of signs collapse, and what blank, compared or malformed text gives.
 */
using Vallarex.Arca.PercEng.PercStr;
using Vallarex.Arca.PercEng.SqlClr;
using Xunit;
using SyntaxErrorException = Vallarex.Arca.PercEng.Shared.SyntaxErrorException;

namespace Vallarex.Arca.PercEng.Tests
{
    public class PercStrTests
    {
        /// <summary>
        /// For terms 10 and 5, mode 0 chains discounts, 1 - 0.90 * 0.95 = 0.145, so 14.5; mode 1
        /// adds, 15; mode 2 chains rises, 1.10 * 1.05 - 1 = 0.155, so 15.5.
        /// </summary>
        [Theory]
        [InlineData(0, 14.5)]
        [InlineData(1, 15)]
        [InlineData(2, 15.5)]
        public void PercStrEvaluateChainsOrSumsByMode(int mode, decimal expected)
        {
            Assert.Equal(expected, SqlClrRoutines.PercStr_Evaluate("10+5", mode));
        }

        [Fact]
        public void PercStrEvaluateRejectsAnUnknownMode()
        {
            Assert.Throws<System.ArgumentOutOfRangeException>(() => SqlClrRoutines.PercStr_Evaluate("10", 3));
        }

        [Fact]
        public void PercStrNormalizeWritesCanonicalText()
        {
            // Whitespace, a leading plus and leading zeros are dropped, a comma reads as the
            // decimal point, and trailing fractional zeros go.
            Assert.Equal("10+5.5", SqlClrRoutines.PercStr_Normalize(" +010 + 5,50 "));
            // Normalization keeps the last sign of a run, so -+- becomes -, though counting its
            // two minus signs would give +.
            Assert.Equal("-2-3", SqlClrRoutines.PercStr_Normalize("-+-2 +- 3"));
            // An all-zero number keeps one digit, and null text gives an empty string.
            Assert.Equal("0", SqlClrRoutines.PercStr_Normalize("000"));
            Assert.Equal("", SqlClrRoutines.PercStr_Normalize(null));
        }

        [Theory]
        [InlineData(0, 1)]       // 10% discount, then 10% back: 1 - 0.9 * 1.1
        [InlineData(1, 0)]
        [InlineData(2, -1)]      // 10% up, then 10% down: 1.1 * 0.9 - 1
        public void AMinusTermUndoesAPlusTermByMode(int mode, decimal expected)
        {
            Assert.Equal(expected, SqlClrRoutines.PercStr_Evaluate("10-10", mode));
        }

        [Fact]
        public void SignRunsCollapseByLastSignOrByParity()
        {
            var evaluator = new Evaluator(Evaluator.Mode.NormalArithmetic);

            // With true the last sign of a run wins, so 10--2 is 10-2 = 8; with false the minus
            // signs are counted, and two make 10+2 = 12.
            Assert.Equal(8, evaluator.Evaluate("10--2", true));
            Assert.Equal(12, evaluator.Evaluate("10--2", false));
            // -+ ends in plus, giving 10, but holds one minus, giving -10.
            Assert.Equal(10, evaluator.Evaluate("-+10", true));
            Assert.Equal(-10, evaluator.Evaluate("-+10", false));
        }

        [Fact]
        public void BlankTextIsZero()
        {
            Assert.Equal(0, SqlClrRoutines.PercStr_Evaluate("  ", 0));
            Assert.Equal(0, SqlClrRoutines.PercStr_Evaluate(null, 1));
        }

        [Fact]
        public void ComparisonsUseTheModesValueAtEightDecimals()
        {
            var discounts = new Evaluator(Evaluator.Mode.CumulativeDecrement);

            Assert.True(discounts.CompareEq("10+5", "14.5"));
            Assert.True(discounts.CompareLt("10+5", "15"));
            // Values are compared at eight decimals, where 0.000000001 is 0.
            Assert.True(discounts.CompareEq("0.000000001", "0"));
            // The same text sums to 15 in this mode, so it is at least 15.
            Assert.True(new Evaluator(Evaluator.Mode.NormalArithmetic).CompareGe("10+5", "15"));
        }

        [Fact]
        public void BadTextIsASyntaxErrorAtItsPosition()
        {
            var error = Assert.Throws<SyntaxErrorException>(() => new Evaluator(Evaluator.Mode.NormalArithmetic).Evaluate("10+x", true));

            // StartIndex is zero-based: x is the fourth character of 10+x.
            Assert.Equal(3, error.Errors[0].StartIndex);
            Assert.Equal("x", error.Errors[0].Text);
            // A trailing operator with no term after it is rejected by Normalize too.
            Assert.Throws<SyntaxErrorException>(() => SqlClrRoutines.PercStr_Normalize("10+"));
        }
    }
}
