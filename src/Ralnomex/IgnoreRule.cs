/*
 * Turns one gitignore-style pattern into a case-insensitive compiled regular expression by passing
 * it through a fixed chain of text replacers. Blank and comment lines produce no regex and so
 * never match, and a leading '!' marks the rule as a negation.
 */
using System.Text.RegularExpressions;

namespace Ralnomex;

public class IgnoreRule
{

    /// <summary>
    /// Order matters: each replacer works on the output of the one before, so moving one can change
    /// what the final regex matches.
    /// </summary>
    private static readonly List<Replacer> Replacers = new List<Replacer>
    {
        ReplacerStash.TrailingSpaces,
        ReplacerStash.EscapedSpaces,
        ReplacerStash.LiteralDot,
        ReplacerStash.LiteralPlus,
        ReplacerStash.QuestionMark,
        ReplacerStash.NoSlash,
        ReplacerStash.NonLeadingSingleStar,
        ReplacerStash.LeadingSingleStar,
        ReplacerStash.LeadingDoubleStar,
        ReplacerStash.MiddleDoubleStar,
        ReplacerStash.LeadingSlash,
        ReplacerStash.TrailingDoubleStar,
        ReplacerStash.OtherDoubleStar,
        ReplacerStash.MiddleSlash,
        ReplacerStash.TrailingSlash,
        ReplacerStash.NoTrailingSlash,
        ReplacerStash.Ending
    };
    
    private readonly Regex parsedRegex;

    public IgnoreRule(string pattern)
    {
        if (string.IsNullOrEmpty(pattern.Trim()))
        {   
            return;
        }

        if (pattern.StartsWith('#'))
        {
            return;
        }

        // A backslash before '!' or '#' keeps that character literal instead of negating the rule
        // or making it a comment.
        if (pattern.StartsWith(@"\!") || pattern.StartsWith(@"\#"))
        {
            pattern = pattern.Substring(1);
        }
        else if (pattern.StartsWith('!'))
        {
            Negate = true;
            pattern = pattern.Substring(1);
        }


        foreach (var replacer in Replacers)
        {
            pattern = replacer.Invoke(pattern);
        }

        parsedRegex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }

    public bool Negate { get; }

    public bool IsMatch(string input)
    {
        return parsedRegex != null && parsedRegex.IsMatch(input);
    }
}
