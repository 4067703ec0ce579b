/*
 * Parses a PercStrSymb expression once per call, then runs one of two visitors over the tree: one
 * evaluates it to a result string, and the other rewrites it into a normalized text form. Both
 * visitors share the same value provider. Parsing stops with a SyntaxErrorException when the
 * grammar rejects the input.
 */
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;
using Vallarex.Arca.PercEng.Interfaces;
using Vallarex.Arca.PercEng.Shared;

namespace Vallarex.Arca.PercEng.PercStrSymb
{
    public class Evaluator
    {
        private readonly IValueProvider valueProvider;
        private readonly PercStr.IEvaluator exprComparer;

        public Evaluator(IValueProvider valueProvider, PercStr.IEvaluator exprComparer)
        {
            this.valueProvider = valueProvider;
            this.exprComparer = exprComparer;
        }

        /// <summary>
        /// useLastSignWins picks how runs of signs such as "+-" collapse: either the last sign
        /// counts, or the parity of the minus signs decides.
        /// </summary>
        public string Evaluate(string input, bool useLastSignWins = true)
        {
            // Null, empty or whitespace input returns "" without parsing.
            if (string.IsNullOrWhiteSpace(input))
                return "";

            var parseTree = parseExpression(input);

            var eval = new PercStrSymbEvaluatorVisitor(valueProvider, exprComparer, useLastSignWins);

            // Visit trees usando PercStrSymbBaseVisitor<string>
            return eval.Visit(parseTree);
        }

        public string Normalize(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return "";

            var parseTree = parseExpression(input);

            var valueNormalizer = new PercStrSymbNormalizerVisitor(valueProvider);

            // Visit trees usando PercStrSymbBaseVisitor<string>
            return valueNormalizer.Visit(parseTree);
        }

        static IParseTree parseExpression(string expression)
        {
            var lexer = new Parser.PercStrSymbLexer(new CaseInsensitiveStream(expression));
            var tokens = new CommonTokenStream(lexer);
            var parser = new Parser.PercStrSymbParser(tokens);

            // Para garantir que o parser falhe e grave em nosso listener
            parser.RemoveErrorListeners();

            // The default listeners are removed first, so errors are collected only here and
            // checked once the whole parse has finished.
            var errorListener = new ErrorListener();
            parser.AddErrorListener(errorListener);

            var result = parser.percStrSymb();

            // All errors collected during the start rule are raised together in one exception.
            if (errorListener.HasErrors)
            {
                // Lance uma exceção com os erros
                throw new SyntaxErrorException(errorListener.Errors);
            }

            return result;
        }
    }
}
