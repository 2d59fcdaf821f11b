using System.Runtime.InteropServices;
using RCC;
using static Ralnomex.Tests.TestEnvironment;

namespace Ralnomex.Tests;

public class RCCTests
{
    /// <summary>
    /// The $(...) is expanded by bash, which is why Compile runs g++ through "bash -c".
    /// </summary>
    private static readonly string QtFlags = "$(pkg-config --cflags --libs Qt5Core) -fPIC";
    /// <summary>
    /// Lazy builds rccdump once per test run. ResourceBuilderTests reuses it as well.
    /// </summary>
    internal static readonly Lazy<string> RccDump = new(() => Compile(TempDir(), Path.Combine(Root, "tests", "qt", "rccdump.cpp")));

    private static string Compile(string dir, params string[] inputs)
    {
        var output = Path.Combine(dir, "rccdump");
        var (code, text) = Run(dir, "bash", "-c", $"g++ {string.Join(" ", inputs)} {QtFlags} -o {output}");
        Assert.True(code == 0, text);
        return output;
    }

    /// <summary>
    /// The files of a resource as Qt reads them: path to bytes.
    /// </summary>
    internal static Dictionary<string, byte[]> ReadWithQt(string dir, string program, params string[] args)
    {
        var (code, text) = Run(dir, program, args);
        Assert.True(code == 0, text);
        // Each file comes as one line: path, a tab, then its bytes in base64. Other lines are
        // dropped, and a repeated path would make ToDictionary throw.
        return text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line.Split('\t'))
            .Where(parts => parts.Length == 2)
            .ToDictionary(parts => parts[0], parts => Convert.FromBase64String(parts[1]));
    }

    /// <summary>
    /// 16 characters × 300 = 4800 bytes of repeated text, which compresses well.
    /// </summary>
    private static readonly byte[] Compressible = System.Text.Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("hello resources ", 300)));
    /// <summary>
    /// 700 bytes for b.bin. Its threshold of 100 keeps them stored, so the binary test finds them
    /// verbatim.
    /// </summary>
    private static readonly byte[] Stored = Enumerable.Range(0, 700).Select(i => (byte)(i * 7919 % 251)).ToArray();

    /// <summary>
    /// A document type, two qresource elements, one with no prefix, an alias, a directory with
    /// a subfolder and a file kept uncompressed by its threshold.
    /// </summary>
    private static string WriteQrc(string dir)
    {
        File.WriteAllBytes(Path.Combine(dir, "a.txt"), Compressible);
        File.WriteAllBytes(Path.Combine(dir, "b.bin"), Stored);
        Write(dir, "c.txt", "aliased");
        Write(dir, "d/e.txt", "in a directory");
        Write(dir, "d/f/g.txt", "in a subfolder");
        return Write(dir, "test.qrc", """
            <!DOCTYPE RCC>
            <RCC>
              <qresource prefix="/p">
                <file>a.txt</file>
                <file threshold="100">b.bin</file>
              </qresource>
              <qresource>
                <file alias="renamed.txt">c.txt</file>
                <file>d</file>
              </qresource>
            </RCC>
            """);
    }

    private static byte[] Output(RCCResourceLibrary library, Stream? temp = null)
    {
        using var output = new MemoryStream();
        // Output reports failure by returning false, as SecondPassWithoutMarkerFails relies on.
        Assert.True(library.Output(output, temp));
        return output.ToArray();
    }

    private static void AssertResources(Dictionary<string, byte[]> files)
    {
        Assert.Equal(Compressible, files[":/p/a.txt"]);
        Assert.Equal(Stored, files[":/p/b.bin"]);
        Assert.Equal("aliased"u8.ToArray(), files[":/renamed.txt"]);
        Assert.Equal("in a directory"u8.ToArray(), files[":/d/e.txt"]);
        Assert.Equal("in a subfolder"u8.ToArray(), files[":/d/f/g.txt"]);
        // An alias replaces the name, so c.txt is reachable only as renamed.txt. The qresource
        // with no prefix puts entries at the root, and the directory d is included with its
        // subfolder.
        Assert.DoesNotContain(":/c.txt", files.Keys);
    }

    [Fact]
    public void BinaryOutputIsReadBackByQt()
    {
        var dir = TempDir();
        var library = new RCCResourceLibrary { InputFiles = [WriteQrc(dir)], LibraryFormat = RCCResourceLibrary.Format.Binary };
        Assert.True(library.ReadFiles(false));
        var data = Output(library);
        File.WriteAllBytes(Path.Combine(dir, "test.rcc"), data);

        AssertResources(ReadWithQt(dir, RccDump.Value, Path.Combine(dir, "test.rcc")));
        // The text is stored compressed and the file under its threshold as it is.
        Assert.Equal(-1, data.AsSpan().IndexOf(Compressible));
        // -1 for the text means its 4800 bytes never appear as they are.
        Assert.NotEqual(-1, data.AsSpan().IndexOf(Stored));
    }

    [Fact]
    public void CodeOutputCompiles()
    {
        var dir = TempDir();
        // A hyphen is not valid in a C++ identifier, so compiling shows the init name is turned
        // into one.
        var library = new RCCResourceLibrary { InputFiles = [WriteQrc(dir)], LibraryFormat = RCCResourceLibrary.Format.C_Code, InitName = "my-res" };
        Assert.True(library.ReadFiles(false));
        File.WriteAllBytes(Path.Combine(dir, "qrc_test.cpp"), Output(library));

        var (code, text) = Run(dir, "g++", "-c", "qrc_test.cpp", "-o", "qrc_test.o");
        Assert.True(code == 0, text);
    }

    [Fact]
    public void SecondPassFillsTheCompiledFirstPass()
    {
        var dir = TempDir();
        var qrc = WriteQrc(dir);
        var pass1 = new RCCResourceLibrary { InputFiles = [qrc], LibraryFormat = RCCResourceLibrary.Format.Pass1 };
        Assert.True(pass1.ReadFiles(false));
        File.WriteAllBytes(Path.Combine(dir, "pass1.cpp"), Output(pass1));
        // -fPIC lets pass1.o be linked into the rccdump build below.
        var (code, text) = Run(dir, "g++", "-fPIC", "-c", "pass1.cpp", "-o", "pass1.o");
        Assert.True(code == 0, text);

        var pass2 = new RCCResourceLibrary { InputFiles = [qrc], LibraryFormat = RCCResourceLibrary.Format.Pass2 };
        Assert.True(pass2.ReadFiles(false));
        using (var temp = File.OpenRead(Path.Combine(dir, "pass1.o")))
        {
            // Pass2 reads the compiled first pass from temp and writes it back with the resource
            // data filled in.
            File.WriteAllBytes(Path.Combine(dir, "pass2.o"), Output(pass2, temp));
        }

        var linked = Compile(dir, Path.Combine(Root, "tests", "qt", "rccdump.cpp"), Path.Combine(dir, "pass2.o"));
        // Linked in, the resources are registered in the program itself, so rccdump runs with no
        // file argument.
        AssertResources(ReadWithQt(dir, linked));
    }

    [Fact]
    public void SecondPassWithoutMarkerFails()
    {
        var dir = TempDir();
        var library = new RCCResourceLibrary { InputFiles = [WriteQrc(dir)], LibraryFormat = RCCResourceLibrary.Format.Pass2 };
        Assert.True(library.ReadFiles(false));
        // A temp stream without the first pass's marker makes Output return false.
        Assert.False(library.Output(new MemoryStream(), new MemoryStream("no marker here"u8.ToArray())));
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int dup(int fd);

    [DllImport("libc", SetLastError = true)]
    private static extern int dup2(int fd, int fd2);

    [Fact]
    public void DashReadsTheResourceFileFromStandardInput()
    {
        var dir = TempDir();
        var qrc = WriteQrc(dir);
        var library = new RCCResourceLibrary { InputFiles = ["-"], LibraryFormat = RCCResourceLibrary.Format.Binary };

        // Keeps a copy of standard input so it can be restored. The using below closes only the
        // file's own descriptor, and fd 0 keeps its duplicate open.
        var saved = dup(0);
        using (var file = File.OpenRead(qrc))
        {
            dup2((int)file.SafeFileHandle.DangerousGetHandle(), 0);
        }
        var oldDirectory = Directory.GetCurrentDirectory();
        try
        {
            // Paths in the resource file are taken from the current directory.
            Directory.SetCurrentDirectory(dir);
            Assert.True(library.ReadFiles(false));
        }
        finally
        {
            Directory.SetCurrentDirectory(oldDirectory);
            // Restored in finally, so later tests in this process read the real standard input.
            dup2(saved, 0);
        }
        File.WriteAllBytes(Path.Combine(dir, "stdin.rcc"), Output(library));
        AssertResources(ReadWithQt(dir, RccDump.Value, Path.Combine(dir, "stdin.rcc")));
    }

    [Fact]
    public void MissingFileFailsUnlessErrorsAreIgnored()
    {
        var dir = TempDir();
        var qrc = Write(dir, "missing.qrc", "<RCC><qresource><file>gone.txt</file><file>here.txt</file></qresource></RCC>");
        Write(dir, "here.txt", "here");
        var library = new RCCResourceLibrary { InputFiles = [qrc] };

        Assert.False(library.ReadFiles(false));
        Assert.True(library.ReadFiles(true));
        // After both calls the missing file is listed once, by full path. here.txt is not listed.
        Assert.Equal([Path.Combine(dir, "gone.txt")], library.FailedResources);
    }
}
