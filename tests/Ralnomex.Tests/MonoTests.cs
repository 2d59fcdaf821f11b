using System.IO.Compression;
using static Ralnomex.Tests.TestEnvironment;

namespace Ralnomex.Tests;

public class MonoTests
{
    [Fact]
    public void CheckMonoFindsTheFolderOrUnpacksIt()
    {
        var dir = TempDir();
        var tools = CopyTools(dir);
        var mono = Path.Combine(dir, "mono");

        var (code, output) = MSBuild(dir, "", "-t:RalnomexCheckMono", "-p:RalnomexTools=" + tools);
        Assert.NotEqual(0, code);
        Assert.Contains("Mono lib not found in " + mono, output);

        Directory.CreateSymbolicLink(mono, Mono);
        (code, output) = MSBuild(dir, "", "-t:RalnomexCheckMono", "-p:RalnomexTools=" + tools);
        Assert.True(code == 0, output);

        // This removes the link, not the shared Mono folder it points to.
        Directory.Delete(mono);
        // mono.pack takes the folder's place. The zip holds the contents of "packed" without the
        // folder itself, so unpacking gives mono/4.5/readme.txt.
        Write(dir, "packed/4.5/readme.txt", "a Mono library folder");
        ZipFile.CreateFromDirectory(Path.Combine(dir, "packed"), mono + ".pack");
        (code, output) = MSBuild(dir, "", "-t:RalnomexCheckMono", "-p:RalnomexTools=" + tools);
        Assert.True(code == 0, output);
        Assert.True(File.Exists(Path.Combine(mono, "4.5", "readme.txt")));
    }

    [Fact]
    public void ResolverCopiesTheReferencesOfAnAssembly()
    {
        var dir = TempDir();
        Directory.CreateDirectory(Path.Combine(dir, "app"));
        // Only System.Xml.dll is in app. Its references, and mscorlib under mono/4.5, must come
        // from the Mono library path.
        File.Copy(Path.Combine(Mono, "4.5", "System.Xml.dll"), Path.Combine(dir, "app", "System.Xml.dll"));

        var (code, output) = MSBuild(dir, "<ItemGroup><RalnomexAssembly Include=\"app/System.Xml.dll\" /></ItemGroup>",
                                     "-t:RalnomexResolveDependencies", "-p:RalnomexMonoLibraryPath=" + Mono);
        Assert.True(code == 0, output);
        Assert.True(File.Exists(Path.Combine(dir, "app", "mono", "4.5", "mscorlib.dll")));
        foreach (var reference in new[] { "System", "System.Configuration", "System.Security", "Mono.Security" })
            Assert.True(File.Exists(Path.Combine(dir, "app", reference + ".dll")), reference);
        // Each resolved reference is logged on its own line, indented four spaces.
        Assert.Contains("\n    System.Configuration, Version: 4.0.0.0, PublicKeyToken: b03f5f7f11d50a3a", output);
    }

    [Fact]
    public void ResolverFailsNamingAMissingReference()
    {
        var dir = TempDir();
        Directory.CreateDirectory(Path.Combine(dir, "app"));
        // The assertion below needs a reference of Pastel.dll that the Mono library lacks. The
        // error names the path looked for under app.
        File.Copy(Path.Combine(Tools, "Pastel.dll"), Path.Combine(dir, "app", "Pastel.dll"));

        var (code, output) = MSBuild(dir, "<ItemGroup><RalnomexAssembly Include=\"app/Pastel.dll\" /></ItemGroup>",
                                     "-t:RalnomexResolveDependencies", "-p:RalnomexMonoLibraryPath=" + Mono);
        Assert.NotEqual(0, code);
        Assert.Matches($@"error : Not found: {dir}/app/[\w.]+\.dll", output);
    }
}
