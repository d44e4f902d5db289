using Xunit;

namespace SixAsm.Tests;

/// <summary>
/// Directives, grouped by area.
/// </summary>
public class DirectiveTests
{
    [Fact]
    public void OrgVirtualLaysOutLabelsWithoutOutput()
    {
        var hex = Asm.Hex("* = $1000\n        lda v1\n.org $2000 virtual\nv1:     .byte 1, 2, 3\n.org $1003\n        rts\n");

        Assert.Equal("AD 00 20 60", hex);
    }
}
