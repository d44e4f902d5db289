namespace SixAsm.Symbols;

/// <summary>
/// Sort modes for the symbol table output.
/// </summary>
public enum SymbolSortMode
{
    /// <summary>
    /// Address orders symbols by value, and Definition keeps source order.
    /// </summary>
    Alphabetical,
    Address,
    Definition
}
