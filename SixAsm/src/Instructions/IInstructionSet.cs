using System.Collections.Generic;

namespace SixAsm.Instructions;

/// <summary>
/// Interface for instruction set definitions.
/// </summary>
public interface IInstructionSet
{
    /// <summary>
    /// The keys are mnemonics; lookups are meant to go through GetInstruction, which matches names
    /// without regard to case.
    /// </summary>
    IReadOnlyDictionary<string, Instruction> Instructions { get; }

    /// <summary>
    /// Gets instruction by name (case-insensitive).
    /// </summary>
    Instruction? GetInstruction(string name);
}

/// <summary>
/// Functional category of an instruction.
/// </summary>
public enum InstructionCategory
{
    /// <summary>
    /// Illegal marks undocumented opcodes, kept apart so they can be reported or filtered
    /// separately from documented ones.
    /// </summary>
    Arithmetic,
    Logic,
    Shift,
    Branch,
    Jump,
    Transfer,
    Stack,
    StatusFlags,
    Load,
    Store,
    Compare,
    Increment,
    Decrement,
    System,
    Illegal,
    Other
}
