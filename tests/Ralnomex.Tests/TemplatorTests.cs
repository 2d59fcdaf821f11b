namespace Ralnomex.Tests;

public class TemplatorTests
{
    private record Host(string Address);

    private static readonly Templator Templator = new(new Dictionary<string, object>
    {
        { "ProjectName", "app" },
        { "host", new Host("build.example") },
        { "nohost", new Host(null!) },
        { "greeting", "hello %{ProjectName}" }
    });

    [Theory]
    [InlineData("%{ProjectName} on %{host.Address}", "app on build.example")]
    [InlineData("%{greeting}!", "hello app!")]
    [InlineData("%{JS: 1 + %{n}}", "42")]
    [InlineData("%{a}%{b}", "12")]
    [InlineData("\\{%{a}\\} \\n", "{1} \\n")]
    [InlineData("[%{missing.part}]", "[]")]
    [InlineData("[%{nohost.Address.Length}]", "[]")]
    public void FillsVariables(string template, string expected)
    {
        var locals = new Dictionary<string, object> { { "n", 41 }, { "a", 1 }, { "b", 2 } };
        Assert.Equal(expected, Templator.Template(template, locals));
    }

    [Fact]
    public void KeepsUnknownNamesWhenOnlyFoundAreReplaced()
    {
        Assert.Equal("%{name}-%{version} app %{rpm.dist}", Templator.Template("%{name}-%{version} %{ProjectName} %{rpm.dist}", null, true));
    }

    [Fact]
    public void ScriptErrorNamesTheScript()
    {
        // The error message quotes the script after substitution, so %{n} already reads 1.
        var error = Assert.ThrowsAny<Exception>(() => Templator.Template("%{JS: nothing(%{n}}", new() { { "n", 1 } }));
        Assert.Contains("in script:\nnothing(1", error.Message);
    }
}
