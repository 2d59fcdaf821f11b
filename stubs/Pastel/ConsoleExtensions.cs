// Stand-in for the Pastel package, which the NuGet registry here does not serve: only the one
// member that Ralnomex calls, colouring text with a 24-bit ANSI escape sequence.
using System.Drawing;

namespace Pastel;

public static class ConsoleExtensions
{
    public static string Pastel(this string input, Color color)
    {
        return $"\u001b[38;2;{color.R};{color.G};{color.B}m{input}\u001b[0m";
    }
}
