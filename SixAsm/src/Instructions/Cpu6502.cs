/*
 * Builds one shared table of 6502 instructions. Each mnemonic is described by a fluent builder
 * chain and then built into an Instruction. The chain gives the mnemonic's category, the opcode
 * byte for each addressing mode it accepts, and one fixed cycle count per mode. The private
 * constructor draws the whole sequence from a lazy iterator and passes it to AddInstructions from
 * InstructionSetBase, so the set is filled once, when Instance is first read. Callers reach the
 * table only through that singleton, and nothing in this class adds or removes instructions after
 * construction.
 */
using System;
using System.Collections.Generic;

namespace SixAsm.Instructions;

/// <summary>
/// Being sealed, with only a private constructor, the static Instance property is the single way to
/// obtain this instruction set.
/// </summary>
public sealed class Cpu6502 : InstructionSetBase
{
    /// <summary>
    /// With its default thread-safety mode, Lazy&lt;T&gt; runs the factory at most once, even if
    /// several threads read Instance at the same moment. If the factory throws, that same exception
    /// is rethrown on every later read instead of construction being retried.
    /// </summary>
    private static readonly Lazy<Cpu6502> _instance = new(() => new Cpu6502());

    /// <summary>
    /// The first read of this property is what triggers construction of the full table; every later
    /// read returns the same object.
    /// </summary>
    public static Cpu6502 Instance => _instance.Value;

    /// <summary>
    /// Construction is the only place instructions are registered, so the set is complete as soon
    /// as this constructor returns.
    /// </summary>
    private Cpu6502()
    {
        // Instructions reach AddInstructions in the order they are yielded below. Because the
        // iterator is lazy, each builder chain runs only as AddInstructions enumerates it. A chain
        // that throws therefore surfaces here, during the first read of Instance, not when this
        // method is called.
        AddInstructions(CreateStandardInstructions());
    }

    /// <summary>
    /// This is an iterator method: its body starts only when enumeration begins and pauses at each
    /// yield. Each call returns a fresh sequence that builds new Instruction objects. Every chain
    /// has the same shape: Create with the mnemonic, Category, one call per addressing mode with
    /// its opcode byte, WithCycles with (mode, cycles) pairs, then Build. Opcodes and cycle counts
    /// are listed in separate calls, so adding a mode means updating both. In the cycle list, the
    /// immediate mode is keyed as AddressingMode.Immediate8.
    /// </summary>
    private static IEnumerable<Instruction> CreateStandardInstructions()
    {
        // LDA uses eight modes, and the accumulator instructions ADC, SBC, AND, ORA, EOR and CMP
        // repeat exactly these modes and cycle counts. Immediate costs 2 and zero page 3. Zero
        // page X and both absolute indexed forms cost 4, indirect X costs 6 and indirect Y costs
        // 5. Each mode has a single fixed number, so no extra cycle is recorded for an indexed
        // address that crosses a page.
        yield return InstructionBuilder.Create("LDA")
            .Category(InstructionCategory.Load)
            .Immediate(0xA9)
            .ZeroPage(0xA5)
            .ZeroPageX(0xB5)
            .Absolute(0xAD)
            .AbsoluteX(0xBD)
            .AbsoluteY(0xB9)
            .IndirectX(0xA1)
            .IndirectY(0xB1)
            .WithCycles((AddressingMode.Immediate8, 2),
                        (AddressingMode.ZeroPage, 3),
                        (AddressingMode.ZeroPageX, 4),
                        (AddressingMode.Absolute, 4),
                        (AddressingMode.AbsoluteX, 4),
                        (AddressingMode.AbsoluteY, 4),
                        (AddressingMode.IndirectX, 6),
                        (AddressingMode.IndirectY, 5))
            .Build();

        // LDX indexes only by Y, through ZeroPageY and AbsoluteY, while LDY below indexes only by
        // X. In this table, neither index register can index its own load.
        yield return InstructionBuilder.Create("LDX")
            .Category(InstructionCategory.Load)
            .Immediate(0xA2)
            .ZeroPage(0xA6)
            .ZeroPageY(0xB6)
            .Absolute(0xAE)
            .AbsoluteY(0xBE)
            .WithCycles((AddressingMode.Immediate8, 2),
                        (AddressingMode.ZeroPage, 3),
                        (AddressingMode.ZeroPageY, 4),
                        (AddressingMode.Absolute, 4),
                        (AddressingMode.AbsoluteY, 4))
            .Build();

        // LDY has five modes, like LDX, with the same 2/3/4/4/4 cycle pattern. ZeroPageX and
        // AbsoluteX take the place of LDX's Y-indexed modes.
        yield return InstructionBuilder.Create("LDY")
            .Category(InstructionCategory.Load)
            .Immediate(0xA0)
            .ZeroPage(0xA4)
            .ZeroPageX(0xB4)
            .Absolute(0xAC)
            .AbsoluteX(0xBC)
            .WithCycles((AddressingMode.Immediate8, 2),
                        (AddressingMode.ZeroPage, 3),
                        (AddressingMode.ZeroPageX, 4),
                        (AddressingMode.Absolute, 4),
                        (AddressingMode.AbsoluteX, 4))
            .Build();

        // Stores have no immediate form. Compared with LDA, the AbsoluteX, AbsoluteY and IndirectY
        // forms each cost one more cycle: 5, 5 and 6 instead of 4, 4 and 5. The other modes keep
        // LDA's counts.
        yield return InstructionBuilder.Create("STA")
            .Category(InstructionCategory.Store)
            .ZeroPage(0x85)
            .ZeroPageX(0x95)
            .Absolute(0x8D)
            .AbsoluteX(0x9D)
            .AbsoluteY(0x99)
            .IndirectX(0x81)
            .IndirectY(0x91)
            .WithCycles((AddressingMode.ZeroPage, 3),
                        (AddressingMode.ZeroPageX, 4),
                        (AddressingMode.Absolute, 4),
                        (AddressingMode.AbsoluteX, 5),
                        (AddressingMode.AbsoluteY, 5),
                        (AddressingMode.IndirectX, 6),
                        (AddressingMode.IndirectY, 6))
            .Build();

        // STX and STY below accept only three modes each: zero page, one indexed zero page form
        // and absolute. Neither has an absolute indexed form, so an index register can be combined
        // with these stores only in zero page.
        yield return InstructionBuilder.Create("STX")
            .Category(InstructionCategory.Store)
            .ZeroPage(0x86)
            .ZeroPageY(0x96)
            .Absolute(0x8E)
            .WithCycles((AddressingMode.ZeroPage, 3),
                        (AddressingMode.ZeroPageY, 4),
                        (AddressingMode.Absolute, 4))
            .Build();

        // STY uses ZeroPageX where STX uses ZeroPageY; otherwise the two entries match, including
        // the 3/4/4 cycle counts.
        yield return InstructionBuilder.Create("STY")
            .Category(InstructionCategory.Store)
            .ZeroPage(0x84)
            .ZeroPageX(0x94)
            .Absolute(0x8C)
            .WithCycles((AddressingMode.ZeroPage, 3),
                        (AddressingMode.ZeroPageX, 4),
                        (AddressingMode.Absolute, 4))
            .Build();

        // ADC and SBC have the same mode list and cycle counts as LDA; only the category and
        // opcode bytes differ. For example, immediate ADC is 0x69 and immediate SBC is 0xE9.
        yield return InstructionBuilder.Create("ADC")
            .Category(InstructionCategory.Arithmetic)
            .Immediate(0x69)
            .ZeroPage(0x65)
            .ZeroPageX(0x75)
            .Absolute(0x6D)
            .AbsoluteX(0x7D)
            .AbsoluteY(0x79)
            .IndirectX(0x61)
            .IndirectY(0x71)
            .WithCycles((AddressingMode.Immediate8, 2),
                        (AddressingMode.ZeroPage, 3),
                        (AddressingMode.ZeroPageX, 4),
                        (AddressingMode.Absolute, 4),
                        (AddressingMode.AbsoluteX, 4),
                        (AddressingMode.AbsoluteY, 4),
                        (AddressingMode.IndirectX, 6),
                        (AddressingMode.IndirectY, 5))
            .Build();

        yield return InstructionBuilder.Create("SBC")
            .Category(InstructionCategory.Arithmetic)
            .Immediate(0xE9)
            .ZeroPage(0xE5)
            .ZeroPageX(0xF5)
            .Absolute(0xED)
            .AbsoluteX(0xFD)
            .AbsoluteY(0xF9)
            .IndirectX(0xE1)
            .IndirectY(0xF1)
            .WithCycles((AddressingMode.Immediate8, 2),
                        (AddressingMode.ZeroPage, 3),
                        (AddressingMode.ZeroPageX, 4),
                        (AddressingMode.Absolute, 4),
                        (AddressingMode.AbsoluteX, 4),
                        (AddressingMode.AbsoluteY, 4),
                        (AddressingMode.IndirectX, 6),
                        (AddressingMode.IndirectY, 5))
            .Build();

        // AND, ORA and EOR follow the same eight-mode shape under the Logic category. Within each
        // of the three, the opcode bytes step through the same offsets from mode to mode.
        yield return InstructionBuilder.Create("AND")
            .Category(InstructionCategory.Logic)
            .Immediate(0x29)
            .ZeroPage(0x25)
            .ZeroPageX(0x35)
            .Absolute(0x2D)
            .AbsoluteX(0x3D)
            .AbsoluteY(0x39)
            .IndirectX(0x21)
            .IndirectY(0x31)
            .WithCycles((AddressingMode.Immediate8, 2),
                        (AddressingMode.ZeroPage, 3),
                        (AddressingMode.ZeroPageX, 4),
                        (AddressingMode.Absolute, 4),
                        (AddressingMode.AbsoluteX, 4),
                        (AddressingMode.AbsoluteY, 4),
                        (AddressingMode.IndirectX, 6),
                        (AddressingMode.IndirectY, 5))
            .Build();

        yield return InstructionBuilder.Create("ORA")
            .Category(InstructionCategory.Logic)
            .Immediate(0x09)
            .ZeroPage(0x05)
            .ZeroPageX(0x15)
            .Absolute(0x0D)
            .AbsoluteX(0x1D)
            .AbsoluteY(0x19)
            .IndirectX(0x01)
            .IndirectY(0x11)
            .WithCycles((AddressingMode.Immediate8, 2),
                        (AddressingMode.ZeroPage, 3),
                        (AddressingMode.ZeroPageX, 4),
                        (AddressingMode.Absolute, 4),
                        (AddressingMode.AbsoluteX, 4),
                        (AddressingMode.AbsoluteY, 4),
                        (AddressingMode.IndirectX, 6),
                        (AddressingMode.IndirectY, 5))
            .Build();

        yield return InstructionBuilder.Create("EOR")
            .Category(InstructionCategory.Logic)
            .Immediate(0x49)
            .ZeroPage(0x45)
            .ZeroPageX(0x55)
            .Absolute(0x4D)
            .AbsoluteX(0x5D)
            .AbsoluteY(0x59)
            .IndirectX(0x41)
            .IndirectY(0x51)
            .WithCycles((AddressingMode.Immediate8, 2),
                        (AddressingMode.ZeroPage, 3),
                        (AddressingMode.ZeroPageX, 4),
                        (AddressingMode.Absolute, 4),
                        (AddressingMode.AbsoluteX, 4),
                        (AddressingMode.AbsoluteY, 4),
                        (AddressingMode.IndirectX, 6),
                        (AddressingMode.IndirectY, 5))
            .Build();

        // BIT shares the Logic category but has only zero page and absolute forms, at 3 and 4
        // cycles, with no immediate or indexed mode.
        yield return InstructionBuilder.Create("BIT")
            .Category(InstructionCategory.Logic)
            .ZeroPage(0x24)
            .Absolute(0x2C)
            .WithCycles((AddressingMode.ZeroPage, 3),
                        (AddressingMode.Absolute, 4))
            .Build();

        // Each shift and rotate gives the same opcode byte to both Accumulator and Implied, here
        // 0x0A, with 2 cycles for each. Both ways of writing the register form therefore map to
        // one byte. The memory forms cost 5, 6, 6 and 7 cycles, going from zero page through
        // absolute X. LSR, ROL and ROR repeat this pattern with their own bytes.
        yield return InstructionBuilder.Create("ASL")
            .Category(InstructionCategory.Shift)
            .Accumulator(0x0A)
            .Implied(0x0A)
            .ZeroPage(0x06)
            .ZeroPageX(0x16)
            .Absolute(0x0E)
            .AbsoluteX(0x1E)
            .WithCycles((AddressingMode.Accumulator, 2),
                        (AddressingMode.Implied, 2),
                        (AddressingMode.ZeroPage, 5),
                        (AddressingMode.ZeroPageX, 6),
                        (AddressingMode.Absolute, 6),
                        (AddressingMode.AbsoluteX, 7))
            .Build();

        yield return InstructionBuilder.Create("LSR")
            .Category(InstructionCategory.Shift)
            .Accumulator(0x4A)
            .Implied(0x4A)
            .ZeroPage(0x46)
            .ZeroPageX(0x56)
            .Absolute(0x4E)
            .AbsoluteX(0x5E)
            .WithCycles((AddressingMode.Accumulator, 2),
                        (AddressingMode.Implied, 2),
                        (AddressingMode.ZeroPage, 5),
                        (AddressingMode.ZeroPageX, 6),
                        (AddressingMode.Absolute, 6),
                        (AddressingMode.AbsoluteX, 7))
            .Build();

        yield return InstructionBuilder.Create("ROL")
            .Category(InstructionCategory.Shift)
            .Accumulator(0x2A)
            .Implied(0x2A)
            .ZeroPage(0x26)
            .ZeroPageX(0x36)
            .Absolute(0x2E)
            .AbsoluteX(0x3E)
            .WithCycles((AddressingMode.Accumulator, 2),
                        (AddressingMode.Implied, 2),
                        (AddressingMode.ZeroPage, 5),
                        (AddressingMode.ZeroPageX, 6),
                        (AddressingMode.Absolute, 6),
                        (AddressingMode.AbsoluteX, 7))
            .Build();

        yield return InstructionBuilder.Create("ROR")
            .Category(InstructionCategory.Shift)
            .Accumulator(0x6A)
            .Implied(0x6A)
            .ZeroPage(0x66)
            .ZeroPageX(0x76)
            .Absolute(0x6E)
            .AbsoluteX(0x7E)
            .WithCycles((AddressingMode.Accumulator, 2),
                        (AddressingMode.Implied, 2),
                        (AddressingMode.ZeroPage, 5),
                        (AddressingMode.ZeroPageX, 6),
                        (AddressingMode.Absolute, 6),
                        (AddressingMode.AbsoluteX, 7))
            .Build();

        // CMP repeats LDA's eight modes and cycle counts under the Compare category. CPX and CPY
        // below accept only immediate, zero page and absolute.
        yield return InstructionBuilder.Create("CMP")
            .Category(InstructionCategory.Compare)
            .Immediate(0xC9)
            .ZeroPage(0xC5)
            .ZeroPageX(0xD5)
            .Absolute(0xCD)
            .AbsoluteX(0xDD)
            .AbsoluteY(0xD9)
            .IndirectX(0xC1)
            .IndirectY(0xD1)
            .WithCycles((AddressingMode.Immediate8, 2),
                        (AddressingMode.ZeroPage, 3),
                        (AddressingMode.ZeroPageX, 4),
                        (AddressingMode.Absolute, 4),
                        (AddressingMode.AbsoluteX, 4),
                        (AddressingMode.AbsoluteY, 4),
                        (AddressingMode.IndirectX, 6),
                        (AddressingMode.IndirectY, 5))
            .Build();

        // CPX and CPY share the 2/3/4 cycle pattern and differ only in their opcode bytes.
        yield return InstructionBuilder.Create("CPX")
            .Category(InstructionCategory.Compare)
            .Immediate(0xE0)
            .ZeroPage(0xE4)
            .Absolute(0xEC)
            .WithCycles((AddressingMode.Immediate8, 2),
                        (AddressingMode.ZeroPage, 3),
                        (AddressingMode.Absolute, 4))
            .Build();

        yield return InstructionBuilder.Create("CPY")
            .Category(InstructionCategory.Compare)
            .Immediate(0xC0)
            .ZeroPage(0xC4)
            .Absolute(0xCC)
            .WithCycles((AddressingMode.Immediate8, 2),
                        (AddressingMode.ZeroPage, 3),
                        (AddressingMode.Absolute, 4))
            .Build();

        // Memory INC and DEC use the same four modes and 5/6/6/7 counts as the shifts' memory
        // forms. They have no Y-indexed or indirect form.
        yield return InstructionBuilder.Create("INC")
            .Category(InstructionCategory.Increment)
            .ZeroPage(0xE6)
            .ZeroPageX(0xF6)
            .Absolute(0xEE)
            .AbsoluteX(0xFE)
            .WithCycles((AddressingMode.ZeroPage, 5),
                        (AddressingMode.ZeroPageX, 6),
                        (AddressingMode.Absolute, 6),
                        (AddressingMode.AbsoluteX, 7))
            .Build();

        // The register increments and decrements (INX, INY, DEX, DEY) are separate implied-only
        // entries, each at 2 cycles, in the same category as their memory counterparts.
        yield return InstructionBuilder.Create("INX")
            .Category(InstructionCategory.Increment)
            .Implied(0xE8)
            .WithCycles((AddressingMode.Implied, 2))
            .Build();

        yield return InstructionBuilder.Create("INY")
            .Category(InstructionCategory.Increment)
            .Implied(0xC8)
            .WithCycles((AddressingMode.Implied, 2))
            .Build();

        yield return InstructionBuilder.Create("DEC")
            .Category(InstructionCategory.Decrement)
            .ZeroPage(0xC6)
            .ZeroPageX(0xD6)
            .Absolute(0xCE)
            .AbsoluteX(0xDE)
            .WithCycles((AddressingMode.ZeroPage, 5),
                        (AddressingMode.ZeroPageX, 6),
                        (AddressingMode.Absolute, 6),
                        (AddressingMode.AbsoluteX, 7))
            .Build();

        yield return InstructionBuilder.Create("DEX")
            .Category(InstructionCategory.Decrement)
            .Implied(0xCA)
            .WithCycles((AddressingMode.Implied, 2))
            .Build();

        yield return InstructionBuilder.Create("DEY")
            .Category(InstructionCategory.Decrement)
            .Implied(0x88)
            .WithCycles((AddressingMode.Implied, 2))
            .Build();

        // Every branch accepts only Relative mode, at a fixed 2 cycles. Because WithCycles takes
        // one number per mode, a taken branch records no different cost than one that is not
        // taken.
        yield return InstructionBuilder.Create("BCC")
            .Category(InstructionCategory.Branch)
            .Relative(0x90)
            .WithCycles((AddressingMode.Relative, 2))
            .Build();

        yield return InstructionBuilder.Create("BCS")
            .Category(InstructionCategory.Branch)
            .Relative(0xB0)
            .WithCycles((AddressingMode.Relative, 2))
            .Build();

        yield return InstructionBuilder.Create("BEQ")
            .Category(InstructionCategory.Branch)
            .Relative(0xF0)
            .WithCycles((AddressingMode.Relative, 2))
            .Build();

        yield return InstructionBuilder.Create("BNE")
            .Category(InstructionCategory.Branch)
            .Relative(0xD0)
            .WithCycles((AddressingMode.Relative, 2))
            .Build();

        yield return InstructionBuilder.Create("BMI")
            .Category(InstructionCategory.Branch)
            .Relative(0x30)
            .WithCycles((AddressingMode.Relative, 2))
            .Build();

        yield return InstructionBuilder.Create("BPL")
            .Category(InstructionCategory.Branch)
            .Relative(0x10)
            .WithCycles((AddressingMode.Relative, 2))
            .Build();

        yield return InstructionBuilder.Create("BVC")
            .Category(InstructionCategory.Branch)
            .Relative(0x50)
            .WithCycles((AddressingMode.Relative, 2))
            .Build();

        yield return InstructionBuilder.Create("BVS")
            .Category(InstructionCategory.Branch)
            .Relative(0x70)
            .WithCycles((AddressingMode.Relative, 2))
            .Build();

        // JMP is the only entry in this table with the plain Indirect mode (0x6C, 5 cycles). This
        // mode is separate from the IndirectX and IndirectY modes used by the accumulator
        // instructions.
        yield return InstructionBuilder.Create("JMP")
            .Category(InstructionCategory.Jump)
            .Absolute(0x4C)
            .Indirect(0x6C)
            .WithCycles((AddressingMode.Absolute, 3),
                        (AddressingMode.Indirect, 5))
            .Build();

        // JSR accepts only Absolute, at 6 cycles. RTS and RTI below are implied, and all three
        // share the Jump category with JMP even though they also use the stack.
        yield return InstructionBuilder.Create("JSR")
            .Category(InstructionCategory.Jump)
            .Absolute(0x20)
            .WithCycles((AddressingMode.Absolute, 6))
            .Build();

        // RTS and RTI both cost 6 cycles and have no operand, so each is registered under the
        // Implied mode alone.
        yield return InstructionBuilder.Create("RTS")
            .Category(InstructionCategory.Jump)
            .Implied(0x60)
            .WithCycles((AddressingMode.Implied, 6))
            .Build();

        yield return InstructionBuilder.Create("RTI")
            .Category(InstructionCategory.Jump)
            .Implied(0x40)
            .WithCycles((AddressingMode.Implied, 6))
            .Build();

        // All six register transfers are implied and cost 2 cycles. TSX and TXS move the stack
        // pointer but are still filed under Transfer, not Stack.
        yield return InstructionBuilder.Create("TAX")
            .Category(InstructionCategory.Transfer)
            .Implied(0xAA)
            .WithCycles((AddressingMode.Implied, 2))
            .Build();

        yield return InstructionBuilder.Create("TAY")
            .Category(InstructionCategory.Transfer)
            .Implied(0xA8)
            .WithCycles((AddressingMode.Implied, 2))
            .Build();

        yield return InstructionBuilder.Create("TXA")
            .Category(InstructionCategory.Transfer)
            .Implied(0x8A)
            .WithCycles((AddressingMode.Implied, 2))
            .Build();

        yield return InstructionBuilder.Create("TYA")
            .Category(InstructionCategory.Transfer)
            .Implied(0x98)
            .WithCycles((AddressingMode.Implied, 2))
            .Build();

        yield return InstructionBuilder.Create("TSX")
            .Category(InstructionCategory.Transfer)
            .Implied(0xBA)
            .WithCycles((AddressingMode.Implied, 2))
            .Build();

        yield return InstructionBuilder.Create("TXS")
            .Category(InstructionCategory.Transfer)
            .Implied(0x9A)
            .WithCycles((AddressingMode.Implied, 2))
            .Build();

        // Pushes cost 3 cycles and pulls cost 4. This holds for both the accumulator pair
        // (PHA/PLA) and the status register pair (PHP/PLP).
        yield return InstructionBuilder.Create("PHA")
            .Category(InstructionCategory.Stack)
            .Implied(0x48)
            .WithCycles((AddressingMode.Implied, 3))
            .Build();

        yield return InstructionBuilder.Create("PLA")
            .Category(InstructionCategory.Stack)
            .Implied(0x68)
            .WithCycles((AddressingMode.Implied, 4))
            .Build();

        yield return InstructionBuilder.Create("PHP")
            .Category(InstructionCategory.Stack)
            .Implied(0x08)
            .WithCycles((AddressingMode.Implied, 3))
            .Build();

        yield return InstructionBuilder.Create("PLP")
            .Category(InstructionCategory.Stack)
            .Implied(0x28)
            .WithCycles((AddressingMode.Implied, 4))
            .Build();

        // The seven flag instructions, from CLC to CLV, are each a single implied byte at 2 cycles
        // under the StatusFlags category.
        yield return InstructionBuilder.Create("CLC")
            .Category(InstructionCategory.StatusFlags)
            .Implied(0x18)
            .WithCycles((AddressingMode.Implied, 2))
            .Build();

        yield return InstructionBuilder.Create("SEC")
            .Category(InstructionCategory.StatusFlags)
            .Implied(0x38)
            .WithCycles((AddressingMode.Implied, 2))
            .Build();

        yield return InstructionBuilder.Create("CLI")
            .Category(InstructionCategory.StatusFlags)
            .Implied(0x58)
            .WithCycles((AddressingMode.Implied, 2))
            .Build();

        yield return InstructionBuilder.Create("SEI")
            .Category(InstructionCategory.StatusFlags)
            .Implied(0x78)
            .WithCycles((AddressingMode.Implied, 2))
            .Build();

        yield return InstructionBuilder.Create("CLD")
            .Category(InstructionCategory.StatusFlags)
            .Implied(0xD8)
            .WithCycles((AddressingMode.Implied, 2))
            .Build();

        yield return InstructionBuilder.Create("SED")
            .Category(InstructionCategory.StatusFlags)
            .Implied(0xF8)
            .WithCycles((AddressingMode.Implied, 2))
            .Build();

        yield return InstructionBuilder.Create("CLV")
            .Category(InstructionCategory.StatusFlags)
            .Implied(0xB8)
            .WithCycles((AddressingMode.Implied, 2))
            .Build();

        // BRK is the single implied byte 0x00. Its 7 cycles tie with the AbsoluteX
        // read-modify-write forms for the largest count in this table.
        yield return InstructionBuilder.Create("BRK")
            .Category(InstructionCategory.System)
            .Implied(0x00)
            .WithCycles((AddressingMode.Implied, 7))
            .Build();

        // NOP is the last entry; after it the iterator ends, which completes the sequence that
        // AddInstructions consumes. An entry added after this one is registered by the same
        // constructor call, with no other step needed in this class.
        yield return InstructionBuilder.Create("NOP")
            .Category(InstructionCategory.System)
            .Implied(0xEA)
            .WithCycles((AddressingMode.Implied, 2))
            .Build();
    }
}
