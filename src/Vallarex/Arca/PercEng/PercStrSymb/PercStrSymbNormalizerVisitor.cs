/*
 * Rewrites a PercStrSymb parse tree back into expression text in a canonical form, without
 * evaluating it. VisitTerminal proper-cases identifiers through the value provider and normalizes
 * numbers. Sign runs are collapsed, redundant parentheses are dropped, single-argument MIN, MAX
 * and COALESCE are unwrapped, and a double negation cancels out. Terminals of rules that have no
 * override reach VisitTerminal through the default child visit.
 */
using Antlr4.Runtime;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;
using System;
using System.Linq;
using Vallarex.Arca.BLS.Shared.Extensions;
using Vallarex.Arca.PercEng.Interfaces;
using Vallarex.Arca.PercEng.Parser;
using Vallarex.Arca.PercEng.Shared;
using static Vallarex.Arca.PercEng.Parser.PercStrSymbParser;

namespace Vallarex.Arca.PercEng.PercStrSymb
{
    internal class PercStrSymbNormalizerVisitor
        : PercStrSymbBaseVisitor<string>
    {
        private readonly IValueProvider valueProvider;
        private readonly bool useLastSignWins;

        public PercStrSymbNormalizerVisitor(
            IValueProvider valueProvider,
            bool useLastSignWins = true)
        {
            // A null provider is rejected at construction.
            this.valueProvider = valueProvider ?? throw new ArgumentNullException(nameof(valueProvider));
            this.useLastSignWins = useLastSignWins;
        }

        // ——— REGRAS PRINCIPAIS ————————————————

        public override string VisitPercStrSymb(PercStrSymbContext context)
        {
            var expr = context.expr();

            if (expr == null)
                return "";

            // One pair of parentheses around the whole expression is removed, and a leading '+' is
            // stripped.
            return Visit(removeParentesis(expr)).TrimStart('+');
        }

        public override string VisitTrailingNoise([NotNull] TrailingNoiseContext context)
        {
            return "";
        }

        public override string VisitUnaryExpr([NotNull] UnaryExprContext context)
        {
            var sign = SignSequenceHelper.CollapseSign(context.op.GetText(), useLastSignWins);
            // A positive sign is left out: "--x" gives "-x" when the last sign wins and "x" by
            // parity.
            var op = sign == "-" ? "-" : "";          // número positivo  ⇒ sem sinal na forma
            return op + Visit(context.expr());
        }

        public override string VisitAddSubExpr([NotNull] AddSubExprContext context)
        {
            var left = Visit(context.expr(0));
            var right = Visit(context.expr(1));

            var op = SignSequenceHelper.CollapseSign(context.op.GetText(), useLastSignWins);

            // Operands are joined with single spaces around the collapsed operator, so "a+-1"
            // becomes "a - 1" when the last sign wins.
            return $"{left} {op} {right}";
        }

        public override string VisitOrExpr([NotNull] OrExprContext context)
        {
            return $"{Visit(context.expr()[0])} | {Visit(context.expr()[1])}";
        }

        public override string VisitWrapExpr(WrapExprContext context)
        {
            var inner = context.expr();

            // Nested wrappers collapse to one: "((5))" becomes "5", while "((1+2))" keeps one pair
            // as "(1 + 2)".
            while (inner is WrapExprContext w)
                inner = w.expr();

            if (inner is IdContext id) return Visit(id);
            if (inner is DecimalContext dec) return Visit(dec);
            if (inner is IntegerContext num) return Visit(num);

            // A leading "+" inside kept parentheses is dropped; a "-" negates, so it stays.
            return $"({Visit(removeParentesis(inner)).TrimStart('+')})";
        }

        public override string VisitMinFn(MinFnContext context)
        {
            return MinMaxCoalesce("MIN", context.expr());
        }

        public override string VisitMaxFn(MaxFnContext context)
        {
            return MinMaxCoalesce("MAX", context.expr());
        }

        public override string VisitCoalesceFn(CoalesceFnContext context)
        {
            return MinMaxCoalesce("COALESCE", context.expr());
        }

        public override string VisitIifFn(IifFnContext context)
        {
            // Each IIF argument loses one directly enclosing pair of parentheses before it is
            // rewritten.
            var cond = Visit(removeParentesis(context.boolExpr()));
            var whenTrue = Visit(removeParentesis(context.expr()[0]));
            var whenFalse = Visit(removeParentesis(context.expr()[1]));

            return $"IIF({cond}, {whenTrue}, {whenFalse})";
        }

        // ——— FUNÇÕES E COMPARAÇÕES ——————————————

        public override string VisitCompareExpr([NotNull] CompareExprContext context)
        {
            // The operator is kept as written, so "<>" is not rewritten as "!=".
            return $"{Visit(context.expr()[0])} {context.op.Text} {Visit(context.expr()[1])}";
        }

        public override string VisitIsEmptyFn([NotNull] IsEmptyFnContext context)
        {
            return $"ISEMPTY({Visit(removeParentesis(context.expr()))})";
        }

        public override string VisitIsZeroFn([NotNull] IsZeroFnContext context)
        {
            return $"ISZERO({Visit(removeParentesis(context.expr()))})";
        }

        public override string VisitNegateExpr([NotNull] NegateExprContext context)
        {
            var operand = context.boolExpr();
            // A negated negation is replaced by its inner operand: "!!x" gives the rewritten "x",
            // and "!!!x" gives "!x".
            if (operand is NegateExprContext negateBoolExp)
            {
                return $"{Visit(negateBoolExp.boolExpr())}";
            }
            return $"!{Visit(operand)}";
        }

        /// <summary>
        /// Trata os nomes de propriedade e os números normalizados.
        /// </summary>
        public override string VisitTerminal(ITerminalNode node)
        {
            var text = node.GetText();

            switch (node.Symbol.Type)
            {
                case ID:
                    try
                    {
                        // The identifier text is replaced by valueProvider.ProperCase; a
                        // NotImplementedException thrown by it is rethrown as a
                        // SyntaxErrorException tied to the token.
                        return valueProvider.ProperCase(text);
                    }
                    catch (NotImplementedException e)
                    {

                        throw new SyntaxErrorException(node.Symbol, e.Message);
                    }

                case INT:
                    return NumberNormalizer.NormalizeInteger(text);

                case DEC:
                    return NumberNormalizer.NormalizeDecimal(text);

                // Any other token text is echoed unchanged.
                default:
                    return text;
            }
        }

        /// <summary>
        /// Strips exactly one level of parentheses; deeper nesting is left to VisitWrapExpr.
        /// </summary>
        static RuleContext removeParentesis(RuleContext expr)
        {
            if (expr is WrapExprContext w)
                return w.expr();
            return expr;
        }

        string MinMaxCoalesce(string functionName, ExprContext[] exprs)
        {
            // With one argument, the function name and one pair of parentheses disappear:
            // "MAX((x))" becomes the rewritten "x".
            if (exprs.Length == 1)
                return Visit(removeParentesis(exprs[0]));

            // With several arguments, each one keeps its parentheses handling through
            // VisitWrapExpr, and the results are combined by the Aggregate extension with ", ".
            var args = exprs.Select(Visit).Aggregate(", ");
            return $"{functionName}({args})";
        }
    }
}
