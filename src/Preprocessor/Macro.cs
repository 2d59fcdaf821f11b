namespace Preprocessor
{
    /// <summary>
    /// A defined name, with the text of its value or none.
    /// </summary>
    public class Macro
    {
        public string? Value { get; }

        public Macro(string? value)
        {
            Value = value;
        }
    }
}
