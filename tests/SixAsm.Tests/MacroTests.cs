/*
 * Assembles macro sources through the Asm helper, or the entry point for the nesting error, to
 * check named, indexed and parenthesised parameters, local labels per call, nested definitions and
 * the MAC/EOM forms.
 */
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

    [Fact]
    public void NamedArgumentsAreInsertedAsWritten()
    {
        var hex = Asm.Hex("* = $1000\n.macro ld val\n        lda #val\n.endm\n.macro pair a, b\n        .byte a, b\n.endm\nb = 7\n        ld $00\n        pair b, 5\n");

        // The argument b is inserted as the text b and then reads the global b = 7. It is not
        // replaced again by the parameter value 5.
        Assert.Equal("A9 00 07 05", hex);
    }

    [Fact]
    public void IndexedArgumentsAndLocalLabelsPerInvocation()
    {
        var source = "* = $1000\ndelay MACRO\n        ldx #\\1\n\\loop   dex\n        bne \\loop\n        lda #{2}\n        ldy #\\0\n        ENDM\n" +
            "        delay 3, 7\n        delay 4, 8\n";

        // \1 and {2} are the first and second arguments, and \0 is the argument count, 2. \loop
        // gets a new label in each call, so both bne offsets are FD.
        Assert.Equal("A2 03 CA D0 FD A9 07 A0 02 A2 04 CA D0 FD A9 08 A0 02", Asm.Hex(source));
    }

    [Fact]
    public void RecursiveMacroStopsAtTheNestingLimit()
    {
        using var cli = new CliRun();
        var source = cli.Write("rec.asm", "* = $1000\n.macro rec\n        rec\n.endm\n        rec\n");

        var (code, _, err) = cli.Run(source);

        Assert.Equal(1, code);
        Assert.Contains("Macro nesting too deep (max 32)", err);
    }

    [Fact]
    public void NestedDefinitionIsDefinedWhenTheOuterMacroRuns()
    {
        // inner exists only once outer has run, and it stays defined for the later call.
        Assert.Equal("EA EA", Asm.Hex("* = $1000\n.macro outer\n.macro inner\n        nop\n.endm\n        inner\n.endm\n        outer\n        inner\n"));
    }

    [Fact]
    public void EomEndsADefinition()
    {
        Assert.Equal("A9 01 69 02 60", Asm.Hex("* = $1000\naddb MAC\n        lda #\\1\n        adc #\\2\n        EOM\n        addb 1, 2\n        rts\n"));
    }

    [Fact]
    public void AnonymousBraceScopesInOneExpansionAreDistinct()
    {
        var source = "* = $1000\n.macro two\n{\nlp:     dex\n        bne lp\n}\n{\nlp:     dey\n        bne lp\n}\n.endm\n        two\n";

        // Each brace block in the expansion gets its own lp, so each bne jumps back to its own dex
        // or dey.
        Assert.Equal("CA D0 FD 88 D0 FD", Asm.Hex(source));
    }
}
