/*
 * Parses arithmetic formulas over the initial value P with the generated PFormula grammar, then
 * either computes them as decimals or rewrites them as canonical text. parseExpression is shared
 * by both paths. It lexes through a case-insensitive stream, gathers syntax errors in an
 * ErrorListener, and throws after the whole expression has been parsed. Evaluate visits one tree
 * twice, first for text with a space separator and then for the value, while Normalize only
 * produces text.
 */
using System.Globalization;
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;
using Vallarex.Arca.PercEng.Parser;
using Vallarex.Arca.PercEng.PercStrSymb;
using Vallarex.Arca.PercEng.Shared;
using static Vallarex.Arca.PercEng.Parser.PFormulaParser;

namespace Vallarex.Arca.PercEng.PFormula
{
    /// <summary>
    /// Evaluates and normalizes formulas computed from an initial value P.
    /// </summary>
    public class Evaluator
    {
        /// <summary>
        /// One parse feeds both visitors. The normalized text always has a single space around each
        /// operator, so "p*2" gives "P * 2".
        /// </summary>
        public decimal Evaluate(string expression, decimal initialValue, out string normalized)
        {
            var tree = parseExpression(expression);
            normalized = new NormalizerVisitor(' ').Visit(tree);
            return new EvaluatorVisitor(initialValue).Visit(tree);
        }

        public string Normalize(string expression, char separator)
        {
            // Blank input gives empty text without parsing. Evaluate has no such shortcut.
            if (string.IsNullOrWhiteSpace(expression))
                return "";

            return new NormalizerVisitor(separator).Visit(parseExpression(expression));
        }

        /// <summary>
        /// Throws SyntaxErrorException carrying every error of the parse.
        /// </summary>
        static IParseTree parseExpression(string expression)
        {
            var lexer = new PFormulaLexer(new CaseInsensitiveStream(expression));
            var parser = new PFormulaParser(new CommonTokenStream(lexer));
            // Removing the default listeners keeps errors off the console, so only ErrorListener
            // receives them.
            parser.RemoveErrorListeners();
            var errorListener = new ErrorListener();
            parser.AddErrorListener(errorListener);

            // The parser recovers from errors and keeps going, so several errors can be collected
            // before this check throws them together.
            var result = parser.pFormula().expr();
            if (errorListener.HasErrors)
                throw new SyntaxErrorException(errorListener.Errors);

            return result;
        }

        class EvaluatorVisitor : PFormulaBaseVisitor<decimal>
        {
            private readonly decimal initialValue;

            public EvaluatorVisitor(decimal initialValue)
            {
                this.initialValue = initialValue;
            }

            public override decimal VisitUnaryExpr(UnaryExprContext context)
            {
                var value = Visit(context.expr());
                // Unary plus leaves the value unchanged: with P 10, "+P" gives 10 and "-P" gives
                // -10.
                return context.op.Type == MINUS ? -value : value;
            }

            public override decimal VisitMulDivExpr(MulDivExprContext context)
            {
                // Both operands are evaluated before the operator is applied. Associativity comes
                // from the grammar, so 10 - 4 - 3 gives 3.
                var left = Visit(context.expr(0));
                var right = Visit(context.expr(1));
                // decimal division by zero throws DivideByZeroException.
                return context.op.Type == MUL ? left * right : left / right;
            }

            public override decimal VisitAddSubExpr(AddSubExprContext context)
            {
                var left = Visit(context.expr(0));
                var right = Visit(context.expr(1));
                return context.op.Type == PLUS ? left + right : left - right;
            }

            public override decimal VisitWrapExpr(WrapExprContext context) => Visit(context.expr());

            public override decimal VisitInitialValue(InitialValueContext context) => initialValue;

            public override decimal VisitInteger(IntegerContext context) => toDecimal(context.GetText());

            public override decimal VisitDecimal(DecimalContext context) => toDecimal(context.GetText());

            static decimal toDecimal(string text)
            {
                // A comma is turned into a point first, so "0,1" and "0.1" both give 0.1.
                // AllowDecimalPoint rejects a sign, but signs reach the visitor only as unary
                // operators.
                return decimal.Parse(text.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Canonical text: normalized numbers, P upper case, the separator around each binary
        /// operator, parentheses as written.
        /// </summary>
        class NormalizerVisitor : PFormulaBaseVisitor<string>
        {
            private readonly char separator;

            public NormalizerVisitor(char separator)
            {
                this.separator = separator;
            }

            /// <summary>
            /// No separator follows a unary sign, so a minus before 2 is written as "-2".
            /// </summary>
            public override string VisitUnaryExpr(UnaryExprContext context) => context.op.Text + Visit(context.expr());

            public override string VisitMulDivExpr(MulDivExprContext context) => binary(context.expr(0), context.op, context.expr(1));

            public override string VisitAddSubExpr(AddSubExprContext context) => binary(context.expr(0), context.op, context.expr(1));

            /// <summary>
            /// Parentheses are kept as written, including redundant ones.
            /// </summary>
            public override string VisitWrapExpr(WrapExprContext context) => "(" + Visit(context.expr()) + ")";

            public override string VisitInitialValue(InitialValueContext context) => "P";

            public override string VisitInteger(IntegerContext context) => NumberNormalizer.NormalizeInteger(context.GetText());

            public override string VisitDecimal(DecimalContext context) => NumberNormalizer.NormalizeDecimal(context.GetText());

            string binary(ExprContext left, IToken op, ExprContext right)
            {
                // With left "P", op "*", right "2" and separator ' ', the result is "P * 2".
                return $"{Visit(left)}{separator}{op.Text}{separator}{Visit(right)}";
            }
        }
    }
}
