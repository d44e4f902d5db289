/*
 * Assembles small sources through the Asm helper and compares the emitted bytes, shown as spaced
 * hex, or the error text, to check brace-delimited loops, conditionals and macros. One test
 * instead runs the program's entry point through CliRun and reads the listing file it writes.
 */
using Xunit;

namespace SixAsm.Tests;

/// <summary>
/// Brace blocks (<c>for</c>, <c>while</c>, <c>if</c>/<c>else</c>, <c>macro name(params)</c>) and
/// parenthesised macro calls.
/// </summary>
public class BlockTests
{
    [Fact]
    public void ForBlockRunsInitConditionAndStep()
    {
        // The first loop gives i = 0, 1, 2, so 00 01 02. The second init has no var and assigns j
        // = 10, then steps by -2 while j >= 6, giving 10, 8, 6, which is 0A 08 06.
        var hex = Asm.Hex("* = $1000\n.for (var i = 0; i < 3; i++) {\n        .byte i\n}\n.for (j = 10; j >= 6; j -= 2) {\n        .byte j\n}\n");

        Assert.Equal("00 01 02 0A 08 06", hex);
    }

    [Fact]
    public void WhileBlockRunsWhileConditionHolds()
    {
        // Here * is the current address. Each nop is one byte, so the condition holds at $1000,
        // $1001 and $1002 and fails at $1003, which gives three EA bytes before the rts ($60).
        Assert.Equal("EA EA EA 60", Asm.Hex("* = $1000\nwhile (* < $1003) {\n        nop\n}\n        rts\n"));
    }

    [Fact]
    public void VariableAssignedInABlockBodyChangesTheOuterVariable()
    {
        Assert.Equal("00 01 02", Asm.Hex("* = $1000\n.var x = 0\n.while (x < 3) {\n        .byte x\n        .eval x = x + 1\n}\n"));
        // The sum 1+2+3+4 is 10 ($0A), and it reaches .byte only if the .eval inside the loop body
        // updates the sum declared outside it.
        Assert.Equal("0A", Asm.Hex("* = $1000\n.var sum = 0\n.for (var i = 1; i <= 4; i++) {\n        .eval sum = sum + i\n}\n        .byte sum\n"));
    }

    [Fact]
    public void IfElseBlockAssemblesOneBranch()
    {
        var hex = Asm.Hex("* = $1000\n.if (1) {\n        lda #1\n} else {\n        lda #2\n}\n.if (0) {\n        lda #3\n} else {\n        lda #4\n}\n");

        Assert.Equal("A9 01 A9 04", hex);
    }

    [Fact]
    public void MacroWithParenthesisedParametersIsCalledInBothForms()
    {
        var source = "* = $1000\n.macro add2(a, b) {\nl:      lda #a\n        adc #b\n        bne l\n}\n        add2(5, 6)\n        :add2(1, 2)\n        jmp ($fffc)\n";

        // The offset FA comes from the bne at offset 4: its next address is offset 6, and l is at
        // offset 0, so the branch is -6. Both call forms expand with their own l and give the same
        // offset. jmp ($fffc) must stay an indirect jump (6C FC FF) rather than be taken as a
        // call.
        Assert.Equal("A9 05 69 06 D0 FA A9 01 69 02 D0 FA 6C FC FF", Asm.Hex(source));
    }

    [Fact]
    public void UnterminatedBlockIsReported()
    {
        // The message names the line where the block opened, and it calls the block .while even
        // though the source wrote while without a dot.
        Assert.Equal("Unterminated .while block opened at line 2 (missing '}')", Asm.Errors("* = $1000\nwhile (* < $1003) {\n        nop\n"));
    }

    [Fact]
    public void BlockBodyLinesGetTheirOwnListingRows()
    {
        using var cli = new CliRun();
        var source = cli.Write("if.asm", "* = $1000\n.cycles\n.if (1) {\n        lda #1\n        sta $d020\n}\n.endcycles\n");

        Assert.Equal(0, cli.Run("-q", "--list", source).Code);

        var listing = File.ReadAllText(cli.PathOf("if.lst"));
        // The sta row sits at $1002, after the two-byte lda, and shows its three bytes and 4
        // cycles. The block total is 2 + 4 = 6 cycles.
        Assert.Matches(@"3  1002:  8D 20 D0\s+4\s+sta \$d020", listing);
        Assert.Contains(";>>> 6 cycles", listing);
    }

    [Fact]
    public void OrdinaryCallWhoseArgumentsStartAndEndWithParenthesesKeepsThem()
    {
        // "(1+1)*2, (3)" starts with '(' and ends with ')' but is not one wrapped argument list.
        // It must stay two arguments, 4 and 3, while m(5, 6) is the parenthesised call form.
        Assert.Equal("04 03 05 06", Asm.Hex("* = $1000\n.macro m a, b\n        .byte a, b\n.endm\n        m (1+1)*2, (3)\n        m(5, 6)\n"));
    }
}
