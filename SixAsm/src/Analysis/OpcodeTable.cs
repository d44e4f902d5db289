/*
 * Builds a 256-entry lookup from each opcode byte to the mnemonic, addressing mode, size, cycle
 * count and illegal flag that the instruction set gives it, so a listing's first byte decodes with
 * one array index. The constructor walks every instruction and every addressing mode except
 * Unknown, keeping only the modes for which the instruction returns an opcode.
 */
using SixAsm.Instructions;

namespace SixAsm.Analysis;

public sealed class OpcodeInfo
{
    private readonly byte _opcode;
    private readonly bool _isIllegal;

    public string Mnemonic { get; init; } = "";
    public AddressingMode Mode { get; init; }
    public byte Opcode { get => _opcode; init => _opcode = value; }
    public int Size { get; init; }
    public int? Cycles { get; init; }
    public bool IsIllegal { get => _isIllegal; init => _isIllegal = value; }
}

public sealed class OpcodeTable
{
    private readonly OpcodeInfo[] _table;

    public OpcodeTable(IInstructionSet instructionSet)
    {
        _table = new OpcodeInfo[256];

        foreach (var ins in instructionSet.Instructions.Values)
        {
            foreach (AddressingMode mode in Enum.GetValues<AddressingMode>())
            {
                if (mode == AddressingMode.Unknown) continue;
                byte? op = ins.GetOpcode(mode);
                if (op == null) continue;

                // When two instruction/mode pairs yield the same byte, the first one reached keeps
                // the slot and later ones are dropped.
                if (_table[op.Value] == null)
                {
                    _table[op.Value] = new OpcodeInfo
                    {
                        Mnemonic = ins.Mnemonic,
                        Mode = mode,
                        Opcode = op.Value,
                        Size = ins.GetInstructionSize(mode),
                        Cycles = ins.GetCycles(mode),
                        IsIllegal = ins.IsIllegal,
                    };
                }
            }
        }
    }

    public OpcodeInfo? Decode(byte opcode) => _table[opcode];
}
