/*
 * Extension methods on PercStrSymbValueProvider.Target; both split targets the same way, with
 * RigaProvvigione1 and RigaProvvigione2 on one side and all others on the other.
 */
using Vallarex.Arca.BLS.Shared.Extensions;
using static Vallarex.Arca.PercEng.PercStr.Evaluator;

namespace Vallarex.Arca.PercEng {
    public static class PercStringSqlValueProvider_Target_Extensions {
        /// <summary>
        /// When IsIn matches either of those two targets, the result is Mode.NormalArithmetic; any
        /// other target gets Mode.CumulativeDecrement.
        /// </summary>
        public static Mode ToMode(this PercStrSymbValueProvider.Target evalMode) {
            return evalMode.IsIn( PercStrSymbValueProvider.Target.RigaProvvigione1, PercStrSymbValueProvider.Target.RigaProvvigione2 )
                            ? Mode.NormalArithmetic
                            : Mode.CumulativeDecrement;
        }
        /// <summary>
        /// Uses the same split as ToMode, returning "Provvigione" for the two targets and "Sconto"
        /// otherwise.
        /// </summary>
        public static string ToColName( this PercStrSymbValueProvider.Target evalMode ) {
            return evalMode.IsIn( PercStrSymbValueProvider.Target.RigaProvvigione1, PercStrSymbValueProvider.Target.RigaProvvigione2 )
                          ? "Provvigione"
                          : "Sconto";
        }
    }
}
