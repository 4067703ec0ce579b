/*
 * Turns each reported syntax error into a ParseError and keeps them all, so callers check
 * HasErrors after the parse.
 */
using System.Collections.Generic;
using System.IO;
using Antlr4.Runtime;

namespace Vallarex.Arca.PercEng.Shared
{
    /// <summary>
    /// Parser error listener that collects every syntax error of a parse.
    /// </summary>
    public class ErrorListener : BaseErrorListener
    {
        /// <summary>
        /// Errors accumulate in report order and nothing here clears them, so a reused listener
        /// still holds earlier errors.
        /// </summary>
        public List<ParseError> Errors { get; } = new List<ParseError>();

        public bool HasErrors => Errors.Count > 0;

        public override void SyntaxError(TextWriter output, IRecognizer recognizer, IToken offendingSymbol, int line, int charPositionInLine, string msg, RecognitionException e)
        {
            // Only the token's character indexes in the input are kept; the line and column
            // arguments are dropped.
            Errors.Add(new ParseError(offendingSymbol.StartIndex, offendingSymbol.StopIndex, offendingSymbol.Text, msg));
        }
    }
}
