/*
 * Checks the PFormula routines: evaluation from P, canonical text, validation, operator
 * precedence, division by zero and the positions carried by syntax errors.
 */
using Vallarex.Arca.PercEng.SqlClr;
using Xunit;
using SyntaxErrorException = Vallarex.Arca.PercEng.Shared.SyntaxErrorException;

namespace Vallarex.Arca.PercEng.Tests
{
    public class PFormulaTests
    {
        [Fact]
        public void PFormulaEvaluateComputesFromTheInitialValue()
        {
            // "0,1" parses as 0.1, so 200 * 0.9 = 180. Blank text gives P itself.
            Assert.Equal(180m, SqlClrRoutines.PFormula_Evaluate("P * (1 - 0,1)", 200m));
            Assert.Equal(200m, SqlClrRoutines.PFormula_Evaluate(" ", 200m));
        }

        [Fact]
        public void PFormulaNormalizeWritesCanonicalText()
        {
            // Leading zeros go and ",10" becomes 0.1. An incomplete formula normalizes to empty
            // text.
            Assert.Equal("P * (1 - 0.1) + -2", SqlClrRoutines.PFormula_Normalize("p*(01-,10)+-2"));
            Assert.Equal("", SqlClrRoutines.PFormula_Normalize("P *"));
        }

        [Fact]
        public void PFormulaValidateTellsGoodFromBad()
        {
            Assert.True(SqlClrRoutines.PFormula_Validate("P / 3", 1m));
            Assert.False(SqlClrRoutines.PFormula_Validate("P / (3", 1m));
        }

        [Theory]
        [InlineData("2 + 3 * 4", 14)]
        [InlineData("(2 + 3) * 4", 20)]
        [InlineData("10 - 4 - 3", 3)]
        [InlineData("12 / 3 / 2", 2)]
        [InlineData("-p * 2", -20)]
        [InlineData("2 * -P + +1", -19)]
        public void OperatorsFollowTheUsualPrecedence(string formula, decimal expected)
        {
            Assert.Equal(expected, SqlClrRoutines.PFormula_Evaluate(formula, 10m));
        }

        [Fact]
        public void DivisionByZeroGivesTheErrorValue()
        {
            // P - 5 is 0 here, so the division fails and the routine returns 1.0.
            Assert.Equal(1.0m, SqlClrRoutines.PFormula_Evaluate("P / (P - 5)", 5m));
            Assert.False(SqlClrRoutines.PFormula_Validate("P / 0", 5m));
        }

        [Fact]
        public void ASyntaxErrorCarriesItsPositions()
        {
            var error = Assert.Throws<SyntaxErrorException>(() => new PFormula.Evaluator().Normalize("P * Q", ' '));

            // Q at index 4 is a one-character token, so its start and stop indexes are equal.
            Assert.Equal(4, error.Errors[0].StartIndex);
            Assert.Equal(4, error.Errors[0].StopIndex);
            Assert.Equal("Q", error.Errors[0].Text);
        }
    }
}
