namespace SixAsm.Core;

/// <summary>
/// Assembly configuration options.
/// </summary>
public sealed class AssemblerOptions
{
    /// <summary>Target processor name (e.g., "6502", "65c02", "65816").</summary>
    public string Processor { get; } = "6502";

    /// <summary>Whether to allow undocumented (illegal) opcodes.</summary>
    public bool AllowIllegalOpcodes { get; } = true;

    /// <summary>Maximum number of assembly passes before giving up.</summary>
    public int MaxPasses { get; set; } = 10;

    /// <summary>Output format.</summary>
    public OutputFormat Format { set; private get; }

    /// <summary>List of include search paths.</summary>
    public List<string> IncludePaths { get; } = new();

    /// <summary>Command-line defines (symbol = value).</summary>
    public Dictionary<string, long> Defines { get; } = new();

    /// <summary>Whether to produce verbose output.</summary>
    public bool Verbose { get; set; }

    /// <summary>Output filename.</summary>
    private string OutputFile { get; set; } = "a.out";

    /// <summary>Fill byte for unused memory regions.</summary>
    public byte FillByte { get; set; }

    /// <summary>
    /// Target platform name (e.g., "c64", "nes", "snes").
    /// Affects default character mapping for .text/.byte strings.
    /// </summary>
    public string Platform { get; } = "c64";

    /// <summary>Whether to accept the optional 'end' keyword at end of source.</summary>
    public bool EndKeyword { get; set; }

    /// <summary>
    /// User-defined character map: maps source characters to output target codes.
    /// When non-null, overrides the platform's default TargetCodeTable.
    /// </summary>
    public byte[]? CharacterMap { get; set; }

    /// <summary>
    /// Global optimization flag.  Default: true (optimization enabled).
    /// </summary>
    public bool OptimizationEnabled { get; set; } = true;
}
