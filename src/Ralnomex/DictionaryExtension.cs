namespace Ralnomex;

internal static class DictionaryExtension
{
    /// <summary>
    /// Adds every pair of other; a key that is already there takes the new value.
    /// </summary>
    public static void AddRange<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, Dictionary<TKey, TValue> other) where TKey : notnull
    {
        foreach (var pair in other)
        {
            dictionary[pair.Key] = pair.Value;
        }
    }
}
