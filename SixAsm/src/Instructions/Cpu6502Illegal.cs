using System;
using System.Collections.Generic;
using System.Linq;

namespace SixAsm.Instructions;

/// <summary>
/// Illegal / unofficial 6502 instructions, together with all official 6502 instructions.
/// </summary>
public sealed class Cpu6502Illegal : InstructionSetBase
{
    /// <summary>
    /// Built lazily so the official set is only read the first time this set is asked for, and only
    /// one instance is ever created.
    /// </summary>
    private static readonly Lazy<Cpu6502Illegal> _instance = new(() => new Cpu6502Illegal());

    public static Cpu6502Illegal Instance => _instance.Value;

    /// <summary>
    /// Order matters: official instructions go in first, so an illegal entry sharing a mnemonic
    /// would replace the official one, since adding overwrites by mnemonic.
    /// </summary>
    private Cpu6502Illegal()
    {
        // Inherit all official opcodes from the regular 6502 set.
        foreach (var instruction in Cpu6502.Instance.Instructions.Values)
        {
            AddInstruction(instruction);
        }

        // Plus the illegal opcodes.
        AddInstructions(CreateIllegalInstructions());
    }

    private static IEnumerable<Instruction> CreateIllegalInstructions()
    {
        // LAX - Load Accumulator and X
        yield return InstructionBuilder.Create("LAX").Illegal()
            .ZeroPage(0xA7).ZeroPageY(0xB7).Absolute(0xAF).AbsoluteY(0xBF).IndirectX(0xA3).IndirectY(0xB3)
            .Build();

        // SAX - Store Accumulator AND X
        yield return InstructionBuilder.Create("SAX").Illegal()
            .ZeroPage(0x87).ZeroPageY(0x97).Absolute(0x8F).IndirectX(0x83)
            .Build();

        // DCP - Decrement and Compare
        yield return InstructionBuilder.Create("DCP").Illegal()
            .ZeroPage(0xC7).ZeroPageX(0xD7).Absolute(0xCF).AbsoluteX(0xDF).AbsoluteY(0xDB).IndirectX(0xC3).IndirectY(0xD3)
            .Build();

        // ISB/ISC - Increment and Subtract (with Borrow)
        yield return InstructionBuilder.Create("ISB").Illegal()
            .ZeroPage(0xE7).ZeroPageX(0xF7).Absolute(0xEF).AbsoluteX(0xFF).AbsoluteY(0xFB).IndirectX(0xE3).IndirectY(0xF3)
            .Build();

        // ISC repeats ISB's opcode table so either spelling assembles to the same bytes; the two
        // tables must be kept identical.
        yield return InstructionBuilder.Create("ISC").Illegal()
            .ZeroPage(0xE7).ZeroPageX(0xF7).Absolute(0xEF).AbsoluteX(0xFF).AbsoluteY(0xFB).IndirectX(0xE3).IndirectY(0xF3)
            .Build();

        // SLO - Shift Left then OR
        yield return InstructionBuilder.Create("SLO").Illegal()
            .ZeroPage(0x07).ZeroPageX(0x17).Absolute(0x0F).AbsoluteX(0x1F).AbsoluteY(0x1B).IndirectX(0x03).IndirectY(0x13)
            .Build();

        // RLA - Rotate Left then AND
        yield return InstructionBuilder.Create("RLA").Illegal()
            .ZeroPage(0x27).ZeroPageX(0x37).Absolute(0x2F).AbsoluteX(0x3F).AbsoluteY(0x3B).IndirectX(0x23).IndirectY(0x33)
            .Build();

        // SRE - Shift Right then Exclusive OR
        yield return InstructionBuilder.Create("SRE").Illegal()
            .ZeroPage(0x47).ZeroPageX(0x57).Absolute(0x4F).AbsoluteX(0x5F).AbsoluteY(0x5B).IndirectX(0x43).IndirectY(0x53)
            .Build();

        // RRA - Rotate Right then Add with Carry
        yield return InstructionBuilder.Create("RRA").Illegal()
            .ZeroPage(0x67).ZeroPageX(0x77).Absolute(0x6F).AbsoluteX(0x7F).AbsoluteY(0x7B).IndirectX(0x63).IndirectY(0x73)
            .Build();

        // ANC - AND then Carry
        yield return InstructionBuilder.Create("ANC").Illegal().Immediate(0x0B).Build();
        // ANC2 is a separate mnemonic because the set is keyed by mnemonic and one instruction
        // holds one opcode per addressing mode, so a second immediate opcode for ANC cannot share
        // the name.
        yield return InstructionBuilder.Create("ANC2").Illegal().Immediate(0x2B).Build();

        // ALR/ASR - AND then Logical Shift Right
        yield return InstructionBuilder.Create("ALR").Illegal().Immediate(0x4B).Build();
        // Alias of ALR with the same opcode; both names encode to 0x4B.
        yield return InstructionBuilder.Create("ASR").Illegal().Immediate(0x4B).Build();

        // ARR - AND then Rotate Right
        yield return InstructionBuilder.Create("ARR").Illegal().Immediate(0x6B).Build();

        // SBX - Subtract X without borrow
        yield return InstructionBuilder.Create("SBX").Illegal().Immediate(0xCB).Build();
        // Alias of SBX; both names encode to 0xCB.
        yield return InstructionBuilder.Create("AXS").Illegal().Immediate(0xCB).Build();

        // Unstable combos
        yield return InstructionBuilder.Create("LXA").Illegal().Immediate(0xAB).Build();
        yield return InstructionBuilder.Create("ANE").Illegal().Immediate(0x8B).Build();
        // Alias of ANE with the same opcode 0x8B.
        yield return InstructionBuilder.Create("XAA").Illegal().Immediate(0x8B).Build();

        // SHA/AHX - Store A AND X
        yield return InstructionBuilder.Create("SHA").Illegal().AbsoluteY(0x9F).IndirectY(0x93).Build();
        // Alias of SHA; the opcode table must match SHA's.
        yield return InstructionBuilder.Create("AHX").Illegal().AbsoluteY(0x9F).IndirectY(0x93).Build();

        // SHX - Store X AND high-byte
        yield return InstructionBuilder.Create("SHX").Illegal().AbsoluteY(0x9E).Build();
        // Alias of SHX with the same opcode.
        yield return InstructionBuilder.Create("SXA").Illegal().AbsoluteY(0x9E).Build();

        // SHY - Store Y AND high-byte
        yield return InstructionBuilder.Create("SHY").Illegal().AbsoluteX(0x9C).Build();
        // Alias of SHY with the same opcode.
        yield return InstructionBuilder.Create("SYA").Illegal().AbsoluteX(0x9C).Build();

        // TAS - Transfer A and X then SP
        yield return InstructionBuilder.Create("TAS").Illegal().AbsoluteY(0x9B).Build();
        // Alias of TAS with the same opcode.
        yield return InstructionBuilder.Create("SHS").Illegal().AbsoluteY(0x9B).Build();

        // LAS - Load A, X and SP
        yield return InstructionBuilder.Create("LAS").Illegal().AbsoluteY(0xBB).Build();

        // NOPs (illegal versions)
        yield return InstructionBuilder.Create("DOP").Illegal()
            .Immediate(0x80).ZeroPage(0x04).ZeroPageX(0x14)
            .Build();

        // TOP takes a two-byte operand in every mode it has, so it encodes to three bytes.
        yield return InstructionBuilder.Create("TOP").Illegal()
            .Absolute(0x0C).AbsoluteX(0x1C)
            .Build();

        // Jam/KIL/HLT instructions
        yield return InstructionBuilder.Create("JAM").Illegal().Implied(0x02).Build();
        yield return InstructionBuilder.Create("KIL").Illegal().Implied(0x02).Build();
        // JAM, KIL and HLT are three names for the one implied opcode 0x02, each a one-byte
        // instruction.
        yield return InstructionBuilder.Create("HLT").Illegal().Implied(0x02).Build();
    }
}
