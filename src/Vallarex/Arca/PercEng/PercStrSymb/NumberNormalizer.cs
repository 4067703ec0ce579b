/*
 * Rewrites integer and decimal literal text into a canonical form: leading zeros removed, a dot as
 * separator, no trailing zeros, and optionally a rounded number of decimals.
 */
using System;
using System.Globalization;

namespace Vallarex.Arca.PercEng.PercStrSymb
{
    static class NumberNormalizer
    {
        /// <summary>
        /// "007" becomes "7"; "000" becomes "0", or "" when emptyIfZero is set.
        /// </summary>
        public static string NormalizeInteger(string text, bool emptyIfZero = false)
        {
            text = text.TrimStart('0');
            if (text == "")
            {
                return emptyIfZero ? "" : "0";
            }

            return text;
        }

        /// <summary>
        /// Trimming zeros at both ends turns "0010,500" into "10.5"; the lone "." left over from
        /// "0.0" becomes "0.0", or "" when emptyIfZero is set.
        /// </summary>
        public static string NormalizeDecimal(
          string text,
          bool emptyIfZero = false,
          int? maxDecimals = null)
        {
            // 1) remove zeros nas pontas e normaliza o separador
            text = text.Replace(',', '.').Trim('0');

            // 2) casos de “todos zeros”
            if (text.Length == 0)
            {
                text = emptyIfZero ? "" : "0.0";
            }
            else if (text[0] == '.')
            {                     // “.5” → “0.5”
                text = text.Length == 1 ? (emptyIfZero ? "" : "0.0")
                                        : "0" + text;
            }
            else if (text[text.Length - 1] == '.')
            {         // “5.” → “5.0”
                text += "0";
            }

            // 3) aplica limite opcional de casas decimais
            if (maxDecimals.HasValue && maxDecimals.Value >= 0)
            {
                int dotIndex = text.IndexOf('.');
                // Rounding applies only when there are more decimals than allowed; if parsing
                // fails, the text is kept as it is.
                if (dotIndex >= 0 && text.Length - dotIndex - 1 > maxDecimals.Value)
                {
                    if (double.TryParse(
                            text,
                            NumberStyles.Float,
                            CultureInfo.InvariantCulture,
                            out double val))
                    {

                        // The format always keeps at least one decimal: "1.2345" with maxDecimals
                        // 2 rounds to 1.23 using "0.0#", and "1.2001" gives "1.2". With
                        // maxDecimals 0 the result is a bare integer.
                        string fmt = maxDecimals == 0
                                   ? "0"
                                   : "0.0" + new string('#', maxDecimals.Value - 1);
                        text = Math.Round(val, maxDecimals.Value, MidpointRounding.AwayFromZero)
                                    .ToString(fmt, CultureInfo.InvariantCulture);
                    }
                }
            }
            return text;
        }
    }
}
