using System.Text.RegularExpressions;

namespace Ralnomex;

/// <summary>
/// The steps that turn one .gitignore pattern into a regex, applied in IgnoreRule's order. A
/// path slash is any '/' but the one in "[^/]", which stands for one character other than a
/// slash.
/// </summary>
public static class ReplacerStash
{
    // Trailing spaces are dropped unless the last one is escaped: "a\ " keeps "a\ ".
    public static readonly Replacer TrailingSpaces = new("TrailingSpaces", new Regex(@"(?<!\\)\s+$"), _ => "");

    public static readonly Replacer EscapedSpaces = new("EscapedSpaces", new Regex(@"\\ "), _ => " ");

    public static readonly Replacer LiteralDot = new("LiteralDot", new Regex(@"\."), _ => @"\.");

    public static readonly Replacer LiteralPlus = new("LiteralPlus", new Regex(@"\+"), _ => @"\+");

    public static readonly Replacer QuestionMark = new("QuestionMark", new Regex(@"(?<!\\)\?"), _ => "[^/]");

    // With no path slash but a trailing one, the pattern matches at any depth: "*.o" as "a/b.o".
    public static readonly Replacer NoSlash = new("NoSlash", new Regex(@"^(?!.*(?<!\[\^)/.)"), _ => "(?:^|/)");

    public static readonly Replacer NonLeadingSingleStar = new("NonLeadingSingleStar", new Regex(@"(?<=[^*])\*(?!\*)"), _ => "[^/]*");

    public static readonly Replacer LeadingSingleStar = new("LeadingSingleStar", new Regex(@"^\*(?!\*)"), _ => "[^/]*");

    // "**/a" matches a at any depth, from the root down.
    public static readonly Replacer LeadingDoubleStar = new("LeadingDoubleStar", new Regex(@"^\*\*/"), _ => "^(?:.*/)?");

    // "a/**/b" matches a/b, a/x/b and a/x/y/b.
    public static readonly Replacer MiddleDoubleStar = new("MiddleDoubleStar", new Regex(@"/\*\*/"), _ => "(?:/.*)?/");

    public static readonly Replacer LeadingSlash = new("LeadingSlash", new Regex(@"^/"), _ => "^");

    // "a/**" matches everything inside a, and not a itself.
    public static readonly Replacer TrailingDoubleStar = new("TrailingDoubleStar", new Regex(@"/\*\*$"), _ => "/.+");

    // Other consecutive stars are one star.
    public static readonly Replacer OtherDoubleStar = new("OtherDoubleStar", new Regex(@"\*\*"), _ => "[^/]*");

    // A path slash in the middle makes the pattern relative to the root; patterns already
    // anchored, or matching at any depth, start with '^' or '('.
    public static readonly Replacer MiddleSlash = new("MiddleSlash", new Regex(@"^(?![\^(])(?=.*(?<!\[\^)/.)"), _ => "^");

    // "a/" matches the folder, given as "a/", and what is under it, and not a file named a.
    public static readonly Replacer TrailingSlash = new("TrailingSlash", new Regex(@"/$"), _ => "/.*");

    public static readonly Replacer NoTrailingSlash = new("NoTrailingSlash", new Regex(@"(?<!/\.\*)$"), _ => "(?:/.*)?");

    public static readonly Replacer Ending = new("Ending", new Regex(@"$"), _ => "$");
}
