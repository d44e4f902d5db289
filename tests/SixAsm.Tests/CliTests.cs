/*
 * Runs the 6asm entry point on files in a temporary folder through CliRun, then checks the exit
 * code, the console text and the bytes or lines of each output format: PRG, symbols, Intel HEX,
 * S-records, D64, CRT, listing, VICE labels and analyzer reports. The tests also cover error
 * exits, quiet mode, pass limits, fill bytes, end keywords, help and the summary. Several tests
 * reuse the Flash source, whose code is 11 bytes (inc 3, ldx 2, dex 1, bne 2, jmp 3) followed by
 * its data bytes.
 */
using System.Text;
using Xunit;

namespace SixAsm.Tests;

/// <summary>
/// The jobs of the <c>6asm</c> program, run through its entry point on files in a temporary folder.
/// </summary>
public class CliTests
{
    [Fact]
    public void AssemblesSourceToPrgWithLoadAddress()
    {
        using var cli = new CliRun();
        var source = cli.Write("hello.asm", "* = $0801\n        .sysline 10, start\nstart:  lda #1\n        jsr CHROUT\n        rts\n");

        // With no -f option the output is a .prg file named after the source.
        var (code, _, err) = cli.Run(source);

        Assert.Equal(0, code);
        Assert.Equal("", err);
        var prg = File.ReadAllBytes(cli.PathOf("hello.prg"));
        // The file starts with the load address $0801 (01 08). Then come the next-line pointer
        // $080C, the BASIC line number 10 (0A 00) and the SYS token $9E.
        Assert.Equal(new byte[] { 0x01, 0x08, 0x0C, 0x08, 0x0A, 0x00, 0x9E }, prg[..7]);
        // The program ends with lda #1, jsr CHROUT and rts. CHROUT is never defined in the source
        // yet resolves to $FFD2.
        Assert.Equal(new byte[] { 0xA9, 0x01, 0x20, 0xD2, 0xFF, 0x60 }, prg[^6..]);
    }

    [Fact]
    public void WritesSymbolFile()
    {
        using var cli = new CliRun();
        var source = cli.Write("game.asm", "* = $c000\nstart:  jmp later\nlimit = 42\nlater:  rts\n");

        var (code, _, _) = cli.Run("-s", source);

        Assert.Equal(0, code);
        var sym = File.ReadAllText(cli.PathOf("game.sym"));
        // jmp is three bytes, so later is at $C003. The equate 42 prints as $002A, padded to four
        // hex digits like the labels.
        Assert.Matches(@"start\s+= \$C000", sym);
        Assert.Matches(@"later\s+= \$C003", sym);
        Assert.Matches(@"limit\s+= \$002A", sym);
    }

    /// <summary>Fourteen bytes at $C000: a border-flash loop.</summary>
    private const string Flash = "* = $c000\nstart:  inc $d020\n        ldx #0\nloop:   dex\n        bne loop\n        jmp start\n        .byte 1, 2, 3\n";

    [Fact]
    public void WritesIntelHexRecordsWithChecksums()
    {
        using var cli = new CliRun();
        // With 15 data bytes the output is 11 + 15 = 26 bytes. That gives a 16-byte record at
        // $C000 (:10C00000), a 10-byte record at $C010 (:0AC01000) and the end-of-file record.
        var source = cli.Write("flash.asm", Flash.Replace(".byte 1, 2, 3", ".byte 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15"));

        Assert.Equal(0, cli.Run("-q", "-f", "hex", source).Code);

        var records = File.ReadAllLines(cli.PathOf("flash.hex"));
        Assert.Equal([":10C00000", ":0AC01000", ":00000001"], records.Select(r => r[..9]));
        Assert.Equal("EE20D0", records[0][9..15]);
        // In Intel HEX, every byte after the colon, the checksum included, adds up to 0 modulo
        // 256.
        foreach (var record in records)
            Assert.Equal(0, Convert.FromHexString(record[1..]).Sum(b => b) & 0xFF);
    }

    [Fact]
    public void IntelHexRecordEndsAtA64KBoundary()
    {
        using var cli = new CliRun();
        // Eight bytes run from $FFF8 to $FFFF, and the other 12 lie past 64K. They need an
        // extended linear address record (type 04, upper bits 0001) followed by a 12-byte ($0C)
        // record at offset 0000.
        var source = cli.Write("top.asm", "* = $fff8\n        .fill 20, 1\n");

        Assert.Equal(0, cli.Run("-q", "-f", "hex", source).Code);

        var records = File.ReadAllLines(cli.PathOf("top.hex"));
        Assert.Equal([":08FFF800", ":02000004", ":0C000000", ":00000001"], records.Select(r => r[..9]));
        // The checksum F9 is $100 minus (02+00+00+04+00+01 = 7).
        Assert.Equal(":020000040001F9", records[1]);
    }

    [Fact]
    public void WritesSRecordsWithChecksums()
    {
        using var cli = new CliRun();
        var source = cli.Write("flash.asm", Flash);

        Assert.Equal(0, cli.Run("-q", "-f", "srec", source).Code);

        var records = File.ReadAllLines(cli.PathOf("flash.s19"));
        // The count $11 in the S1 record is 17: two address bytes, 14 data bytes and one checksum
        // byte. The S9 record carries the start address $C000.
        Assert.Equal(["S007", "S111", "S903"], records.Select(r => r[..4]));
        Assert.Equal("C000EE20D0", records[1][4..14]);
        Assert.Equal("C000", records[2][4..8]);
        foreach (var record in records)
            Assert.Equal(0xFF, Convert.FromHexString(record[2..]).Sum(b => b) & 0xFF);
    }

    [Fact]
    public void WritesD64ImageWithBamDirectoryAndFileChain()
    {
        using var cli = new CliRun();
        var source = cli.Write("flash.asm", Flash);

        Assert.Equal(0, cli.Run("-q", "-f", "d64", source).Code);

        var d64 = File.ReadAllBytes(cli.PathOf("flash.d64"));
        // 174848 is 683 sectors of 256 bytes, the size of a 35-track image.
        Assert.Equal(174848, d64.Length);
        // Tracks 1 to 17 each have 21 sectors, so track 18 sector 0 (the BAM) is at 17*21*256. The
        // first directory sector follows it.
        const int bam = 17 * 21 * 256, dir = bam + 256;
        // The BAM links to track 18 sector 1 and holds the DOS version byte $41.
        Assert.Equal(new byte[] { 18, 1, 0x41 }, d64[bam..(bam + 3)]);
        Assert.Equal(20, d64[bam + 4]);                       // track 1: one of 21 sectors used
        Assert.Equal(0xFE, d64[bam + 5]);                     // sector 0 allocated
        Assert.Equal(17, d64[bam + 4 + 17 * 4]);              // track 18: BAM and directory
        Assert.Equal("FLASH", Encoding.ASCII.GetString(d64, bam + 0x90, 5));
        // The directory sector's link 00 FF marks it as the last one. Type $82 is a closed PRG
        // file, and its first data sector is track 1 sector 0.
        Assert.Equal(new byte[] { 0x00, 0xFF, 0x82, 1, 0 }, d64[dir..(dir + 5)]);
        Assert.Equal("FLASH", Encoding.ASCII.GetString(d64, dir + 5, 5));
        Assert.Equal(1, d64[dir + 30]);                       // one block
        // The first data sector has link track 0, so it is the last sector. Its byte 17 is the
        // last used position: two load-address bytes plus 14 code bytes fill offsets 2 to 17. Then
        // come the load address $C000 and inc $d020.
        Assert.Equal(new byte[] { 0x00, 17, 0x00, 0xC0, 0xEE, 0x20, 0xD0 }, d64[..7]);
    }

    [Fact]
    public void D64HeaderHoldsDiskIdAndDosTypeWithPadding()
    {
        using var cli = new CliRun();
        var source = cli.Write("flash.asm", Flash);

        Assert.Equal(0, cli.Run("-q", "-f", "d64", source).Code);

        var d64 = File.ReadAllBytes(cli.PathOf("flash.d64"));
        const int bam = 17 * 21 * 256;
        // From offset $A0 the header holds two $A0 pads, the disk id "00", one $A0, the DOS type
        // "2A" and trailing $A0 padding.
        Assert.Equal(new byte[] { 0xA0, 0xA0, 0x30, 0x30, 0xA0, 0x32, 0x41, 0xA0, 0xA0, 0xA0, 0xA0 }, d64[(bam + 0xA0)..(bam + 0xAB)]);
    }

    [Fact]
    public void WritesCrtHeaderAndChipPacket()
    {
        using var cli = new CliRun();
        var source = cli.Write("cart.asm", "* = $8000\n        .word start, start\n        .byte $c3, $c2, $cd, $38, $30\nstart:  inc $d020\n        jmp start\n");

        Assert.Equal(0, cli.Run("-q", "-f", "crt", source).Code);

        var crt = File.ReadAllBytes(cli.PathOf("cart.crt"));
        // The file is a 64-byte header, a 16-byte CHIP header and an 8K ROM image, padded even
        // though the code is short.
        Assert.Equal(64 + 16 + 8192, crt.Length);
        Assert.Equal("C64 CARTRIDGE   ", Encoding.ASCII.GetString(crt, 0, 16));
        // These bytes are the big-endian header length $40, version 1.0, hardware type 0, EXROM 0
        // and GAME 1.
        Assert.Equal(new byte[] { 0, 0, 0, 0x40, 1, 0, 0, 0, 0, 1 }, crt[16..26]);
        Assert.Equal("cart", Encoding.ASCII.GetString(crt, 32, 4));
        Assert.Equal("CHIP", Encoding.ASCII.GetString(crt, 64, 4));
        // The packet length $2010 is 8192 + 16. Then come chip type 0, bank 0, load address $8000
        // and size $2000.
        Assert.Equal(new byte[] { 0, 0, 0x20, 0x10, 0, 0, 0, 0, 0x80, 0x00, 0x20, 0x00 }, crt[68..80]);
        // Both vectors point to start at $8009, just past the four vector bytes and five signature
        // bytes.
        Assert.Equal(new byte[] { 0x09, 0x80, 0x09, 0x80, 0xC3 }, crt[80..85]);
    }

    [Fact]
    public void ListingShowsBytesCyclesAndBlockTotalAgainstRasterBudget()
    {
        using var cli = new CliRun();
        var source = cli.Write("raster.asm", "* = $c000\n.rasterbudget 10\n.cycles\nstart:  lda #1\n        sta $d020\n.endcycles\n        jmp start\n");

        Assert.Equal(0, cli.Run("-q", "--list", source).Code);

        var listing = File.ReadAllText(cli.PathOf("raster.lst"));
        Assert.Matches(@"4  C000:  A9 01\s+2  start:  lda #1", listing);
        Assert.Matches(@"5  C002:  8D 20 D0\s+4          sta \$d020", listing);
        // lda #1 (2 cycles) plus sta (4 cycles) is 6 of a budget of 10, leaving 4. The jmp after
        // .endcycles is not counted.
        Assert.Contains(";>>> 6/10 cycles (4 free)", listing);
    }

    [Fact]
    public void CrossReferenceKeepsReadsBeforeAnEquatesDefinition()
    {
        using var cli = new CliRun();
        var source = cli.Write("d.asm", "* = $1000\n        lda #LATE\nEARLY = 1\nLATE = 2\n        lda #EARLY\n");

        Assert.Equal(0, cli.Run("-q", "--list", source).Code);

        var listing = File.ReadAllText(cli.PathOf("d.lst"));
        Assert.Matches(@"LATE\s+<- d\.asm:2\n", listing);
        Assert.Matches(@"EARLY\s+<- d\.asm:5\n", listing);
    }

    [Fact]
    public void WritesViceLabelsAndBreakpoints()
    {
        using var cli = new CliRun();
        var source = cli.Write("flash.asm", Flash.Replace("        jmp start", "        .break\n        jmp start"));

        Assert.Equal(0, cli.Run("-q", "--vice", source).Code);

        var lbl = File.ReadAllLines(cli.PathOf("flash.lbl"));
        // inc (3 bytes) and ldx (2 bytes) put loop at $C005. After dex and bne, the .break marks
        // the jmp at $C008.
        Assert.Contains("al C000 .start", lbl);
        Assert.Contains("al C005 .loop", lbl);
        Assert.Contains("break $C008", lbl);
    }

    [Fact]
    public void AnalyzeReportsSuggestionOnConsoleAndInListing()
    {
        using var cli = new CliRun();
        var source = cli.Write("twice.asm", "* = $c000\n        lda #1\n        sta $d020\n        lda #1\n        rts\n");

        var (code, stdout, _) = cli.Run("--analyze", "--list", source);

        Assert.Equal(0, code);
        Assert.Contains("twice.asm:2-4: LDA #$01 repeated", stdout);
        Assert.Contains("Line 2-4 (twice.asm): LDA #$01 repeated", File.ReadAllText(cli.PathOf("twice.lst")));
    }

    [Fact]
    public void AnalyzerKeepsRepeatedLoadAfterIllegalOpcodeThatWritesA()
    {
        using var cli = new CliRun();
        var source = cli.Write("slo.asm", "* = $c000\n        lda #0\n        slo $20\n        lda #0\n        rts\n");

        var (code, stdout, _) = cli.Run("--analyze", source);

        Assert.Equal(0, code);
        // slo writes A, so the second lda #0 is needed and must not be reported.
        Assert.DoesNotContain("repeated", stdout);
    }

    [Fact]
    public void AnalyzerDoesNotPairInstructionsAcrossALabel()
    {
        using var cli = new CliRun();
        var source = cli.Write("lbl.asm", "* = $c000\n        sta $20\nagain:\n        lda $20\n        bne again\n        rts\n");

        var (code, stdout, _) = cli.Run("--analyze", source);

        Assert.Equal(0, code);
        // A branch can reach the load at again, so it is not paired with the store before the
        // label.
        Assert.Contains("No optimization suggestions found.", stdout);
    }

    [Fact]
    public void ErrorsGoToStderrWithExitCodeOneAndNothingWritten()
    {
        using var cli = new CliRun();
        var source = cli.Write("bad.asm", "* = $c000\n        foo\n");

        var (code, _, err) = cli.Run("-s", source);

        Assert.Equal(1, code);
        Assert.Contains("bad.asm(2): Error: Unknown instruction: foo", err);
        // When assembly fails, no output file is written, not even the requested symbol file.
        Assert.False(File.Exists(cli.PathOf("bad.prg")));
        Assert.False(File.Exists(cli.PathOf("bad.sym")));
    }

    [Fact]
    public void UndefinedSymbolIsReportedAtItsFirstReference()
    {
        using var cli = new CliRun();
        var source = cli.Write("c.asm", "* = $1000\n        lda #1\n        jmp nowhere\n        rts\n");

        Assert.Contains("c.asm(3): Error: Undefined symbol: nowhere", cli.Run(source).Err);
    }

    [Fact]
    public void QuietHidesWarningsAndSummary()
    {
        using var cli = new CliRun();
        var source = cli.Write("warn.asm", "* = $c000\n        .byte $100\n");

        Assert.Contains("Warning: Value $100 truncated to byte", cli.Run(source).Out);
        // $100 does not fit in a byte. With -q the same run prints nothing and still exits 0.
        Assert.Equal((0, "", ""), cli.Run("-q", source));
    }

    [Fact]
    public void MaxPassesBoundsAssembly()
    {
        using var cli = new CliRun();
        var source = cli.Write("fwd.asm", "* = $c000\n        jmp later\nlater:  rts\n");

        var (code, _, err) = cli.Run("--max-passes", "1", source);

        Assert.Equal(1, code);
        // The forward jmp needs a second pass, so a limit of one pass fails.
        Assert.Contains("Assembly did not stabilize after 1 passes", err);
    }

    [Fact]
    public void FillByteFillsGaps()
    {
        using var cli = new CliRun();
        var source = cli.Write("gap.asm", "* = $c000\n        .byte 1\n* = $c004\n        .byte 2\n");

        Assert.Equal(0, cli.Run("-q", "-fillbyte=0xEA", source).Code);

        // The PRG holds the load address, then one contiguous run of bytes. The gap $C001 to $C003
        // is filled with $EA before the 2 at $C004.
        Assert.Equal(new byte[] { 0x00, 0xC0, 0x01, 0xEA, 0xEA, 0xEA, 0x02 }, File.ReadAllBytes(cli.PathOf("gap.prg")));
    }

    [Fact]
    public void EndKeywordStopsAssembly()
    {
        using var cli = new CliRun();
        var source = cli.Write("end.asm", "* = $c000\n        nop\n        end\n        nop\n");

        // Without --endkeyword, end is an unknown instruction. With it, assembly stops there, so
        // only the first nop is output.
        Assert.Equal(1, cli.Run("-q", source).Code);
        Assert.Equal(0, cli.Run("-q", "--endkeyword", source).Code);
        Assert.Equal(new byte[] { 0x00, 0xC0, 0xEA }, File.ReadAllBytes(cli.PathOf("end.prg")));
    }

    [Fact]
    public void BareDotEndStopsAssemblyOnlyWithEndKeyword()
    {
        using var cli = new CliRun();
        var source = cli.Write("dotend.asm", "* = $c000\n        lda #1\n        .end\n        nop\n");

        Assert.Equal(0, cli.Run("-q", "--endkeyword", source).Code);
        Assert.Equal(new byte[] { 0x00, 0xC0, 0xA9, 0x01 }, File.ReadAllBytes(cli.PathOf("dotend.prg")));
        Assert.Equal(0, cli.Run("-q", source).Code);
        // Without --endkeyword a bare .end does not stop assembly, so the later nop is still
        // output.
        Assert.Equal(new byte[] { 0x00, 0xC0, 0xA9, 0x01, 0xEA }, File.ReadAllBytes(cli.PathOf("dotend.prg")));
    }

    [Fact]
    public void HelpAndVersion()
    {
        using var cli = new CliRun();

        var help = cli.Run("--help");
        var version = cli.Run("--version");

        Assert.Equal(0, help.Code);
        Assert.Contains("Usage: 6asm [options] <input.asm>", help.Out);
        Assert.Equal(0, version.Code);
        Assert.Contains("6asm version", version.Out);
    }

    [Fact]
    public void SRecordsStayS1WhenTheLastByteIsAtFFFF()
    {
        using var cli = new CliRun();
        var source = cli.Write("rom.asm", "*=$fff0\n        sei\n        cld\n        jmp reset\nreset:\n*=$fffa\n        .word reset,reset,reset\n");

        Assert.Equal(0, cli.Run("-q", "-f", "srec", source).Code);

        var records = File.ReadAllLines(cli.PathOf("rom.s19"));
        // The code takes 5 bytes from $FFF0, and the words fill $FFFA to $FFFF. The gap is filled,
        // making 16 data bytes ($13 = 2 + 16 + 1). A 16-bit address still fits, so the records
        // stay S1.
        Assert.Equal(["S007", "S113", "S903"], records.Select(r => r[..4]));
    }

    [Fact]
    public void SummaryShowsInclusiveAddressRange()
    {
        using var cli = new CliRun();
        var source = cli.Write("flash.asm", Flash);

        // The 14 Flash bytes from $C000 end at $C00D, and the range printed includes that last
        // byte.
        Assert.Contains("Address range: $C000-$C00D", cli.Run(source).Out);
    }
}
