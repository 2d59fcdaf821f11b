using System.Xml.Linq;
using Ralnomex.Projects;

namespace Ralnomex.Tests;

public class ProjectsTests
{
    /// <summary>
    /// Every element of the parsed project is in the MSBuild namespace, so lookups without Ns find
    /// nothing.
    /// </summary>
    private static readonly XNamespace Ns = "http://schemas.microsoft.com/developer/msbuild/2003";

    private static XElement Parse() => XElement.Parse("""
        <Project xmlns="http://schemas.microsoft.com/developer/msbuild/2003">
          <PropertyGroup>
            <OutputType>Exe</OutputType>
            <DefineConstants>TRACE</DefineConstants>
          </PropertyGroup>
          <ItemGroup>
            <Reference Include="System.Xml"><HintPath>lib/System.Xml.dll</HintPath><Private>False</Private></Reference>
            <ProjectReference Include="../Lib/Lib.csproj"><Name>Lib</Name></ProjectReference>
          </ItemGroup>
          <Target Name="Pack" BeforeTargets="Build" />
        </Project>
        """);

    [Fact]
    public void ItemsReadAndChangeTheirMetadata()
    {
        var project = Parse();
        var items = project.Element(Ns + "ItemGroup")!.Elements().ToList();
        // The wrappers read and write the element they were given, as the checks on items[0] and
        // items[1] show.
        var reference = new Reference(items[0]);
        var projectReference = new ProjectReference(items[1]);

        Assert.Equal("lib/System.Xml.dll", reference.HintPath);
        // Metadata that is absent reads as null.
        Assert.Null(reference.SpecificVersion);
        // Private already exists and is changed. SpecificVersion does not exist and is added as a
        // child.
        reference.Private = "True";
        reference.SpecificVersion = "False";
        Assert.Equal("True", items[0].Element(Ns + "Private")!.Value);
        Assert.Equal("False", items[0].Element(Ns + "SpecificVersion")!.Value);

        Assert.Equal("Lib", projectReference.Name);
        projectReference.Project = "{0000}";
        Assert.Equal("{0000}", projectReference.Project);
        // Setting null removes the metadata element rather than leaving it empty.
        projectReference.Name = null!;
        Assert.Null(items[1].Element(Ns + "Name"));

        var script = new TypeScriptCompile("app.ts") { SubType = "Code", DependentUpon = "app.html" };
        // Metadata children appear in the order they were set.
        Assert.Equal("<TypeScriptCompile Include=\"app.ts\"><SubType>Code</SubType><DependentUpon>app.html</DependentUpon></TypeScriptCompile>",
                     script.Element.ToString(SaveOptions.DisableFormatting));
        // A new item carries no namespace and no metadata children.
        Assert.Equal("<Reference Include=\"x\" />", new Reference("x").Element.ToString());
    }

    [Fact]
    public void PropertyGroupSetsReadsListsAndConditions()
    {
        var group = new PropertyGroup(Parse().Element(Ns + "PropertyGroup")!);

        Assert.True(group.HasProperty("OutputType"));
        Assert.False(group.HasProperty("Missing"));
        Assert.Null(group.GetProperty("Missing"));
        group.SetProperty("OutputType", "Library");
        // The new condition adds a second DefineConstants at the end. The next call, with the same
        // condition, replaces that one and leaves the unconditioned TRACE alone.
        group.SetProperty("DefineConstants", "TRACE;DEBUG", "'$(Configuration)' == 'Debug'");
        group.SetProperty("DefineConstants", "TRACE;DEBUG;X", "'$(Configuration)' == 'Debug'");

        Assert.Equal("Library", group.GetProperty("OutputType"));
        Assert.Equal(["TRACE", "TRACE;DEBUG;X"], group.GetProperties("DefineConstants").Select(p => p.Value));
        Assert.Equal(["OutputType", "DefineConstants", "DefineConstants"], group.Properties.Select(p => p.Name));
        Assert.Equal("'$(Configuration)' == 'Debug'", group.Element.Elements().Last().Attribute("Condition")!.Value);

        var created = new PropertyGroup();
        created.SetProperty("Version", "1.0");
        Assert.Equal("<PropertyGroup><Version>1.0</Version></PropertyGroup>", created.Element.ToString(SaveOptions.DisableFormatting));
    }

    [Fact]
    public void TargetReadsAndSetsItsAttributes()
    {
        var element = Parse().Element(Ns + "Target")!;
        var target = new Target(element) { AfterTargets = "Publish" };

        Assert.Equal("Pack", target.Name);
        Assert.Equal("Build", target.BeforeTargets);
        Assert.Equal("Publish", element.Attribute("AfterTargets")!.Value);
        // The Target is a direct child of the root Project here, and Depth is 2.
        Assert.Equal(2, target.Depth);
    }

    [Fact]
    public void ItemTypesAreFoundByName()
    {
        Assert.Equal(typeof(Reference), Reflection.GetItemGroupContentTypeFromName("Reference"));
        // Names with no dedicated type fall back to Item.
        Assert.Equal(typeof(Item), Reflection.GetItemGroupContentTypeFromName("Compile"));
    }
}
