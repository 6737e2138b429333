/*
 * Checks element presets and validation: a spot light preset passes Validated and maps to its node
 * type and default intensity, while bad properties or a malformed id throw InvalidDataException.
 */
using LANVORIO.Core;
using Xunit;

namespace LANVORIO.Tests.Core;

public class ElementTests
{
    [Fact]
    public void LightPresetValidatesAndNamesItsNode()
    {
        var element = new AuthoredElement(AuthoredElement.NewId(), "Lamp", ElementProperties.Preset(ElementKind.Light, LightKind.Spot),
            PlacementTransform.Identity).Validated();

        Assert.Equal("worldStaticLightNode", element.Properties.NodeType());
        Assert.Equal(400, element.Properties.Intensity);
        Assert.True(element.Replaces.IsEmpty);
    }

    [Fact]
    public void BadElementsAreRefused()
    {
        // A decal must show a material instance, and a sound emitter is copied from a game node.
        Assert.Throws<InvalidDataException>(() => (ElementProperties.Preset(ElementKind.Decal) with { Resource = "a.png" }).Validated());
        Assert.Throws<InvalidDataException>(() => new AuthoredElement(AuthoredElement.NewId(), "Hum",
            ElementProperties.Preset(ElementKind.Sound), PlacementTransform.Identity).Validated());
        // An id not made by NewId is refused, even with valid light properties.
        Assert.Throws<InvalidDataException>(() => new AuthoredElement("x:1", "Lamp",
            ElementProperties.Preset(ElementKind.Light), PlacementTransform.Identity).Validated());
    }
}
