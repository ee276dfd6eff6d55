using VeldeVia.Shared.Models;

namespace VeldeVia.Tests.Shared;

public class PointerLabelTests
{
    [Theory]
    [InlineData(null, "")]
    [InlineData("   ", "")]
    [InlineData("  Ann \t Lee ", "Ann Lee")]
    [InlineData("Alexandra Montgomery-Smith", "Alexandra Montg…")]
    public void ANameIsTrimmedAndCutToTheLabelLength(string? name, string expected)
    {
        var label = PointerLabel.Shorten(name);

        Assert.Equal(expected, label);
        Assert.True(label.Length <= PointerLabel.MaxLength);
    }
}
