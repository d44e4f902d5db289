using System.Collections.Generic;

namespace SixAsm.Platforms;

/// <summary>
/// Interface for implementing platform-specific configurations.
/// Platforms provide constants and initialization behavior for specific hardware
/// (Atari 2600, C64, NES, etc.).
/// </summary>
public interface IPlatform
{
    /// <summary>
    /// Dictionary of named platform constants.
    /// Keys are constant names (case-insensitive), values are integer values.
    /// </summary>
    IReadOnlyDictionary<string, int> Constants { get; }

    /// <summary>
    /// Default PC origin for this platform if not specified in source.
    /// </summary>
    int DefaultOrigin { get; }
}
