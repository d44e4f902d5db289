/*
 * Assembles sources through the Asm helper to check which global label or brace scope owns a local
 * label.
 */
using Xunit;

namespace SixAsm.Tests;

/// <summary>
/// Labels, local labels and their scopes.
/// </summary>
public class SymbolTests
{
    [Fact]
    public void LocalLabelsBelongToTheLastGlobalLabel()
    {
        var hex = Asm.Hex("* = $1000\nfirst:  ldx #3\n.loop:  dex\n        bne .loop\nsecond: ldy #3\n.loop:  dey\n        bne .loop\n        jmp first\n");

        Assert.Equal("A2 03 CA D0 FD A0 03 88 D0 FD 4C 00 10", hex);
    }

    [Fact]
    public void LabelInsideABraceScopeKeepsTheLocalScope()
    {
        var hex = Asm.Hex("* = $1000\n.macro wait(n) {\nlp:     dex\n        bne lp\n}\nmain:   ldx #2\n.loop:  wait(1)\n        dey\n        bne .loop\n");

        // lp stays inside the brace scope, so .loop still belongs to main. The bne at $1006
        // branches to $1002 with offset -6 (FA).
        Assert.Equal("A2 02 CA D0 FD 88 D0 FA", hex);
    }
}
