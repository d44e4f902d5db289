/*
 * Describes one mnemonic as opcode and cycle tables indexed by the addressing mode's integer
 * value, plus flags, from which callers query opcodes, mode support and encoded byte length. A
 * null entry means that mode has no encoding.
 */
using System;

namespace SixAsm.Instructions;

public sealed class Instruction
{
    private readonly byte?[] _opcodes;
    private readonly byte?[] _cycles;
    private readonly InstructionCategory _category;

    public string Mnemonic { get; }
    public AddressingModeFlags SupportedModes { get; }
    public byte? PrefixByte { get; } // For extended instruction sets (e.g., 65C02, 65816)
    public bool IsIllegal { get; }

    public Instruction(
        string mnemonic,
        AddressingModeFlags supportedModes,
        byte?[] opcodes,
        InstructionCategory category = InstructionCategory.Other,
        bool isIllegal = false,
        byte? prefixByte = null,
        byte?[]? cycles = null)
    {
        Mnemonic = mnemonic.ToUpperInvariant();
        SupportedModes = supportedModes;
        _opcodes = opcodes;
        // Without a cycle table, every cycle lookup returns null instead of throwing.
        _cycles = cycles ?? new byte?[32];
        _category = category;
        IsIllegal = isIllegal;
        PrefixByte = prefixByte;
    }

    public byte? GetOpcode(AddressingMode mode)
    {
        var index = (int)mode;
        if (index < 0 || index >= _opcodes.Length) return null;
        return _opcodes[index];
    }

    public byte? GetCycles(AddressingMode mode)
    {
        var index = (int)mode;
        if (index < 0 || index >= _cycles.Length) return null;
        return _cycles[index];
    }

    public bool SupportsMode(AddressingMode mode)
    {
        // A mode needs both its flag and a non-null opcode, so a flag alone does not count as
        // support.
        return SupportedModes.Supports(mode) && GetOpcode(mode) != null;
    }

    public int GetInstructionSize(AddressingMode mode)
    {
        // Unsupported modes report size 0. With a prefix and a two-byte operand, the size is 1 + 1
        // + 2 = 4.
        if (!SupportsMode(mode)) return 0;

        var size = 1; // Opcode byte
        if (PrefixByte != null) size++;
        size += mode.GetOperandSize();

        return size;
    }
}
