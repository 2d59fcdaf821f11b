/*
 * Keeps an ordered list of gitignore-style rules and answers whether a path is ignored, storing
 * the raw rule text beside the parsed IgnoreRule objects.
 */
namespace Ralnomex;

public class Ignore
{
    public Ignore()
    {
        rules = new List<IgnoreRule>();
        OriginalRules = new List<string>();
    }

    private readonly List<IgnoreRule> rules;

    public List<string> OriginalRules { get; }

    public Ignore Add(string rule)
    {
        OriginalRules.Add(rule);
        rules.Add(new IgnoreRule(rule));
        return this;
    }

    public Ignore Add(IEnumerable<string> patterns)
    {
        var list = patterns.ToList();
        OriginalRules.AddRange(list);
        list.ForEach(pattern => { rules.Add(new IgnoreRule(pattern)); });
        return this;
    }

    public bool IsIgnored(string path)
    {
        return IsPathIgnored(path);
    }

    public IEnumerable<string> Filter(IEnumerable<string> paths)
    {
        var list = new List<string>();
        foreach (var path in paths)
        {
            if (!IsPathIgnored(path))
            {
                list.Add(path);
            }
        }

        return list;
    }
    
    /// <summary>
    /// Rules apply in the order they were added: a plain rule ignores a path it matches, a later
    /// negated rule un-ignores it, and a later plain rule can ignore it again. With rules A then
    /// !B, a path matching both ends up kept.
    /// </summary>
    private bool IsPathIgnored(string path)
    {
        var ignored = false;

        foreach (var rule in rules)
            if (rule.Negate)
            {
                if (ignored && rule.IsMatch(path))
                {
                    ignored = false;
                }
            }
            else if (!ignored && rule.IsMatch(path))
            {
                ignored = true;
            }
        return ignored;
    }

}
