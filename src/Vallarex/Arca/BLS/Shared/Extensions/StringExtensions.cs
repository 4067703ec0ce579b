/*
 * Small helpers that test whether a value is in a list, check strings for null or blank, and join
 * strings with a separator.
 */
using System.Collections.Generic;
using System.Linq;

namespace Vallarex.Arca.BLS.Shared.Extensions {
    public static class StringExtensions {

        public static bool IsIn<T>(this T value, params T[] values) {
            // Uses the type's default equality through Contains, so an empty list always gives
            // false.
            return values.Contains(value);
        }

        public static string NullIfWhiteSpace(this string value) {
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        public static bool IsNullOrWhiteSpace(this string value) {
            return string.IsNullOrWhiteSpace(value);
        }

        public static bool IsNullOrEmpty(this string value) {
            return string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// The values joined by the separator.
        /// </summary>
        public static string Aggregate(this IEnumerable<string> values, string separator) {
            // An empty sequence gives an empty string, and null elements are joined as empty text.
            return string.Join(separator, values);
        }
    }
}
