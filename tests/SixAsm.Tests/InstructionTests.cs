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
}
