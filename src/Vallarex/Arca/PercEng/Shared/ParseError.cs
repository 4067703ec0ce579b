namespace Vallarex.Arca.PercEng.Shared
{
    /// <summary>
    /// One syntax error: the offending token's position in the input, its text and the message.
    /// </summary>
    public class ParseError
    {
        public ParseError(int startIndex, int stopIndex, string text, string message)
        {
            StartIndex = startIndex;
            StopIndex = stopIndex;
            Text = text;
            Message = message;
        }

        public int StartIndex { get; }
        public int StopIndex { get; }
        public string Text { get; }
        public string Message { get; }
    }
}
