/*
 * Maps each AddressingMode value to one bit, so the set of modes an instruction accepts fits in
 * one uint mask that can be tested with bitwise AND. Each bit position equals the AddressingMode
 * ordinal, so reordering that enum changes every flag value.
 */
using System;

namespace SixAsm.Instructions;

[Flags]
public enum AddressingModeFlags : uint
{
    /// <summary>
    /// The empty set, meaning no addressing mode is allowed.
    /// </summary>
    None = 0,

    // 6502
    Implied = 1u << (int)AddressingMode.Implied,
    Immediate8 = 1u << (int)AddressingMode.Immediate8,
    Immediate16 = 1u << (int)AddressingMode.Immediate16,
    ZeroPage = 1u << (int)AddressingMode.ZeroPage,
    ZeroPageX = 1u << (int)AddressingMode.ZeroPageX,
    ZeroPageY = 1u << (int)AddressingMode.ZeroPageY,
    Absolute = 1u << (int)AddressingMode.Absolute,
    AbsoluteX = 1u << (int)AddressingMode.AbsoluteX,
    AbsoluteY = 1u << (int)AddressingMode.AbsoluteY,
    Relative = 1u << (int)AddressingMode.Relative,
    ZeroPageRelative = 1u << (int)AddressingMode.ZeroPageRelative,
    IndirectX = 1u << (int)AddressingMode.IndirectX,
    IndirectY = 1u << (int)AddressingMode.IndirectY,
    Indirect = 1u << (int)AddressingMode.Indirect,
    IndirectAbsoluteX = 1u << (int)AddressingMode.IndirectAbsoluteX,

    // 65C02 Extensions
    ZeroPageIndirect = 1u << (int)AddressingMode.ZeroPageIndirect,

    // 65816 Extensions
    AbsoluteLong = 1u << (int)AddressingMode.AbsoluteLong,
    AbsoluteLongX = 1u << (int)AddressingMode.AbsoluteLongX,
    DirectPageIndirectLong = 1u << (int)AddressingMode.DirectPageIndirectLong,
    DirectPageIndirectLongY = 1u << (int)AddressingMode.DirectPageIndirectLongY,
    StackRelative = 1u << (int)AddressingMode.StackRelative,
    StackRelativeIndirectY = 1u << (int)AddressingMode.StackRelativeIndirectY,
    RelativeLong = 1u << (int)AddressingMode.RelativeLong,
    /// <summary>
    /// BlockMove is ordinal 23 and Accumulator is 24, so bit 24 is the highest bit in use. A uint
    /// shift count is masked to 5 bits, so an ordinal past 31 would wrap onto a lower bit.
    /// </summary>
    BlockMove = 1u << (int)AddressingMode.BlockMove,

    // Other Modes
    Accumulator = 1u << (int)AddressingMode.Accumulator,
    /// <summary>
    /// Sets bits 3, 4, 6, 7, 8, 11 and 12, giving 0x19D8; ZeroPageY is left out.
    /// </summary>
    Standard6502 =
        ZeroPage |
        ZeroPageX |
        Absolute |
        AbsoluteX |
        AbsoluteY |
        IndirectX |
        IndirectY,

    /// <summary>
    /// Adds Immediate8 (bit 1, 0x2) to give 0x19DA.
    /// </summary>
    StandardWithImmediate = Standard6502 | Immediate8
}
