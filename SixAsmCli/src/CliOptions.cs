/*
 * Holds the settings for one assembler run as plain mutable properties, with no checks between
 * them. String properties start null and flags start false; only MaxPasses, FillByte and
 * EndKeyword have explicit initial values.
 */
using SixAsm.Core;

namespace SixAsm.Cli;

internal sealed class CliOptions
{
    public string InputFile { get; set; }
    public string OutputFile { get; set; }
    public OutputFormat OutputFormat { get; set; }
    public bool GenerateSymbolFile { get; set; }
    public string SymbolFile { get; set; }
    public bool GenerateListFile { get; set; }
    public string ListFile { get; set; }
    public bool GenerateViceSymbols { get; set; }
    public string ViceSymbolFile { get; set; }
    public bool Quiet { get; set; }
    public bool Analyze { get; set; }
    public bool ShowHelp { get; set; }
    public bool ShowVersion { get; set; }
    public bool Verbose { get; set; }
    public int MaxPasses { get; set; } = 10;
    /// <summary>
    /// Starts at zero, and the byte type keeps any value in the range 0 through 255.
    /// </summary>
    public byte FillByte { get; set; } = 0;
    public bool EndKeyword { get; set; } = false;
}
