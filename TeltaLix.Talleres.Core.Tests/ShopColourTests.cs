/*
 * Pins down how ShopColour snaps hex codes and colour names in several languages onto its palette
 * grid, addressed as Palette[family][step]. It also covers how Pick chooses between a stored app
 * code and a free-text label.
 */
namespace TeltaLix.Talleres.Core.Tests;

public class ShopColourTests
{
    /// <summary>
    /// Reads the expected hex straight from the palette, so the tests do not depend on the
    /// palette's actual values.
    /// </summary>
    static string At(int family, int step) => ShopColour.Palette[family][step];

    [Fact]
    public void AHexSnapsToItsNearestCell()
    {
        // An exact palette hex maps back to its own cell. "FFFFFF" without a # is still read. A
        // five-digit or non-hex code gives null.
        Assert.Equal((7, 4), ShopColour.Cell(At(7, 4)));
        Assert.Equal((0, 0), ShopColour.Cell("FFFFFF"));
        Assert.Null(ShopColour.Cell("#12345"));
        Assert.Null(ShopColour.Cell("#zzzzzz"));
    }

    [Fact]
    public void LabelsAreReadInEachLanguageWithShades()
    {
        Assert.Equal(At(7, 4), ShopColour.FromName("Azul"));
        Assert.Equal(At(7, 4), ShopColour.FromName("blue"));
        Assert.Equal(At(1, 4), ShopColour.FromName("vermelho"));
        // Upper case and the German ß are both matched.
        Assert.Equal(At(0, 0), ShopColour.FromName("WEIß"));
        Assert.Equal(At(7, 6), ShopColour.FromName("azul oscuro"));
        Assert.Equal(At(7, 2), ShopColour.FromName("light blue"));
        // Two shade words are given here; the step stops at 9, the last step.
        Assert.Equal(At(0, 9), ShopColour.FromName("negro oscuro"));   // clamped at the darkest step
        Assert.Equal(At(7, 4), ShopColour.FromName("rojo y azul"));    // the last colour named wins
        Assert.Null(ShopColour.FromName("tornasolado"));
        Assert.Null(ShopColour.FromName("  "));
    }

    [Fact]
    public void PickPrefersTheAppCodeAndNeverPrintsAHexLabel()
    {
        // When an app code is present it wins over the label, and the swatch prints no label. In
        // every case here the third field equals the family index.
        var app = ShopColour.Pick("#ffffff", "rojo");
        Assert.Equal(new ShopColour.Swatch(At(0, 0), null, 0), app);

        var labelled = ShopColour.Pick(null, " Rojo metalizado ");
        Assert.Equal(new ShopColour.Swatch(At(1, 4), "Rojo metalizado", 1), labelled);

        // A label that is itself a palette hex yields the swatch without echoing the hex as its
        // label.
        var hex = ShopColour.Pick(null, At(5, 4));
        Assert.Equal(new ShopColour.Swatch(At(5, 4), null, 5), hex);

        Assert.Null(ShopColour.Pick(null, "sin dato"));
    }
}
