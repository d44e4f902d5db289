namespace SixAsm.Instructions
{
    /// <summary>
    /// Extension methods for addressing mode operations.
    /// </summary>
    public static class AddressingModeExtensions
    {
        /// <summary>
        /// Gets the operand size (in bytes) for the addressing mode.
        /// </summary>
        public static int GetOperandSize(this AddressingMode mode) => mode switch
        {
            AddressingMode.Implied => 0,
            AddressingMode.Accumulator => 0,
            AddressingMode.Immediate8 => 1,
            AddressingMode.Immediate16 => 2,
            AddressingMode.ZeroPage => 1,
            AddressingMode.ZeroPageX => 1,
            AddressingMode.ZeroPageY => 1,
            AddressingMode.Absolute => 2,
            AddressingMode.AbsoluteX => 2,
            AddressingMode.AbsoluteY => 2,
            AddressingMode.Indirect => 2,
            AddressingMode.IndirectX => 1,
            AddressingMode.IndirectY => 1,
            AddressingMode.Relative => 1,
            AddressingMode.IndirectAbsoluteX => 2,
            AddressingMode.ZeroPageIndirect => 1,
            AddressingMode.ZeroPageRelative => 2,
            AddressingMode.StackRelative => 1,
            AddressingMode.RelativeLong => 2,
            AddressingMode.BlockMove => 2,
            AddressingMode.DirectPageIndirectLong => 1,
            AddressingMode.DirectPageIndirectLongY => 1,
            AddressingMode.StackRelativeIndirectY => 1,
            AddressingMode.AbsoluteLong => 3,
            AddressingMode.AbsoluteLongX => 3,
            _ => 0
        };

        /// <summary>
        /// Converts an addressing mode to its corresponding flag.
        /// </summary>
        public static AddressingModeFlags ToFlag(this AddressingMode mode) =>
            mode == AddressingMode.Unknown
                ? AddressingModeFlags.None
                : (AddressingModeFlags)(1 << (int)mode);

        /// <summary>
        /// Checks if the flag set includes the given addressing mode.
        /// </summary>
        public static bool Supports(this AddressingModeFlags flags, AddressingMode mode)
            => (flags & mode.ToFlag()) != 0;
    }
}
