using System;

namespace Vallarex.Arca.PercEng.PercStrSymb
{
    internal static class SignSequenceHelper
    {
        /// <summary>
        /// Colapsa a sequência de sinais em "+" ou "-".
        /// </summary>
        /// <param name="signSeq">
        /// String composta apenas por '+' e '-' (pode ser vazia).
        /// </param>
        /// <param name="useLastSignWins">
        /// • true  → o último sinal vale (idiomático para uso prático no app).<br/>
        /// • false → conta paridade de "-" (0 ou par = "+", ímpar = "-").
        /// </param>
        internal static string CollapseSign(string signSeq, bool useLastSignWins)
        {
            // No sign characters means a positive sign.
            if (string.IsNullOrEmpty(signSeq))
                return "+";

            if (useLastSignWins)
            {
                var last = signSeq[signSeq.Length - 1];
                return last == '-' ? "-" : "+";
            }

            /* — modo “multiplicação algébrica” — */
            int minuses = 0;
            for (int i = 0; i < signSeq.Length; i++)
                if (signSeq[i] == '-') minuses++;

            // With parity counting, "--" gives "+" and "---" gives "-"; in last-sign mode "-+"
            // gives "+".
            return (minuses % 2 == 0) ? "+" : "-";
        }
    }
}
