using static Ralnomex.Tests.TestEnvironment;

namespace Ralnomex.Tests;

public class IgnoreTests
{
    private static readonly string[] Paths =
    [
        "a.o", "src/b.o", "keep.o", "src/keep.o", "main.cpp", "build/", "build/x.txt", "src/build/", "build",
        "root.txt", "src/root.txt", "docs/a.md", "docs/x/y/b.md", "src/docs/c.md", "docs/a.txt",
        "#x", "src/#x", "abc", "a/c", "abcd", "notes.md"
    ];

    [Fact]
    public void DecidesAsGitCheckIgnore()
    {
        var dir = TempDir();
        Write(dir, ".gitignore", "# objects\n*.o\nbuild/\n!keep.o\n/root.txt\ndocs/**/*.md\n\\#x\na?c\n");
        // check-ignore only works inside a repository.
        Assert.Equal(0, Run(dir, "git", "init", "-q").ExitCode);

        // git check-ignore prints just the ignored paths, in the order given. That is why Paths
        // filtered by IsIgnored must match it entry for entry.
        var (_, output) = Run(dir, "git", ["check-ignore", "--no-index", .. Paths]);
        var ignore = Ignores.GetIgnoreForPath(dir);
        Assert.Equal(output.Split('\n', StringSplitOptions.RemoveEmptyEntries), Paths.Where(ignore.IsIgnored));
    }
}
