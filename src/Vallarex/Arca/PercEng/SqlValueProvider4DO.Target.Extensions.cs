/*
 * Maps a Target to the evaluator Mode and a column name, splitting TestaSconto and RigaSconto from
 * every other target.
 */
using Vallarex.Arca.BLS.Shared.Extensions;
using Vallarex.Arca.PercEng.PercStr;

namespace Vallarex.Arca.PercEng {
    using static SqlValueProvider4DO;
    using static PercStr.Evaluator;

    public static class SqlValueProvider4DO_Target_Extensions {
        public static Mode ToMode(this Target evalMode) {
            // Any target outside the pair falls to NormalArithmetic.
            return evalMode.IsIn(Target.TestaSconto, Target.RigaSconto) ? Mode.CumulativeDecrement : Mode.NormalArithmetic;
        }

        public static string ToColName(this Target evalMode) {
            // Uses the same pair as ToMode, so the mode and the column agree.
            return evalMode.IsIn(Target.TestaSconto, Target.RigaSconto) ? "Sconto" : "Provvigione";
        }


    }
}
