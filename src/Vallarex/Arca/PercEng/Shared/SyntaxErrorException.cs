/*
 * Exception for text that fails to parse. It holds the list of ParseError records, and its message
 * joins each error's message with its start and stop positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime;

namespace Vallarex.Arca.PercEng.Shared
{
    /// <summary>
    /// Raised for input that does not parse, carrying every error found.
    /// </summary>
    public class SyntaxErrorException : Exception
    {
        public SyntaxErrorException(List<ParseError> errors)
            : base("Errori di sintassi: " + string.Join("; ", errors.Select(e => $"{e.Message} ({e.StartIndex}-{e.StopIndex})")))
        {
            Errors = errors;
        }

        /// <summary>
        /// Wraps one token's position and text as a list holding a single error.
        /// </summary>
        public SyntaxErrorException(IToken token, string message)
            : this(new List<ParseError> { new ParseError(token.StartIndex, token.StopIndex, token.Text, message) })
        {
        }

        public List<ParseError> Errors { get; }
    }
}
