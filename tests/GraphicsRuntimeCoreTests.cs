/*
 * Checks the graphics core's definition against its generated C source. It also checks each
 * language binding against the definition's native function list, member by member and in the same
 * order.
 */
using System.Linq;
using Xunit;

namespace RuntimeCore.Graphics.Tests;

public class GraphicsRuntimeCoreTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own core.
    /// </summary>
    private readonly IRuntimeCore core = new GraphicsRuntimeCore();

    [Fact]
    public void DefinitionNamesFunctionsThatTheSourceDefines()
    {
        var definition = core.Definition;
        var source = core.GetSourceTemplate(new RuntimeCoreContext(640, 480));

        Assert.Equal("graphics", definition.Id);
        Assert.Equal(["basic", "c", "pascal"], definition.Languages);
        Assert.Equal(16, definition.NativeFunctions.Distinct().Count());
        // Each listed name must appear in the 640×480 source as a static C function with a
        // one-word return type.
        Assert.All(definition.NativeFunctions, name => Assert.Matches($@"static \w+ {name}\(", source));
    }

    [Theory]
    [InlineData("basic", "PSET", "Integer", "Integer", "String")]
    [InlineData("C", "rb_graphics_pixel", "int", "uint32_t", "const char *")]
    [InlineData("Pascal", "GraphicsPixel", "Integer", "uint32_t", "const char *")]
    public void LanguageBindingPairsEachMemberWithItsNativeFunction(
        string id, string pixel, string integer, string color, string text)
    {
        // The ids are looked up in the case given, while LanguageId is expected in lower case.
        var binding = core.LanguageBindings[id]();
        var members = binding.Members;

        Assert.Equal(id.ToLowerInvariant(), binding.LanguageId);
        // Members follow NativeFunctions' order, so indexes 4 (the pixel call), 11 and 13 pick the
        // same function in every language.
        Assert.Equal(core.Definition.NativeFunctions, members.Select(member => member.NativeFunction));
        if (id == "C") Assert.Equal(core.Definition.NativeFunctions, members.Select(member => member.Name));
        Assert.Equal(pixel, members[4].Name);
        Assert.Equal(["x", "y", "color"], members[4].Parameters.Select(parameter => parameter.Name));
        Assert.Equal([integer, integer, color], members[4].Parameters.Select(parameter => parameter.Type));
        Assert.Equal(text, members[13].Parameters[0].Type);
        Assert.Equal(integer, members[11].ReturnType);
        Assert.False(core.LanguageBindings.ContainsKey("fortran"));
    }

    [Fact]
    public void DefineLanguageBindingsGivesWhatTheFactoriesGive()
    {
        var bindings = core.DefineLanguageBindings();

        Assert.Equal(3, bindings.Count);
        foreach (var (id, factory) in core.LanguageBindings)
            Assert.Equivalent(factory(), bindings[id.ToUpperInvariant()], strict: true);
    }
}
