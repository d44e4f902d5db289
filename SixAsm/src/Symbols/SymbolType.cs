using System;

namespace SixAsm.Symbols;

/// <summary>
/// Type classification of a symbol.
/// </summary>
public enum SymbolType
{
    /// <summary>Code or data label (address association).</summary>
    Label,

    /// <summary>Constant definition (EQU directive, immutable).</summary>
    Constant,

    /// <summary>Variable (mutable, can be redefined).</summary>
    Variable,

    /// <summary>Macro name.</summary>
    Macro,

    /// <summary>String symbol.</summary>
    String,

    /// <summary>Expression symbol.</summary>
    Expression,

    /// <summary>Platform-provided constant.</summary>
    PlatformConstant,

    /// <summary>Named scope (zone, subroutine or struct namespace).</summary>
    Scope
}
