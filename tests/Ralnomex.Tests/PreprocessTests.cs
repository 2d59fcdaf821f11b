using System.Text;
using static Ralnomex.Tests.TestEnvironment;

namespace Ralnomex.Tests;

public class PreprocessTests
{
    private static readonly string[] Source =
    [
        /* 1 */ "import QtQuick 2.0",
        /* 2 */ "import \"util.js\" as Util // the helpers",
        /* 3 */ "",
        /* 4 */ "/* a comment",
        /* 5 */ "   over two lines */",
        /* 6 */ "Item {",
        /* 7 */ "    property string text: \"say \\\"hi\\\" // and /* this */\"",
        /* 8 */ "    property string single: 'it\\'s' /* inline */",
        /* 9 */ "#ifdef A",
        /* 10 */ "    property int a: 1",
        /* 11 */ "#ifndef B",
        /* 12 */ "    property int onlyA: 2",
        /* 13 */ "#else",
        /* 14 */ "    property int aAndB: 3",
        /* 15 */ "#endif",
        /* 16 */ "#elif defined C",
        /* 17 */ "    property int c: 4",
        /* 18 */ "#else",
        /* 19 */ "    property int none: 5",
        /* 20 */ "#endif // none",
        /* 21 */ "#if defined(A) && !defined(B)",
        /* 22 */ "    property bool aNotB: true",
        /* 23 */ "#endif",
        /* 24 */ "#define LOCAL 2",
        /* 25 */ "#if LOCAL >= 2 || B",
        /* 26 */ "    property bool local: true",
        /* 27 */ "#endif",
        /* 28 */ "#undef LOCAL",
        /* 29 */ "#ifdef LOCAL",
        /* 30 */ "    property bool gone: true",
        /* 31 */ "#endif",
        /* 32 */ "}",
        /* 33 */ "Rectangle { color: \"red\" }",
    ];

    private static Dictionary<string, string> Load(string? defines, string text)
    {
        var file = Write(TempDir(), "Main.qml", text);
        return new PreprocessLoader(defines).Load(file)
            .ToDictionary(pair => Path.GetFileName(pair.Key), pair => Encoding.UTF8.GetString(pair.Value));
    }

    /// <summary>
    /// The source with comments, directives and the lines not in activeLines blanked.
    /// </summary>
    private static string Expected(int last, params int[] activeLines)
    {
        var lines = Source.Take(last).ToArray();
        for (int i = 0; i < lines.Length; i++)
        {
            if (i >= 8 && i < 31 && !activeLines.Contains(i + 1))
                lines[i] = "";
        }
        lines[1] = "import \"util.js\" as Util";
        lines[3] = lines[4] = "";
        lines[7] = "    property string single: 'it\\'s'";
        return string.Join("\n", lines);
    }

    [Theory]
    [InlineData("A", new[] { 10, 12, 22, 26 })]
    [InlineData("A;B", new[] { 10, 14, 26 })]
    [InlineData(null, new[] { 19, 26 })]
    public void LoaderKeepsActiveTokensInPlace(string? defines, int[] activeLines)
    {
        var files = Load(defines, string.Join("\n", Source) + "\n");

        Assert.Equal(["Main.qml", "Main#Rectangle.qml"], files.Keys);
        Assert.Equal(Expected(32, activeLines), files["Main.qml"]);
        Assert.Equal(string.Join("\n", Source[..2].Select((line, i) => i == 1 ? "import \"util.js\" as Util" : line))
                     + new string('\n', 31) + Source[32], files["Main#Rectangle.qml"]);
    }

    [Theory]
    [InlineData("Item {\n#endif\n}\n", "Main.qml(2)")]
    [InlineData("Item {\n#else\n}\n", "Main.qml(2)")]
    [InlineData("Item {\n#if 1\n#ifdef A\n#endif\n}\n", "Main.qml(2)")]
    [InlineData("Item {\n#if (1\n#endif\n}\n", "Main.qml(2)")]
    public void UnbalancedDirectivesNameTheFileAndLine(string text, string where)
    {
        var error = Assert.ThrowsAny<Exception>(() => Load(null, text));
        Assert.Contains(where, error.Message);
    }
}
