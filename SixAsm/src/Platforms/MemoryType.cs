using System;

namespace SixAsm.Platforms;

/// <summary>
/// Describes the type of memory in an assembled output file region.
/// Used to communicate layout to output writers for proper file format generation.
/// </summary>
public enum MemoryType
{
    /// <summary>Normal RAM segment.</summary>
    RAM,

    /// <summary>Read-only ROM segment.</summary>
    ROM,

    /// <summary>Memory-mapped I/O region.</summary>
    IO,

    /// <summary>Reserved/system segment.</summary>
    Reserved,

    /// <summary>Cartridge ROM region.</summary>
    CartridgeROM,

    /// <summary>Video memory region.</summary>
    VideoRAM,

    /// <summary>Sound/audio registers.</summary>
    SoundRegisters,

    /// <summary>Zero page (first 256 bytes).</summary>
    ZeroPage
}
