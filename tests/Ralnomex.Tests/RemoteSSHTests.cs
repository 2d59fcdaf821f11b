using System.IO.Compression;
using static Ralnomex.Tests.TestEnvironment;

namespace Ralnomex.Tests;

/// <summary>
/// Against the OpenSSH server that the test command starts on loopback, for the settings' "ssh"
/// entry. The machine is this one, so what it holds is checked on disk.
/// </summary>
public class RemoteSSHTests
{
    [Fact]
    public void CMakeProjectBuildsOverSSH()
    {
        var dir = TempDir();
        BuildMachineTests.BuildsCMakeProject(dir, BuildMachineTests.Project(dir, MachinesSettings(), "ssh"));
    }

    [Fact]
    public async Task ExecuteReturnsTheExitCodeAndLines()
    {
        var dir = TempDir();
        // read -p prompts for a password. ExecuteScript supplies "secret", and only "accepted"
        // proves it arrived.
        Write(dir, "run.sh", $"echo \"in {dir}\"\nread -p 'Password:' answer\necho\n[ \"$answer\" = secret ] && echo accepted\nexit 3\n");
        using var machine = await Connect("ssh");
        var output = new List<string>();
        var logged = new List<string>();

        var code = await machine.ExecuteScript("bash run.sh", dir, "secret", output, line => logged.Add(line), new() { { dir, "<project>" } });
        Assert.Equal(3, code);
        Assert.Contains("in <project>", output);
        Assert.Contains("accepted", output);
        // The prompt must not reach the output lines.
        Assert.DoesNotContain(output, line => line.Contains("Password:"));
        Assert.Equal(output, logged);

        Assert.Equal(0, await machine.Execute("true", dir));
    }

    [Fact]
    public async Task DownloadMakesRelativeLinksAndUnpacks()
    {
        var dir = TempDir();
        var remote = Path.Combine(dir, "remote");
        Write(remote, "a.txt", "a");
        // A relative link on the remote side.
        File.CreateSymbolicLink(Path.Combine(remote, "link.txt"), "a.txt");
        Write(dir, "packed/x.txt", "x");
        ZipFile.CreateFromDirectory(Path.Combine(dir, "packed"), Path.Combine(remote, "data.pack"));
        using var machine = await Connect("ssh");
        var local = Path.Combine(dir, "local");
        var ignore = Ignores.GetIgnore(null);

        var info = machine.DownloadInfo(local, remote, ignore);
        Assert.True(await machine.Download(local, info, ignore));
        // The download recreates the link as relative, "a.txt", not an absolute path.
        Assert.Equal("a.txt", new FileInfo(Path.Combine(local, "link.txt")).LinkTarget);
        // data.pack arrives unpacked, as a folder named without the extension.
        Assert.Equal("x", File.ReadAllText(Path.Combine(local, "data", "x.txt")));
    }

    [Fact]
    public async Task FileOperationsWorkOnTheMachine()
    {
        var dir = TempDir();
        var file = Write(dir, "sub/Found.TXT", "found");
        Write(dir, "sub/inner/more.txt", "more");
        using var machine = await Connect("ssh");

        // Over loopback the SSH user is the local user, so both home paths match.
        Assert.Equal(Environment.GetEnvironmentVariable("HOME"), machine.GetHomePath());
        // "*.txt" matches "Found.TXT", so the match ignores case. The file directly under sub is
        // returned, not inner/more.txt.
        Assert.Equal(file, machine.FindFile(Path.Combine(dir, "sub"), "*.txt"));
        Assert.Null(machine.FindFile(Path.Combine(dir, "sub"), "*.cpp"));
        machine.MakeExecute(file);
        Assert.True(File.GetUnixFileMode(file).HasFlag(UnixFileMode.UserExecute));
        // A file that opens for reading only, whoever reads it.
        await machine.UploadFile("/sys/devices/system/cpu/online", Path.Combine(dir, "online"));
        Assert.Equal(File.ReadAllText("/sys/devices/system/cpu/online"), File.ReadAllText(Path.Combine(dir, "online")));
        await machine.RemoveFile(file);
        Assert.False(File.Exists(file));
        await machine.RemoveDir(Path.Combine(dir, "sub"));
        Assert.False(Directory.Exists(Path.Combine(dir, "sub")));
    }
}
