/*
 * Assembles short sources through the Asm helper, and for listings and includes through CliRun, to
 * check directives by area: origin, loops, includes, text encodings, ACME forms, structs, VICE
 * comments, lists and platform symbols.
 */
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
        // v1 lies at $2000 in the virtual section, so lda v1 is absolute (AD 00 20). That section
        // emits nothing, and .org $1003 continues the output with rts.
        var hex = Asm.Hex("* = $1000\n        lda v1\n.org $2000 virtual\nv1:     .byte 1, 2, 3\n.org $1003\n        rts\n");

        Assert.Equal("AD 00 20 60", hex);
    }

    [Fact]
    public void DirectiveInColumnOneTakesASymbolOperand()
    {
        // Names in column one are read as directives when they are ORG or DW, and as labels
        // otherwise (data).
        Assert.Equal("00 10 02", Asm.Hex("start = $1000\nORG start\nDW start\ndata .byte 2\n"));
    }

    // --- Loops ---

    [Fact]
    public void ForStepCountsIterationsInBothDirections()
    {
        // The second value is an iteration count, not an end value. So 5, 3, -1 gives 5, 4, 3, and
        // 10, 3, 2 gives 10, 12, 14.
        Assert.Equal("05 04 03 0A 0C 0E", Asm.Hex("* = $1000\n.for i = 5, 3, -1\n .byte i\n.endfor\n.for i = 10, 3, 2\n .byte i\n.endfor\n"));
    }

    [Fact]
    public void NestedForKeepsTheOuterLoopBounds()
    {
        // The inner loop runs twice (00 01) in each of the three outer passes, and each pass then
        // emits i+$10.
        Assert.Equal("00 01 10 00 01 11 00 01 12", Asm.Hex("* = $1000\n.for i = 0, 3\n.for j = 0, 2\n .byte j\n.endfor\n .byte i+$10\n.endfor\n"));
    }

    [Fact]
    public void ListingOfForAndIncludeRowsCountsEachInstructionOnce()
    {
        using var cli = new CliRun();
        cli.Write("inc.asm", " nop\n lda #1\n");
        var source = cli.Write("loop.asm", "* = $1000\n.cycles\n.for i = 0, 2\n nop\n.endfor\n.endcycles\n.cycles\n.include \"inc.asm\"\n.endcycles\n");

        Assert.Equal(0, cli.Run("-q", "--list", source).Code);

        var lines = File.ReadAllLines(cli.PathOf("loop.lst"));
        Assert.Equal(2, lines.Count(l => l.StartsWith("     3  100")));
        // Each counted block totals 4 cycles: two loop iterations of a 2-cycle nop, and the
        // included nop plus lda #1.
        Assert.Equal(2, lines.Count(l => l.Contains(";>>> 4 cycles")));
    }

    [Fact]
    public void BlockCommentsInIncludedFilesAreStripped()
    {
        using var cli = new CliRun();
        cli.Write("inc.asm", " lda #1 /* one */\n/* two\n lines */\n ldx #2\n");
        var source = cli.Write("main.asm", "* = $1000\n.include \"inc.asm\"\n");

        Assert.Equal(0, cli.Run("-q", source).Code);
        Assert.Equal(new byte[] { 0x00, 0x10, 0xA9, 0x01, 0xA2, 0x02 }, File.ReadAllBytes(cli.PathOf("main.prg")));
    }

    // --- Text ---

    [Fact]
    public void TextDirectivesMixStringsAndValues()
    {
        Assert.Equal("C1 C2", Asm.Hex("* = $1000\n.text \"A\",\"B\"\n"));
        // .text maps A and B to $C1 and $C2, while .screen gives 01 02. .rscreen sets bit 7 on
        // both the string and the plain value, giving 81 81.
        Assert.Equal("C1 C2 00 01 02 00 81 81", Asm.Hex("* = $1000\n.text \"AB\",0\n.screen \"AB\",0\n.rscreen \"A\",1\n"));
        // The first argument of .xtext is XORed into each following byte: C1^1 = C0, C2^1 = C3 and
        // 0^1 = 01.
        Assert.Equal("C0 C3 01", Asm.Hex("* = $1000\n.xtext 1,\"AB\",0\n"));
    }

    // --- ACME ---

    [Fact]
    public void AcmeSetAssignsNameValue()
    {
        Assert.Equal("05", Asm.Hex("* = $1000\n!set cnt = 5\n!byte cnt\n"));
    }

    [Fact]
    public void AcmeScrXorXorsScreenCodes()
    {
        // The screen codes 01 02 XORed with $80 give 81 82.
        Assert.Equal("81 82", Asm.Hex("* = $1000\n!scrxor $80,\"AB\"\n"));
    }

    [Fact]
    public void UnnamedZonesEachOpenTheirOwnScope()
    {
        // Each !zone and .scope opens a new scope, so .l3 can be defined three times: inx, iny and
        // nop.
        Assert.Equal("E8 C8 EA", Asm.Hex("* = $1000\n!zone\n.l3 inx\n!zone\n.l3 iny\n.scope\n.l3 nop\n"));
    }

    // --- Structs ---

    [Fact]
    public void StructFieldsSizedByDsBAndFill()
    {
        // a holds 4 bytes, so b is at offset 4. b holds 2 bytes, so c is at 6, and c's one byte
        // makes the struct size 7.
        Assert.Equal("00 04 06 07", Asm.Hex("* = $1000\n.struct P\na ds.b 4\nb .fill 2\nc .byte 0\n.ends\n .byte P.a, P.b, P.c, P\n"));
    }

    // --- VICE ---

    [Fact]
    public void BreakTakesTheLineCommentAsItsViceComment()
    {
        var result = Asm.Result("* = $1000\n.break $c000 ; my comment\n        nop\n");

        // The text after the semicolon becomes the comment of the only VICE command.
        Assert.Equal("my comment", Assert.Single(result.ViceCommands).Comment);
    }

    // --- Lists ---

    [Fact]
    public void IndexedNameIsAssignedUnderTheNameItIsReadBy()
    {
        Assert.Equal("05", Asm.Hex("* = $1000\n.var t[1] = 5\n.byte t[1]\n"));
    }

    [Fact]
    public void ChainedListAccessReachesNestedValues()
    {
        var hex = Asm.Hex("* = $1000\n.var r0 = List().add(1, 2)\n.var r1 = List().add(3, 4)\n.var g = List().add(r0, r1)\n" +
            ".var x = g.get(0).get(1)\n.byte x, g.get(1).get(1), g.get(1).size()\n");

        // g.get(0).get(1) is 2, g.get(1).get(1) is 4, and g holds 2 lists.
        Assert.Equal("02 04 02", hex);
    }

    // --- Platform ---

    [Fact]
    public void SidResonanceRegisterIsNamedReson()
    {
        // RESON resolves to $D417, so sta is the absolute form 8D 17 D4.
        Assert.Equal("8D 17 D4", Asm.Hex("* = $1000\n        sta RESON\n"));
    }
}
