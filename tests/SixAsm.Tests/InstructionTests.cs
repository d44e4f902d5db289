/*
 * Assembles single instructions through the Asm helper to check how operands with spaces,
 * zero-page branch targets, indirect jumps and nested parentheses choose an addressing mode.
 */
using Xunit;

namespace SixAsm.Tests;

/// <summary>
/// Instructions and their addressing modes.
/// </summary>
public class InstructionTests
{
    [Fact]
    public void IndexedAndIndirectOperandsAcceptSpaces()
    {
        Assert.Equal("B1 20 B5 20 A1 20", Asm.Hex("* = $1000\n        lda ( $20 ), y\n        lda $20 , x\n        lda ($20, x)\n"));
    }

    [Fact]
    public void BranchToZeroPageTarget()
    {
        // The bne at $0081 has next address $0083, and loop is $0080, so the offset is -3 (FD).
        Assert.Equal("CA D0 FD", Asm.Hex("* = $0080\nloop:   dex\n        bne loop\n"));
    }

    [Fact]
    public void JmpThroughZeroPageVectorUsesAbsoluteIndirect()
    {
        // jmp indirect always takes a two-byte address, even for the zero-page vec.
        Assert.Equal("6C FB 00 6C FC 00", Asm.Hex("* = $1000\nvec = $fc\n        jmp ($00fb)\n        jmp (vec)\n"));
    }

    [Fact]
    public void NestedParenthesesInsideIndirectOperand()
    {
        Assert.Equal("B1 0A", Asm.Hex("* = $1000\n        lda ((2+3)*2),y\n"));
    }
}
