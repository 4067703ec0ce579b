using System;

namespace Vallarex.Arca.PercEng.SqlCLR.PercStrSymb.Common
{
    /// <summary>
    /// A normalized expression longer than the length it may be stored with.
    /// </summary>
    public class NormalizedExpressionTooLongException : Exception
    {
        public NormalizedExpressionTooLongException(int maxLength, string normalizedExpression)
            : base($"L'espressione normalizzata supera la lunghezza massima di {maxLength} caratteri.")
        {
            MaxLength = maxLength;
            NormalizedExpression = normalizedExpression;
        }

        public int MaxLength { get; }
        public string NormalizedExpression { get; }
    }
}
