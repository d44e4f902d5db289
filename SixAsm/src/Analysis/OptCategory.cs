namespace SixAsm.Analysis;

/// <summary>
/// The category ID of a node in the optimization tree hierarchy.
/// </summary>
public enum OptCategory
{
    /// <summary>
    /// The root node containing every illegal opcode by address and line number.
    /// </summary>
    IllegalOpcode,

    /// <summary>
    /// The root node containing a map of every redundant memory read access indexed by the
    /// line number (and optionally the processor status flags involved)
    /// </summary>
    RedundantLoad,

    /// <summary>
    /// The root node containing a map of every redundant memory write access map indexed by the
    /// line number (and optionally the processor status flags involved).
    /// </summary>
    RedundantStore,

    /// <summary>
    /// The root node containing a map of every redundant register to register transfer map indexed
    /// by the line number (and optionally with the processor status flags involved).
    /// </summary>
    RedundantTransfer
}
