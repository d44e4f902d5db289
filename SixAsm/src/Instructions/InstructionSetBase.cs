/*
 * Base for instruction sets: a mnemonic-keyed table that subclasses fill through the protected add
 * methods and that callers read or query.
 */
using System.Collections.Generic;

namespace SixAsm.Instructions;

public abstract class InstructionSetBase : IInstructionSet
{
    /// <summary>
    /// Lookups ignore case, so "lda" finds LDA.
    /// </summary>
    private readonly Dictionary<string, Instruction> _instructions = new(System.StringComparer.OrdinalIgnoreCase);

    public IReadOnlyDictionary<string, Instruction> Instructions => _instructions;

    protected void AddInstruction(Instruction instruction)
    {
        // A duplicate mnemonic replaces the earlier entry, so the last one added wins.
        _instructions[instruction.Mnemonic] = instruction;
    }

    protected void AddInstructions(IEnumerable<Instruction> instructions)
    {
        foreach (var instruction in instructions)
        {
            AddInstruction(instruction);
        }
    }

    public Instruction? GetInstruction(string mnemonic)
    {
        return _instructions.TryGetValue(mnemonic, out var instruction) ? instruction : null;
    }
}
