using Antlr4.Runtime;

namespace Vallarex.Arca.PercEng.Shared
{
    /// <summary>
    /// Input stream whose look-ahead is upper-cased, so the lexer matches keywords in any case
    /// while token text keeps the input's case.
    /// </summary>
    public class CaseInsensitiveStream : AntlrInputStream
    {
        public CaseInsensitiveStream(string input) : base(input) { }

        public override int LA(int i)
        {
            int c = base.LA(i);
            return c <= 0 ? c : char.ToUpperInvariant((char)c);
        }
    }
}
