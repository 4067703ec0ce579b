namespace Vallarex.Arca.PercEng.PercStr
{
    /// <summary>
    /// Evaluates discount strings and compares them by value.
    /// </summary>
    public interface IEvaluator
    {
        decimal Evaluate(string expression);

        /// <summary>
        /// The value that comparisons use.
        /// </summary>
        decimal ToComparableValue(decimal value);

        bool CompareEq(string left, string right);
        bool CompareNe(string left, string right);
        bool CompareLt(string left, string right);
        bool CompareLe(string left, string right);
        bool CompareGt(string left, string right);
        bool CompareGe(string left, string right);
    }
}
