/*
 * Wraps a named regex substitution: Invoke replaces every match in a pattern with the callback's
 * result, and ToString returns the name.
 */
using System.Text.RegularExpressions;

namespace Ralnomex;

public class Replacer
{
    private readonly string name;
    private readonly Regex regex;
    private readonly MatchEvaluator matchEvaluator;

    public Replacer(string name, Regex regex, Func<Match, string> replacer)
    {
        this.name = name;
        this.regex = regex;
        matchEvaluator = replacer.Invoke;
    }

    public string Invoke(string pattern)
    {
        return regex.Replace(pattern, matchEvaluator);

    }

    public override string ToString()
    {
        return name;
    }
}
