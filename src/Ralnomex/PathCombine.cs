/*
 * Joins path segments with a chosen separator, and turns a Unix-style path into Windows form by
 * dropping one leading '/' and flipping the remaining slashes.
 */
using System.Text;

namespace Ralnomex;

public static class PathCombine
{
    public static string ToWindowsPath(string path)
    {
        var newPath = path;
        if (newPath.StartsWith(@"/"))
        {
            newPath = newPath.Substring(1,newPath.Length-1);
        }
        newPath = newPath.Replace(@"/", @"\");
        
        return newPath;
    }
        
    /// <summary>
    /// Runs of trailing '/' or '\' are stripped from the base and after each segment, and one
    /// separator is added back at the end when the last segment ended in a slash. Leading slashes
    /// in a segment stay. E.g. Combine("a/", '/', "b", "c/") builds "a", then "a/b", then "a/b/c",
    /// and returns "a/b/c/".
    /// </summary>
    public static string Combine(string pathBase, char separator = '/', params string[] paths)
    {
        if (paths == null || !paths.Any())
        {
            return pathBase;
        }

        var slash = new[] {'/', '\\'};
        Action<StringBuilder> removeLastSlash = null;
        removeLastSlash = sb =>
        {
            if (sb.Length == 0)
            {
                return;
            }

            if (!slash.Contains(sb[sb.Length - 1]))
            {
                return;
            }

            sb.Remove(sb.Length - 1, 1);
            removeLastSlash(sb);
        };
        var sb = new StringBuilder();
        sb.Append(pathBase);

        removeLastSlash(sb);
        foreach (var path in paths)
        {
            sb.Append(separator);
            sb.Append(path);
            removeLastSlash(sb);
        }

        if (slash.Contains(paths.Last().Last()))
        {
            sb.Append(separator);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Uses the running platform's separator, while WinCombine and UnixCombine fix it to one style.
    /// </summary>
    public static string Combine(string pathBase, params string[] paths)
    {
        return Combine(pathBase, Path.DirectorySeparatorChar, paths);
    }

    public static string WinCombine(string pathBase, params string[] paths)
    {
        return Combine(pathBase, '\\', paths);
    }

    public static string UnixCombine(string pathBase, params string[] paths)
    {
        return Combine(pathBase, '/', paths);
    }
}
