using static Ralnomex.Tests.TestEnvironment;

namespace Ralnomex.Tests;

public class ExampleTests
{
    [Fact]
    public void ExampleRunsEveryTarget()
    {
        var dir = TempDir();
        var tools = CopyTools(dir);
        // The Mono check looks for a "mono" folder in this directory and stops with "Mono lib not
        // found" without it. The link points at the shared Mono library, so nothing is copied.
        Directory.CreateSymbolicLink(Path.Combine(dir, "mono"), Mono);
        var example = Path.Combine(dir, "example");
        CopyDirectory.Copy(Path.Combine(Root, "example"), example, true);
        var settings = Write(dir, "machines.json", $$"""{ "BuildMachine": [ { "Name": "local", "Type": "Local", "ProjectsPath": "{{dir}}/machine" } ] }""");

        var (code, output) = Run(example, "dotnet", "msbuild", "Example.proj", "-nologo", "-nodeReuse:false",
                                 "-p:RalnomexTools=" + tools, "-p:RalnomexBuildMachineConfig=" + settings);
        Assert.True(code == 0, output);
        Assert.Contains("Native files: example.conf", output);
        Assert.Contains($"Resources: {example}/bin/ui.crcc", output);
        Assert.Contains($"Built: {example}/bin/example", output);
        Assert.True(File.Exists(Path.Combine(example, "bin", "mono", "4.5", "mscorlib.dll")));
        // Order() keeps the check independent of file system listing order. Any other file copied
        // to the machine fails it.
        Assert.Equal(["CMakeLists.txt", "main.cpp"], Directory.GetFileSystemEntries(Path.Combine(dir, "machine", "Example")).Select(Path.GetFileName).Order());
    }
}
