using SixAsm.Instructions;

namespace SixAsm.Parsing;

/// <summary>
/// The operand's mode, value and flags; Implied and Accumulator are shared instances that need no
/// value.
/// </summary>
public sealed class OperandResult
{
    public static readonly OperandResult Implied = new() { Mode = AddressingMode.Implied };
    public static readonly OperandResult Accumulator = new() { Mode = AddressingMode.Accumulator };

    private readonly string? _symbolName;
    private readonly bool _forcedLong;

    public AddressingMode Mode { get; init; }
    public long Value { get; init; }
    /// <summary>
    /// The first symbol that left the operand unresolved; null on an unresolved operand means the
    /// expression itself is malformed.
    /// </summary>
    public string? SymbolName { get => _symbolName; init => _symbolName = value; }
    public bool IsUnresolved { get; init; }
    public bool ForcedZeroPage { get; init; }
    public bool ForcedAbsolute { get; init; }
    public bool ForcedLong { init => _forcedLong = value; }
}
