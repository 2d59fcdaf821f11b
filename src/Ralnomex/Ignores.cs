/*
 * Builds Ignore instances from rule strings: a '|'-separated template list, which falls back to
 * three default entries, plus, when a working path is given, the lines of ignore files found in it
 * and in its parent.
 */
namespace Ralnomex;

public class Ignores
{
    public static Ignore GetIgnore(string templates = null)
    {
        var ignore = new Ignore();
        ignore.Add(GetIgnores(null,templates));
        return ignore;
    }
           
    internal static Ignore GetIgnoreForPath(string workingPath)
    {
        var ignore = new Ignore();
        ignore.Add(GetIgnores(workingPath));
        return ignore;
    }
    
    private static List<string> GetIgnores(string workingPath,string templates = null)
    {
        if (string.IsNullOrEmpty(templates))
        {
            // Each part becomes a rule of its own, so the ignore file names themselves end up
            // ignored.
            templates = ".gitignore|.vscodeignore|out";
        }
        
        var items = new List<string>();
        
        items.AddRange(templates.Split('|'));
        if (!string.IsNullOrEmpty(workingPath))
        {
            items.AddRange(GetIgnoresFromFile(PathCombine.Combine(workingPath, ".gitignore")));
            // The .gitignore one level above the working path is read too; a missing file adds no
            // rules.
            items.AddRange(GetIgnoresFromFile(PathCombine.Combine(workingPath, "..",".gitignore")));
            items.AddRange(GetIgnoresFromFile(PathCombine.Combine(workingPath, ".vscodeignore")));
        }
        
        return items;
    }

    private static List<string> GetIgnoresFromFile(string fileName)
    {
        var items = new List<string>();

        var text = GetTextFromFile(fileName);
        if (!string.IsNullOrEmpty(text))
        {
            foreach (var line in text.Split('\n'))
            {
                // Text is split on '\n' only, so a '\r' from CRLF files stays on the end of the
                // line.
                if (!string.IsNullOrEmpty(line) && !line.StartsWith("#"))
                {
                    items.Add(line);
                }
            }
        }

        return items;
    }

    private static string GetTextFromFile(string fileName)
    {
        
        if (!File.Exists(fileName))
        {
            return null;
        }

        return File.ReadAllText(fileName);
    }
}
