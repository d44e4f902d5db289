using Xunit;

namespace SixAsm.Tests;

/// <summary>
/// Operators of the expression evaluator, as they reach it from instruction and directive operands.
/// </summary>
public class ExpressionTests
{
    [Fact]
    public void PercentWithSpacesIsModuloAndBinaryLiteralOtherwise()
    {
        Assert.Equal("A9 01 01 05", Asm.Hex("* = $1000\n        lda #10 % 3\n        .byte 10 % 3, %101\n"));
    }

    [Fact]
    public void TextLeftAfterAnExpressionLeavesItUnresolved()
    {
        var evaluator = new SixAsm.Parsing.ExpressionEvaluator(_ => null);

        Assert.True(evaluator.Evaluate(" 1 + 2 ").IsResolved);
        Assert.False(evaluator.Evaluate("1 2").IsResolved);
        // No later pass resolves a malformed expression, so the instruction, the data directive and
        // the list element report it instead of taking 0.
        Assert.Equal("Invalid expression: #1 2\nInvalid expression: 1+\nInvalid expression: 3 4",
            Asm.Errors("        lda #1 2\n        .byte 1+\n.var l = List().add(3 4)\n"));
    }

    [Fact]
    public void DottedWordOperatorsAfterSymbol()
    {
        var hex = Asm.Hex("* = $1000\na1 = 6\n        lda #a1 .and. 0\n        lda #a1 .or. 0\n        lda #a1 .xor. 3\n        lda #a1 .mod. 4\n");

        Assert.Equal("A9 00 A9 01 A9 05 A9 02", hex);
    }
}
