using System.Reflection;
using System.Text;
using RCC;
using static Ralnomex.Tests.TestEnvironment;

namespace Ralnomex.Tests;

public class ResourceBuilderTests
{
    private static string WriteResources(string dir)
    {
        var folder = Path.Combine(dir, "ui.qrc");
        // The #ifdef keeps only the MOBILE branch. The second top-level Text is split out as
        // Main#Text.qml, which must still begin with the import.
        Write(folder, "qml/Main.qml", "import QtQuick 2.0\nItem {\n#ifdef MOBILE\n    width: 10\n#else\n    width: 20\n#endif\n}\nText { text: \"x\" }\n");
        File.WriteAllBytes(Write(folder, "images/logo.png", ""), Enumerable.Range(0, 200).Select(i => (byte)i).ToArray());
        Write(folder, "data/sub/info.txt", "information");
        // An earlier bundle in the folder must not appear among the packed files.
        Write(folder, "old.rcc", "an earlier bundle");
        return folder;
    }

    /// <summary>
    /// The RCC data that MakeCRCC encrypts: the same resource file, loader and settings.
    /// </summary>
    private static byte[] PlainRcc(string folder, string defines)
    {
        // MakeRCC is private and static. It takes the folder and returns the resource file text.
        var qrc = (string)typeof(ResourceBuilder).GetMethod("MakeRCC", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [folder])!;
        var library = new RCCResourceLibrary
        {
            LibraryFormat = RCCResourceLibrary.Format.Binary,
            CompressThreshold = 0,
            CompressLevel = 9,
            Loader = new PreprocessLoader(defines)
        };
        Assert.True(library.InterpretResourceFile(new MemoryStream(Encoding.UTF8.GetBytes(qrc)), "ui.qrc", folder, false));
        using var output = new MemoryStream();
        Assert.True(library.Output(output));
        return output.ToArray();
    }

    [Fact]
    public void TaskPacksEachFolderIntoAnEncryptedBundle()
    {
        var dir = TempDir();
        var folder = WriteResources(dir);
        CopyDirectory.Copy(folder, Path.Combine(dir, "other"), true);
        var project = """
            <PropertyGroup><RalnomexDefines>MOBILE;AURORA</RalnomexDefines><RalnomexResourcesOutputPath>bundles</RalnomexResourcesOutputPath></PropertyGroup>
            <ItemGroup><RalnomexResource Include="ui.qrc;other" /></ItemGroup>
            """;

        var (code, output) = MSBuild(dir, project, "-t:RalnomexPackResources");
        Assert.True(code == 0, output);
        var bundle = File.ReadAllBytes(Path.Combine(dir, "bundles", "ui.crcc"));
        var plain = PlainRcc(folder, "MOBILE;AURORA");
        // The bundle differs from the plain data and is not shorter, so it is encrypted rather
        // than packed smaller.
        Assert.NotEqual(plain, bundle);
        Assert.True(bundle.Length >= plain.Length);
        // Identical contents under another name still give a different bundle.
        Assert.NotEqual(bundle, File.ReadAllBytes(Path.Combine(dir, "bundles", "other.crcc")));

        (code, output) = MSBuild(dir, project, "-t:RalnomexPackResources");
        Assert.True(code == 0, output);
        // A second run gives the same bytes for ui.crcc.
        Assert.Equal(bundle, File.ReadAllBytes(Path.Combine(dir, "bundles", "ui.crcc")));

        File.WriteAllBytes(Path.Combine(dir, "plain.rcc"), plain);
        var files = RCCTests.ReadWithQt(dir, RCCTests.RccDump.Value, Path.Combine(dir, "plain.rcc"));
        Assert.Equal(["/data/sub/info.txt", "/images/logo.png", "/qml/Main#Text.qml", "/qml/Main.qml"],
                     files.Keys.Select(key => key[1..]).Where(key => !key.StartsWith("/qt-project.org")).Order(StringComparer.Ordinal));
        var main = Encoding.UTF8.GetString(files[":/qml/Main.qml"]);
        Assert.Contains("width: 10", main);
        Assert.DoesNotContain("width: 20", main);
        Assert.DoesNotContain("#", main);
        Assert.StartsWith("import QtQuick 2.0\n", Encoding.UTF8.GetString(files[":/qml/Main#Text.qml"]));
    }

    [Fact]
    public void WatcherBuildsAgainAfterAFailedBuild()
    {
        var dir = TempDir();
        Write(dir, "files/Main.qml", "Item {}\n");
        var folder = Path.Combine(dir, "ui.qrc");
        // Through a link the folder can be removed and restored while the files stay in "files".
        File.CreateSymbolicLink(folder, "files");
        var built = new TaskCompletionSource<string>();
        var watcher = new ResourceBuilderWatcher();
        // TrySetResult, because the callback may run more than once.
        watcher.Start([folder], null, (name, data) => Task.FromResult(built.TrySetResult(name)));
        try
        {
            // The watched folder is gone for one build, then back.
            File.Delete(folder);
            // A missing folder throws from Change. The next Change must still build, so one
            // failure must not stop the watcher.
            Assert.Throws<DirectoryNotFoundException>(() => watcher.Change());
            File.CreateSymbolicLink(folder, "files");
            watcher.Change();
            // Waits at most 10 seconds for the rebuild.
            Assert.True(built.Task.Wait(10000));
        }
        finally
        {
            // Stopped in finally so the watcher never outlives the test.
            watcher.Stop();
        }
    }

    [Fact]
    public void MissingFolderFailsTheTask()
    {
        var dir = TempDir();
        var (code, output) = MSBuild(dir, "<ItemGroup><RalnomexResource Include=\"absent\" /></ItemGroup>", "-t:RalnomexPackResources");
        Assert.NotEqual(0, code);
        Assert.Contains("Not found resources in: " + Path.Combine(dir, "absent"), output);
    }
}
