using System;

namespace SixAsm.Instructions;

/// <summary>
/// Addressing mode classification for instruction operands.
/// Identifies the encoding format and operand interpretation.
/// </summary>
public enum AddressingMode
{
    /// <summary>
    /// Single byte with no operands.
    /// Examples: NOP, RTS
    /// Encoding: [OPCODE]
    /// Syntax: (none)
    /// </summary>
    Implied,

    /// <summary>
    /// One-byte immediate value, automatically width-detected.
    /// Examples: LDA #$78
    /// Encoding: [OPCODE] [BYTE]
    /// Syntax: #IMM8
    /// </summary>
    Immediate8,

    /// <summary>
    /// Two byte immediate value, automatically width-detected.
    /// Examples: LDA #$1234
    /// Encoding: [OPCODE] [DATA_LO] [DATA_HI]
    /// Syntax: #IMM16
    /// </summary>
    Immediate16,

    /// <summary>
    /// One byte address value, addresses the first 256 bytes.
    /// Examples: LDA $78
    /// Encoding: [OPCODE] [DATA]
    /// Syntax: Address
    /// </summary>
    ZeroPage,

    /// <summary>
    /// Same as zero page, but always with offset.
    /// Examples: LDA $87,X
    /// Encoding: [OPCODE] [DATA]
    /// Syntax: Address,X
    /// </summary>
    ZeroPageX,

    /// <summary>
    /// Same as zero page, but always with offset.
    /// Examples: LDX $87,Y
    /// Encoding: [OPCODE] [DATA]
    /// Syntax: Address,Y
    /// </summary>
    ZeroPageY,

    /// <summary>
    /// Two-byte address, normal encoding.
    /// Examples: JMP $ABCD
    /// Encoding: [OPCODE] [ADDR_LO] [ADDR_HI]
    /// Syntax: $ABCD
    /// </summary>
    Absolute,

    /// <summary>
    /// Absolute indexed by X, two byte address.
    /// Examples: LDA $8778,X
    /// Encoding: [OPCODE] [DATA_LO] [DATA_HI]
    /// Syntax: $ABCD,X
    /// </summary>
    AbsoluteX,

    /// <summary>
    /// Absolute indexed by Y, two byte address.
    /// Examples: LDA $8778,Y
    /// Encoding: [OPCODE] [DATA_LO] [DATA_HI]
    /// Syntax: $ABCD,Y
    /// </summary>
    AbsoluteY,

    /// <summary>
    /// Signed relative branching.
    /// Examples: BNE $FD
    /// Encoding: [OPCODE] [OFFSET]
    /// Syntax: Address
    /// </summary>
    Relative,


    /// <summary>
    /// Each position here is also a bit index in AddressingModeFlags, so inserting or reordering
    /// members moves every flag after it.
    /// </summary>
    ZeroPageRelative,
    IndirectX,
    IndirectY,
    Indirect,
    IndirectAbsoluteX,
    ZeroPageIndirect,

    /// <summary>
    /// The 65816 modes follow the 65C02 ones; with BlockMove at 23 and Accumulator at 24, members
    /// stay below 32 so the flag shift fits a uint.
    /// </summary>
    AbsoluteLong,
    AbsoluteLongX,
    DirectPageIndirectLong,
    DirectPageIndirectLongY,

    StackRelative,
    StackRelativeIndirectY,
    RelativeLong,
    BlockMove,

    /// <summary>
    /// A – use accumulator as destination (ASL A)
    /// Examples: ASL A
    /// Encoding: [OPCODE]
    /// Syntax: (A)
    /// </summary>
    Accumulator,

    /// <summary>
    /// Addressing mode not yet determined.
    /// </summary>
    Unknown = 0xFF
}
