using System.IO.Compression;
using Ralnomex.Build;
using static Ralnomex.Tests.TestEnvironment;

namespace Ralnomex.Tests;

public class UtilitiesTests
{
    [Fact]
    public async Task SerialQueueRunsJobsInOrder()
    {
        var queue = new SerialQueue();
        var done = new List<int>();
        // Even jobs wait 5 ms before recording, so any overlap between jobs would let odd ones
        // finish first and break the order check.
        var jobs = Enumerable.Range(0, 20).Select(i => i % 2 == 0
            ? queue.Enqueue(async () => { await Task.Delay(5); done.Add(i); })
            : queue.Enqueue(() => done.Add(i))).ToList();
        Assert.Equal(42, await queue.Enqueue(() => 42));
        await Task.WhenAll(jobs);
        Assert.Equal(Enumerable.Range(0, 20), done);
    }

    [Fact]
    public void LineBufferGivesCompleteLines()
    {
        var lines = new List<string>();
        var buffer = new LineBuffer(lines.Add);
        buffer.Append("a\r\nb");
        buffer.Append("c\n\nd");
        // The CR before LF is dropped, "b" waits for "c", and "d" stays held until Flush.
        Assert.Equal(["a", "bc", ""], lines);
        buffer.Flush();
        Assert.Equal("d", lines.Last());
    }

    [Fact]
    public void ProgressPrefixesThePercentage()
    {
        var messages = new List<string>();
        new Progress(() => 50, messages.Add).Report("upload");
        // This report produces no message; only the first one is expected.
        new Progress(null, messages.Add).Report("");
        Assert.Equal(["[50%] upload"], messages);
    }

    [Fact]
    public void PathCombineJoinsWithOneSeparator()
    {
        Assert.Equal("a/b/c/", PathCombine.UnixCombine("a//", "b/", "c/"));
        Assert.Equal(@"C:\x\y", PathCombine.WinCombine("C:", "x", "y"));
        Assert.Equal(@"C:\x\y", PathCombine.ToWindowsPath("/C:/x/y"));
        Assert.Equal("base", PathCombine.Combine("base"));
    }

    [Fact]
    public void CopyDirectoryCopiesTheTree()
    {
        var dir = TempDir();
        Write(dir, "from/a.txt", "a");
        Write(dir, "from/sub/b.txt", "b");

        CopyDirectory.Copy(Path.Combine(dir, "from"), Path.Combine(dir, "flat"), false);
        CopyDirectory.Copy(Path.Combine(dir, "from"), Path.Combine(dir, "deep"), true);
        Assert.Equal(["a.txt"], Directory.GetFileSystemEntries(Path.Combine(dir, "flat")).Select(Path.GetFileName));
        Assert.Equal("b", File.ReadAllText(Path.Combine(dir, "deep", "sub", "b.txt")));
        Assert.Throws<DirectoryNotFoundException>(() => CopyDirectory.Copy(Path.Combine(dir, "absent"), Path.Combine(dir, "x"), true));
    }

    [Fact]
    public void UnpackReplacesTheFolderAndMakesLinks()
    {
        var dir = TempDir();
        var pack = Path.Combine(dir, "data.pack");
        using (var archive = ZipFile.Open(pack, ZipArchiveMode.Create))
        {
            archive.CreateEntry("empty/");
            using (var writer = new StreamWriter(archive.CreateEntry("sub/file.txt").Open()))
                writer.Write("content");
            var link = archive.CreateEntry("sub/link.txt");
            // The top 16 bits hold the Unix mode: 0xA000 marks a symbolic link and 0x1FF its
            // rwxrwxrwx permissions, and the entry's content is the link target.
            link.ExternalAttributes = 0xA1FF << 16;
            using (var writer = new StreamWriter(link.Open()))
                writer.Write("file.txt");
        }
        // A leftover file in the target folder checks that unpacking replaces the folder rather
        // than merging into it.
        Write(dir, "data/stale.txt", "old");

        Pack.Unpack(pack);
        Assert.False(File.Exists(Path.Combine(dir, "data", "stale.txt")));
        Assert.True(Directory.Exists(Path.Combine(dir, "data", "empty")));
        Assert.Equal("file.txt", new FileInfo(Path.Combine(dir, "data", "sub", "link.txt")).LinkTarget);
        Assert.Equal("content", File.ReadAllText(Path.Combine(dir, "data", "sub", "link.txt")));
    }
}
