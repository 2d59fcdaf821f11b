using static Ralnomex.Tests.TestEnvironment;

namespace Ralnomex.Tests;

public class BuildMachineTests
{
    internal static string LocalSettings(string dir)
        => Write(dir, "machines.json", $$"""{ "BuildMachine": [ { "Name": "local", "Type": "Local", "ProjectsPath": "{{dir}}/machine" } ] }""");

    /// <summary>
    /// A project that builds the files of src/ on the named build machine, as the folder's name.
    /// </summary>
    internal static string Project(string dir, string settings, string machine, string properties = "") => $"""
        <PropertyGroup>
          <RalnomexProjectName>{Path.GetFileName(dir)}</RalnomexProjectName>
          <RalnomexPlatform>Aurora</RalnomexPlatform>
          <RalnomexPlatformVersion>5.0</RalnomexPlatformVersion>
          <RalnomexPlatformTarget>x86_64</RalnomexPlatformTarget>
          <RalnomexBuildMachineConfig>{settings}</RalnomexBuildMachineConfig>
          <RalnomexBuildMachine>{machine}</RalnomexBuildMachine>
          <RalnomexOutputPath>bin</RalnomexOutputPath>
          <RalnomexResult>obj/result.txt</RalnomexResult>
          {properties}
        </PropertyGroup>
        <ItemGroup><RalnomexBuildItem Include="src/**" Link="%(RecursiveDir)%(Filename)%(Extension)" /></ItemGroup>
        """;

    internal static string Main(string body) => "#include <cstdio>\n\nint main()\n{\n    " + body + ";\n}\n";

    private static string MachineCopy(string dir, params string[] path)
        => Path.Combine([dir, "machine", Path.GetFileName(dir), .. path]);

    /// <summary>
    /// A change of main.cpp, later than the build: the machine may keep write times to the second.
    /// </summary>
    private static void Edit(string dir, string text)
    {
        Thread.Sleep(1100);
        Write(dir, "src/main.cpp", text);
    }

    /// <summary>
    /// Builds a CMake project, then again after a change, then with a compile error.
    /// </summary>
    internal static void BuildsCMakeProject(string dir, string project)
    {
        Write(dir, "src/CMakeLists.txt", "cmake_minimum_required(VERSION 3.10)\nproject(capp CXX)\nadd_executable(capp main.cpp)\n");
        Write(dir, "src/main.cpp", Main("std::puts(\"first build\")"));
        var (code, output) = MSBuild(dir, project, "-t:RalnomexBuild", "-getItem:RalnomexBuildOutput");
        Assert.True(code == 0, output);
        Assert.Contains($"\"FullPath\": \"{dir}/bin/capp\"", output);
        Assert.Contains("first build", File.ReadAllText(Path.Combine(dir, "bin", "capp")));

        Edit(dir, Main("std::puts(\"second build\")"));
        (code, output) = MSBuild(dir, project, "-t:RalnomexBuild");
        Assert.True(code == 0, output);
        Assert.Contains("second build", File.ReadAllText(Path.Combine(dir, "bin", "capp")));

        Edit(dir, Main("undeclared()"));
        (code, output) = MSBuild(dir, project, "-t:RalnomexBuild");
        Assert.NotEqual(0, code);
        Assert.Matches(@"main\.cpp\(5,5\): error : .undeclared. was not declared", output);
    }

    [Fact]
    public void CMakeProjectBuildsLocally()
    {
        var dir = TempDir();
        BuildsCMakeProject(dir, Project(dir, LocalSettings(dir), "local"));
        Assert.StartsWith("## Adding by Ralnomex\nset(RALNOMEX_CONFIG debug)", File.ReadAllText(MachineCopy(dir, "CMakeLists.txt")));
    }

    [Theory]
    [InlineData("CONFIG += ralnomex-aurora\n", "#include <ralnomex.h>\n")]
    [InlineData("", "")]
    public void QMakeProjectBuildsWithTheInjectedHeader(string config, string include)
    {
        var dir = TempDir();
        Write(dir, "src/app.pro", "TEMPLATE = app\nCONFIG += console\nCONFIG -= qt\n" + config + "TARGET = qapp\nSOURCES += main.cpp\n");
        Write(dir, "src/main.cpp", include + Main("std::puts(RALNOMEX_AURORA_5_0 ? \"aurora\" : \"\")"));

        var (code, output) = MSBuild(dir, Project(dir, LocalSettings(dir), "local"), "-t:RalnomexBuild");
        Assert.True(code == 0, output);
        Assert.Equal("aurora", Run(dir, Path.Combine(dir, "bin", "qapp")).Output.Trim());
        var pro = File.ReadAllText(MachineCopy(dir, "app.pro"));
        Assert.StartsWith("\n## Adding by Ralnomex\nCONFIG += debug\nDEFINES += RALNOMEX RALNOMEX_X86_64 RALNOMEX_AURORA RALNOMEX_AURORA_5_0", pro);
        Assert.Equal(config != "", pro.Contains("include(.ralnomex/application/application.pri)"));
        Assert.Equal(config != "", File.Exists(MachineCopy(dir, ".ralnomex", "application", "application.pri")));
    }

    [Fact]
    public void CompileErrorNamesTheLocalSource()
    {
        var dir = TempDir();
        Write(dir, "src/app.pro", "CONFIG -= qt\nSOURCES += code/main.cpp\n");
        Write(dir, "src/code/main.cpp", Main("undeclared()"));

        var (code, output) = MSBuild(dir, Project(dir, LocalSettings(dir), "local"), "-t:RalnomexBuild");
        Assert.NotEqual(0, code);
        Assert.Contains($"{dir}/src/code/main.cpp(5,5): error : ‘undeclared’ was not declared in this scope", output);
        Assert.Contains("error : Build error: 2", output);
    }

    [Fact]
    public void BuildScriptsRunInOrder()
    {
        var dir = TempDir();
        var outPath = ".out/$RALNOMEX_CONFIG/$RALNOMEX_PLATFORM/$RALNOMEX_PLATFORM_VERSION/$RALNOMEX_PLATFORM_TARGET";
        Write(dir, "src/build.sh", $"mkdir -p {outPath}\necho built > {outPath}/result.txt\n");
        Write(dir, "src/sb2_pack.sh", $"echo packed >> {outPath}/result.txt\n");

        var (code, output) = MSBuild(dir, Project(dir, LocalSettings(dir), "local", "<RalnomexBuildScripts>build.sh sb2_pack.sh</RalnomexBuildScripts>"), "-t:RalnomexBuild");
        Assert.True(code == 0, output);
        Assert.Equal("built\npacked\n", File.ReadAllText(Path.Combine(dir, "bin", "result.txt")));
    }

    [Fact]
    public async Task LocalExecuteTakesTheCommandAsWritten()
    {
        using var machine = Machines.GetMachine(new ConnectConfig { Type = MachineType.Local });
        var output = new List<string>();
        Assert.Equal(0, await machine.Execute("echo \"two  spaces\" 'and \"quotes\"'", TempDir(), output));
        Assert.Equal(["two  spaces and \"quotes\""], output);
    }

    [Fact]
    public void PublishBuildsSignsAndBringsTheRpm()
    {
        var dir = TempDir();
        Write(dir, "src/main.cpp", Main("std::puts(\"published\")"));
        Write(dir, "src/rpm/app.spec", """
            Name: %{ProjectName}
            Version: %{PublishVersion}
            Release: 1
            Summary: A test package
            License: MIT

            %description
            A test package.

            %build
            g++ -o app main.cpp

            %install
            install -D app %{buildroot}/usr/bin/app

            %files
            /usr/bin/app
            """);
        var (code, output) = Run(dir, "openssl", "req", "-x509", "-newkey", "rsa:2048", "-keyout", "key.pem", "-out", "cert.pem",
                                 "-days", "1", "-subj", "/CN=test", "-passout", "pass:secret");
        Assert.True(code == 0, output);
        var signing = "<RalnomexIsPublish>true</RalnomexIsPublish><RalnomexPublishVersion>1.2.3</RalnomexPublishVersion>"
                      + "<RalnomexSignCertFilePath>cert.pem</RalnomexSignCertFilePath><RalnomexSignKeyFilePath>key.pem</RalnomexSignKeyFilePath>";

        (code, output) = MSBuild(dir, Project(dir, LocalSettings(dir), "local", signing + "<RalnomexSignKeyPassphrase>secret</RalnomexSignKeyPassphrase>"), "-t:RalnomexBuild");
        Assert.True(code == 0, output);
        Assert.Contains("Signed: ", output);
        var rpm = Assert.Single(Directory.GetFiles(Path.Combine(dir, "bin"), "*.rpm"));
        Assert.StartsWith(Path.GetFileName(dir) + "-1.2.3-1.", Path.GetFileName(rpm));
        Assert.Contains("/usr/bin/app", Run(dir, "rpm", "-qlp", rpm).Output);

        (code, output) = MSBuild(dir, Project(dir, LocalSettings(dir), "local", signing + "<RalnomexSignKeyPassphrase>wrong</RalnomexSignKeyPassphrase>"), "-t:RalnomexBuild");
        Assert.Contains("the key does not open with its passphrase", output);
        Assert.NotEqual(0, code);
    }

    [Fact]
    public void CleanKeepsOnlyTheBuiltSources()
    {
        var dir = TempDir();
        Write(dir, "src/CMakeLists.txt", "project(capp CXX)\nadd_executable(capp main.cpp)\n");
        Write(dir, "src/main.cpp", Main("std::puts(\"one\")"));
        var project = Project(dir, LocalSettings(dir), "local");
        var (code, output) = MSBuild(dir, project, "-t:RalnomexBuild");
        Assert.True(code == 0, output);
        Assert.True(Directory.Exists(MachineCopy(dir, ".build")));

        (code, output) = MSBuild(dir, project, "-t:RalnomexClean");
        Assert.True(code == 0, output);
        Assert.Equal(["CMakeLists.txt", "main.cpp"], Directory.GetFileSystemEntries(MachineCopy(dir)).Select(Path.GetFileName).Order());
    }

    [Theory]
    [InlineData("<RalnomexPlatform>Nowhere</RalnomexPlatform>", "Not found platform: Nowhere")]
    [InlineData("<RalnomexPlatformVersion>9.9</RalnomexPlatformVersion>", "Not found platform version: 9.9")]
    [InlineData("<RalnomexBuildMachine>absent</RalnomexBuildMachine>", "Not found BuildMachine: absent, in config file: ")]
    public void UnknownSettingFailsWithItsMessage(string setting, string message)
    {
        var dir = TempDir();
        Write(dir, "src/main.cpp", Main("return 0"));
        var (code, output) = MSBuild(dir, Project(dir, LocalSettings(dir), "local", setting), "-t:RalnomexBuild");
        Assert.NotEqual(0, code);
        Assert.Contains(message, output);
    }
}
