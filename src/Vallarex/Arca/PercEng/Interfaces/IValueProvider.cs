namespace Vallarex.Arca.PercEng.Interfaces
{
    /// <summary>
    /// Supplies the values of the variables that a symbolic formula names.
    /// </summary>
    public interface IValueProvider
    {
        string GetValue(string id);

        /// <summary>
        /// The variable's canonical spelling; throws NotImplementedException for an unknown name.
        /// </summary>
        string ProperCase(string id);
    }
}
