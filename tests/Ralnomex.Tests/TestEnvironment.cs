using System.Diagnostics;
using Ralnomex.Settings;

namespace Ralnomex.Tests;

/// <summary>
/// The checkout's build output, temporary folders, and MSBuild run as users run it.
/// </summary>
internal static class TestEnvironment
{
    internal static readonly string Root = FindRoot();
    internal static readonly string Tools = Path.Combine(Root, "out", "tools");
    internal static readonly string Stubs = Path.Combine(Root, "stubs");
    internal static readonly string Mono = Environment.GetEnvironmentVariable("RALNOMEX_TEST_MONO") ?? "/usr/lib/mono";

    private static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Ralnomex.sln")))
            dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    internal static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "ralnomex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    internal static string Write(string dir, string relativePath, string text)
    {
        var path = Path.Combine(dir, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// A copy of the tools and platforms folders, so that ../mono and ../mono.pack beside the
    /// tools are the test's own.
    /// </summary>
    internal static string CopyTools(string dir)
    {
        var tools = Path.Combine(dir, "tools");
        CopyDirectory.Copy(Tools, tools, true);
        CopyDirectory.Copy(Path.Combine(Root, "out", "platforms"), Path.Combine(dir, "platforms"), true);
        return tools + "/";
    }

    /// <summary>
    /// The build machine settings that the test command writes for the services it starts.
    /// </summary>
    internal static string MachinesSettings()
        => Environment.GetEnvironmentVariable("RALNOMEX_TEST_MACHINES")
           ?? throw new InvalidOperationException("RALNOMEX_TEST_MACHINES is not set: run the tests with tests/run.sh");

    /// <summary>
    /// Connects to the machine of that name in the test command's settings.
    /// </summary>
    internal static async Task<IMachine> Connect(string name)
    {
        var machine = Machines.GetMachine(SettingsFile.Find<BuildMachineConfig>(MachinesSettings(), "BuildMachine", name)!);
        await machine.Connect();
        return machine;
    }

    /// <summary>
    /// Writes a project that imports the targets, from RalnomexTools when a test sets it, and runs
    /// MSBuild on it with the arguments given.
    /// </summary>
    internal static (int ExitCode, string Output) MSBuild(string dir, string body, params string[] args)
    {
        var project = Write(dir, "Test.proj", $"""
            <Project>
            <PropertyGroup><RalnomexTools Condition="'$(RalnomexTools)' == ''">{Tools}/</RalnomexTools></PropertyGroup>
            <Import Project="$(RalnomexTools)Ralnomex.targets" />
            {body}
            </Project>
            """);
        return Run(dir, "dotnet", ["msbuild", project, "-nologo", "-nodeReuse:false", .. args]);
    }

    internal static (int ExitCode, string Output) Run(string workingDir, string fileName, params string[] args)
    {
        var info = new ProcessStartInfo(fileName)
        {
            WorkingDirectory = workingDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true
        };
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        // A nested MSBuild must not inherit the test host's MSBuild settings.
        foreach (var key in info.Environment.Keys.Where(k => k.StartsWith("MSBuild", StringComparison.OrdinalIgnoreCase)).ToList())
            info.Environment.Remove(key);
        info.Environment["PATH"] = Stubs + ":" + info.Environment["PATH"];
        using var process = Process.Start(info)!;
        process.StandardInput.Close();
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }
}
