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

        var (code, _, err) = cli.Run(source);

        Assert.Equal(0, code);
        Assert.Equal("", err);
        var prg = File.ReadAllBytes(cli.PathOf("hello.prg"));
        Assert.Equal(new byte[] { 0x01, 0x08, 0x0C, 0x08, 0x0A, 0x00, 0x9E }, prg[..7]);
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
        Assert.Matches(@"start\s+= \$C000", sym);
        Assert.Matches(@"later\s+= \$C003", sym);
        Assert.Matches(@"limit\s+= \$002A", sym);
    }
}
