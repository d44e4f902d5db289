using System;

namespace SixAsm.Symbols;

/// <summary>
/// Flags indicating symbol properties and attributes.
/// Can be combined using bitwise OR.
/// </summary>
[Flags]
public enum SymbolFlags
{
    /// <summary>No special attributes.</summary>
    None = 0,

    /// <summary>Symbol has not been defined yet (forward reference).</summary>
    Unknown = 1,

    /// <summary>Symbol was referenced in code (used for dead code detection).</summary>
    Referenced = 2,

    /// <summary>Symbol value is a string (never numeric).</summary>
    IsString = 4,

    /// <summary>Symbol can be redefined (variables).</summary>
    Mutable = 8,

    /// <summary>Symbol is a macro definition.</summary>
    IsMacro = 16,

    /// <summary>Symbol is exported (available to other modules).</summary>
    Exported = 32,

    /// <summary>Symbol is imported from another module.</summary>
    Imported = 64,

    /// <summary>Symbol is local to its scope.</summary>
    Local = 128,

    /// <summary>Symbol is a platform-provided constant.</summary>
    Platform = 256
}
