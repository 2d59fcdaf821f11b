using System.Text.Json;
using static Ralnomex.Tests.TestEnvironment;

namespace Ralnomex.Tests;

public class NativeLibraryTests
{
    private static string WriteLibraries(string dir)
    {
        foreach (var file in new[]
                 {
                     "aurora/1.0/x86_64/old.so", "aurora/2.0/x86_64/picked.so", "aurora/2.0/x86_64/sub/data.bin", "aurora/2.5/x86_64/new.so",
                     "ios/1.0/Shared.xcframework/Info.plist", "ios/1.0/Shared.xcframework/ios-arm64/Shared.framework/Shared", "ios/1.0/arm64/Lib.framework/Lib",
                     "macos/1.0/arm64/libplugin.dylib",
                     "android/1.0/shared.aar", "android/1.0/arm64/lib.jar", "android/1.0/arm64/ignored.txt"
                 })
            Write(dir, "lib/" + file, file);
        return """<PropertyGroup><RalnomexNativeLibrary>lib</RalnomexNativeLibrary></PropertyGroup>""";
    }

    /// <summary>
    /// Aurora 2.1 takes 2.0: 2.5 is above it and 1.0 is lower. macOS 1.5 takes 1.0. Links keep
    /// paths below the target folder (sub/data.bin). For Android, only .aar and .jar are taken, so
    /// ignored.txt is dropped.
    /// </summary>
    [Theory]
    [InlineData("Aurora", "2.1", "x86_64", "Content", "picked.so=|sub/data.bin=")]
    [InlineData("iOS", "1.0", "arm64", "Content", "Shared.xcframework/Info.plist=AppleFramework|Shared.xcframework/ios-arm64/Shared.framework/Shared=AppleFramework|Lib.framework/Lib=AppleFramework")]
    [InlineData("macOS", "1.5", "arm64", "Content", "libplugin.dylib=PluginLibrary")]
    [InlineData("Android", "1.0", "arm64", "AndroidLibrary", "shared.aar=|lib.jar=")]
    public void PicksTheFilesOfTheHighestVersionNotAbove(string platform, string version, string target, string itemType, string expected)
    {
        var dir = TempDir();
        var (code, output) = MSBuild(dir, WriteLibraries(dir), "-t:RalnomexNativeLibraries", "-getItem:" + itemType,
                                     "-p:RalnomexPlatform=" + platform, "-p:RalnomexPlatformVersion=" + version, "-p:RalnomexPlatformTarget=" + target);
        Assert.True(code == 0, output);

        // Items without PublishFolderType become "name=", matching the empty entries in the
        // expected list.
        var items = JsonDocument.Parse(output).RootElement.GetProperty("Items").GetProperty(itemType).EnumerateArray()
            .Select(item => item.GetProperty("Link").GetString() + "="
                            + (item.TryGetProperty("PublishFolderType", out var type) ? type.GetString() : ""));
        Assert.Equal(expected.Split('|').Order(), items.Order());
    }

    [Fact]
    public void WarnsWhenTheVersionIsBelowEveryFolder()
    {
        var dir = TempDir();
        // The lowercase platform still matches. A version below every folder warns, but the build
        // succeeds.
        var (code, output) = MSBuild(dir, WriteLibraries(dir), "-t:RalnomexNativeLibraries",
                                     "-p:RalnomexPlatform=aurora", "-p:RalnomexPlatformVersion=0.5", "-p:RalnomexPlatformTarget=x86_64");
        Assert.True(code == 0, output);
        Assert.Contains("warning : Not found native library version for: 0.5", output);
    }
}
