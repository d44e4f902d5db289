/*
 * Runs sources whose forward references need a second pass and checks that directive options, bank
 * state, VICE commands, warnings, redefinitions and equates do not leak from one pass into the
 * next or get reported twice.
 */
using Xunit;

namespace SixAsm.Tests;

/// <summary>
/// Sources that need more than one pass: every pass must start from the same state.
/// Each source holds a forward <c>jmp later</c>, so it takes a second pass.
/// </summary>
public class MultiPassTests
{
    /// <summary>
    /// jmp later is three bytes, so the body starts at $1003.
    /// </summary>
    private static string Twice(string body) => "* = $1000\n        jmp later\n" + body + "later:  rts\n";

    [Fact]
    public void OptionsChangedByDirectivesStartEachPassAsPassedIn()
    {
        // The .cmap from the first pass must not remap the earlier .text in the second pass, and
        // !initmem must not fill the earlier ds. The later .noopt must not stop lda $12 from
        // taking the zero-page form.
        Assert.Equal("4C 05 10 C1 C2 60", Asm.Hex(Twice("        .text \"AB\"\n        .cmap 65,66,1\n")));
        Assert.Equal("4C 05 10 00 00 60", Asm.Hex(Twice("        ds 2\n        !initmem $ea\n")));
        Assert.Equal("4C 05 10 A5 12 60", Asm.Hex(Twice("        lda $12\n        .noopt\n")));
    }

    [Fact]
    public void BankSettingStartsEachPassCleared()
    {
        var result = Asm.Result(Twice("        sta $d020\n        .bank $30\n"));

        Assert.True(result.Success);
        Assert.Empty(result.Warnings);
    }

    [Fact]
    public void ViceCommandsComeFromTheFinalPassOnly()
    {
        var result = Asm.Result("* = $c000\nstart:  lda later\n        .break\n        .watch $d020\n        sta $d020\n        jmp start\nlater = $10\n");

        // Taken across passes, lda later would be counted as 3 bytes before the final pass and as
        // 2 bytes once later is known to be $10. Only the final pass counts, so the break is at
        // $C002 and each command appears once.
        Assert.Equal(["break $C002", "watch store $D020"], result.ViceCommands.Select(c => c.Command));
    }

    [Fact]
    public void EachWarningIsReportedOnce()
    {
        var result = Asm.Result(Twice("        .byte $100\n        !warn \"hi\"\n* = $0f00\n"));

        // Each warning appears once even though the source takes two passes. The origin warning
        // names $1004, the address after the body.
        Assert.Equal(["Value $100 truncated to byte", "hi", "Origin moved backwards from $1004 to $0F00"],
            result.Warnings.Select(w => w.Message));
    }

    [Fact]
    public void RedefinitionsAreReportedOnTheFinalPass()
    {
        Assert.Contains("Constant already defined: C1", Asm.Errors(Twice(".const C1 = 9\n.const C1 = 10\n")));
        Assert.Contains("Label already defined: foo", Asm.Errors(Twice("foo = 5\nfoo:    nop\n")));
        Assert.Contains("Label already defined: TIME", Asm.Errors(Twice("TIME:   nop\n")));
    }

    [Fact]
    public void LabelOnEquateInsideFalseIfIsNotHandedOn()
    {
        // val inside the false .if must stay undefined.
        Assert.Equal("4C 05 10 A9 01 60", Asm.Hex(Twice(".if 0\nval = 5\n.endif\n.macro ld1\n        lda #1\n.endm\n        ld1\n")));
    }

    [Fact]
    public void MacroLeftOpenAtEndIsDroppedBeforeTheNextPass()
    {
        var errors = Asm.Errors("* = $1000\n        foo\n        jmp later\nlater:  rts\n.macro open\n        nop\n");

        // Each error appears once even though the forward jmp triggers another pass.
        Assert.Equal("Unknown instruction: foo\nUnterminated macro definition 'open' (missing .endm)", errors);
    }

    [Fact]
    public void ForwardEquatesResolve()
    {
        // .word and lda # are two bytes each, so L is at $1004. v1 resolves to $12-1-1 = $10, a
        // zero-page address.
        Assert.Equal("04 10 A9 04 60", Asm.Hex("* = $1000\n        .word val\n        lda #<val\nval = L\nL:      rts\n"));
        Assert.Equal("A5 10", Asm.Hex("* = $1000\n        lda v1\nv1 = v2-1\nv2 = v3-1\nv3 = $12\n"));
    }

    [Fact]
    public void EquateUsedBeforeCodeShrinksToZeroPageIsNotStale()
    {
        // zp is defined last, so lda zp shrinks from 3 to 2 bytes and L moves to $1004. The .word
        // must show the moved value, not the first pass's.
        Assert.Equal("04 10 A5 12 60", Asm.Hex("* = $1000\n        .word val\n        lda zp\nval = L\nL:      rts\nzp = $12\n"));
    }

    [Fact]
    public void EquateRedefinedInALoopBodyDoesNotForceMorePasses()
    {
        // val is rebound to 0, 2, 4 in each iteration without forcing extra passes. The jmp target
        // is $1006, after three data bytes.
        Assert.Equal("4C 06 10 00 02 04 60", Asm.Hex(Twice(".for i = 0, 3\nval = i * 2\n        .byte val\n.endfor\n")));
    }
}
