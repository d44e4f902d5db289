/*
 * Fluent builder that collects one mnemonic's opcodes, cycle counts, category and illegal flag,
 * then produces an Instruction. Each mode method stores the opcode in a slot indexed by the mode's
 * integer value and sets the matching flag, so both stay in step for modes set through it.
 */
namespace SixAsm.Instructions;

public sealed class InstructionBuilder
{
    private readonly string _mnemonic;
    private AddressingModeFlags _modes;
    /// <summary>
    /// These are 32 slots, so a mode whose integer value is 32 or more makes WithMode and
    /// WithCycles throw IndexOutOfRangeException.
    /// </summary>
    private readonly byte?[] _opcodes = new byte?[32];
    private readonly byte?[] _cycles = new byte?[32];
    private InstructionCategory _category = InstructionCategory.Other;
    private bool _isIllegal = false;
    private byte? _prefix;

    public InstructionBuilder(string mnemonic)
    {
        _mnemonic = mnemonic;
    }

    public static InstructionBuilder Create(string mnemonic) => new(mnemonic);

    public InstructionBuilder Implied(byte opcode) => WithMode(AddressingMode.Implied, opcode);
    public InstructionBuilder Accumulator(byte opcode) => WithMode(AddressingMode.Accumulator, opcode);
    public InstructionBuilder Immediate(byte opcode) => WithMode(AddressingMode.Immediate8, opcode);
    public InstructionBuilder ZeroPage(byte opcode) => WithMode(AddressingMode.ZeroPage, opcode);
    public InstructionBuilder ZeroPageX(byte opcode) => WithMode(AddressingMode.ZeroPageX, opcode);
    public InstructionBuilder ZeroPageY(byte opcode) => WithMode(AddressingMode.ZeroPageY, opcode);
    public InstructionBuilder Absolute(byte opcode) => WithMode(AddressingMode.Absolute, opcode);
    public InstructionBuilder AbsoluteX(byte opcode) => WithMode(AddressingMode.AbsoluteX, opcode);
    public InstructionBuilder AbsoluteY(byte opcode) => WithMode(AddressingMode.AbsoluteY, opcode);
    public InstructionBuilder Relative(byte opcode) => WithMode(AddressingMode.Relative, opcode);
    public InstructionBuilder IndirectX(byte opcode) => WithMode(AddressingMode.IndirectX, opcode);
    public InstructionBuilder IndirectY(byte opcode) => WithMode(AddressingMode.IndirectY, opcode);
    public InstructionBuilder Indirect(byte opcode) => WithMode(AddressingMode.Indirect, opcode);

    public InstructionBuilder WithMode(AddressingMode mode, byte opcode)
    {
        // Setting the same mode twice keeps only the last opcode.
        _opcodes[(int)mode] = opcode;
        _modes |= mode.ToFlag();
        return this;
    }

    public InstructionBuilder Category(InstructionCategory category)
    {
        _category = category;
        return this;
    }

    public InstructionBuilder Illegal()
    {
        _isIllegal = true;
        // This overrides any earlier Category call. A later Category call replaces it, while the
        // instruction stays marked illegal.
        _category = InstructionCategory.Illegal;
        return this;
    }

    public InstructionBuilder WithCycles(params (AddressingMode, byte)[] cycles)
    {
        foreach (var (mode, cycle) in cycles) _cycles[(int)mode] = cycle;
        return this;
    }

    public Instruction Build()
    {
        // The arrays are passed without copying, so mode or cycle calls on this builder after
        // Build also change the returned instruction.
        return new Instruction(_mnemonic, _modes, _opcodes, _category, _isIllegal, _prefix, _cycles);
    }
}
