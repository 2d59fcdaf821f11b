using Ralnomex.Settings;
using static Ralnomex.Tests.TestEnvironment;

namespace Ralnomex.Tests;

/// <summary>
/// Against the remote agent stand-in that the test command starts on loopback, for the settings'
/// "agent" entry. The agent works on this machine, so what it holds is checked on disk.
/// </summary>
public class RemoteAgentTests
{
    [Fact]
    public async Task UploadAndSyncMirrorATree()
    {
        var dir = TempDir();
        var local = Path.Combine(dir, "local");
        var remote = Path.Combine(dir, "remote");
        var file = Write(local, "src/main.cpp", "int main() {}");
        // A fixed timestamp, so the upload can be checked to keep modification times.
        File.SetLastWriteTime(file, new DateTime(2020, 1, 2, 3, 4, 5));
        Write(local, "obj/skipped.o", "ignored by the rules");
        Write(remote, "leftover.txt", "old");
        using var machine = await Connect("agent");
        Assert.Equal(MachineOS.Linux, machine.OS);

        // The "obj" rule keeps obj/skipped.o off the machine.
        Assert.True(await machine.UploadPath(local, remote, new Ignore().Add("obj")));
        Assert.Equal("int main() {}", File.ReadAllText(Path.Combine(remote, "src", "main.cpp")));
        Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), File.GetLastWriteTime(Path.Combine(remote, "src", "main.cpp")));
        // Upload mirrors the tree: a file only on the remote side is removed.
        Assert.False(File.Exists(Path.Combine(remote, "leftover.txt")));

        Write(remote, "src/stale.cpp", "old");
        // A root with no name and main.cpp as its only child. Sync must remove stale.cpp, which is
        // absent from it.
        var tree = new FileSyncInfo("", false) { Childs = [new FileSyncInfo(new FileInfo(file))] };
        Assert.True(await machine.Sync(tree, Path.Combine(remote, "src")));
        Assert.Equal(["main.cpp"], Directory.GetFiles(Path.Combine(remote, "src")).Select(Path.GetFileName));
    }

    [Fact]
    public async Task ExecuteStreamsLinesAndTheExitCode()
    {
        var dir = TempDir();
        // One line goes to standard output and one to standard error. Both reach the log, and the
        // directory is shown as "<dir>" through the replacement map.
        Write(dir, "script.sh", $"echo first\necho \"second in {dir}\" >&2\nexit 4\n");
        using var machine = await Connect("agent");
        var logged = new List<string>();
        var output = new List<string>();

        Assert.Equal(4, await machine.Execute("script.sh", dir, output, line => logged.Add(line), null, new() { { dir, "<dir>" } }));
        // The two streams may arrive in either order, hence Order().
        Assert.Equal(["first", "second in <dir>"], logged.Order());
        // Collected output matches the log in arrival order.
        Assert.Equal(logged, output);
    }

    [Fact]
    public async Task RemovalsWorkAndFailuresCarryTheAgentsError()
    {
        var dir = TempDir();
        var file = Write(dir, "sub/file.txt", "x");
        using var machine = await Connect("agent");

        await machine.RemoveFile(file);
        Assert.False(File.Exists(file));
        await machine.RemoveDir(Path.Combine(dir, "sub"));
        Assert.False(Directory.Exists(Path.Combine(dir, "sub")));
        // Removing an absent directory throws, and the message carries the path from the agent's
        // error.
        var error = await Assert.ThrowsAnyAsync<Exception>(() => machine.RemoveDir(Path.Combine(dir, "sub")));
        Assert.Contains(Path.Combine(dir, "sub"), error.Message);
    }

    [Fact]
    public void CleanTaskRunsThroughTheAgent()
    {
        var dir = TempDir();
        var source = Write(dir, "src/main.cpp", "int main() {}");
        Write(dir, "obj/result.txt", $"{source}|main.cpp\n");
        var settings = Write(dir, "machines.json", $$"""
            { "BuildMachine": [ { "Name": "agent", "Type": "RemoteRalnomex", "ProjectsPath": "{{dir}}/machine",
              "Host": "{{SettingsFile.Find<BuildMachineConfig>(MachinesSettings(), "BuildMachine", "agent")!.Host}}" } ] }
            """);
        // The machine copy lives at ProjectsPath/<project folder name>. Clean must remove .build
        // and .out and keep main.cpp.
        var copy = Path.Combine(dir, "machine", Path.GetFileName(dir));
        Write(copy, "main.cpp", "int main() {}");
        Write(copy, ".build/main.o", "object");
        Write(copy, ".out/app", "program");

        var (code, output) = MSBuild(dir, BuildMachineTests.Project(dir, settings, "agent"), "-t:RalnomexClean");
        Assert.True(code == 0, output);
        Assert.Equal(["main.cpp"], Directory.GetFileSystemEntries(copy).Select(Path.GetFileName));
    }
}
