namespace RCC;

/// <summary>
/// The locale values written into the resource tree, with Qt's numbers.
/// </summary>
public static class QLocale
{
    public enum Language
    {
        C = 1
    }

    public enum Country
    {
        AnyCountry = 0
    }
}
