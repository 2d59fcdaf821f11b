using Microsoft.Build.Framework;

namespace Ralnomex;

/// <summary>
/// A file that a build sends to the build machine: where it is here, and its '/'-separated path
/// in the project's copy there.
/// </summary>
public class SyncItem
{
    public string FullPath { get; }

    public string DestinationPath { get; }

    /// <summary>
    /// The folders of DestinationPath, none at the project root.
    /// </summary>
    public string[] SplitDestinationPath => DestinationPath.Split('/')[..^1];

    public SyncItem(ITaskItem item, string projectDirectory)
    {
        FullPath = item.GetMetadata("FullPath");
        var link = item.GetMetadata("Link");
        DestinationPath = (string.IsNullOrEmpty(link) ? Path.GetRelativePath(projectDirectory, FullPath) : link).Replace('\\', '/');
    }

    /// <summary>
    /// Reads back a line that ToString wrote.
    /// </summary>
    public SyncItem(string line)
    {
        var parts = line.Split('|');
        FullPath = parts[0];
        DestinationPath = parts[1];
    }

    public override string ToString()
    {
        return FullPath + "|" + DestinationPath;
    }
}
