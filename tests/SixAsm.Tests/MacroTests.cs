using Xunit;

namespace SixAsm.Tests;

/// <summary>
/// Macro definition, parameters and expansion.
/// </summary>
public class MacroTests
{
    [Fact]
    public void MacroWithNamedParametersExpands()
    {
        var hex = Asm.Hex("* = $1000\n.macro addb a, b\n        lda #a\n        clc\n        adc #b\n.endm\n        addb 1, 2\n");

        Assert.Equal("A9 01 18 69 02", hex);
    }
}
