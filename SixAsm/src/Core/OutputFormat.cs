namespace SixAsm.Core;

/// <summary>
/// Output format for assembled machine code.
/// </summary>
public enum OutputFormat
{
    /// <summary>
    /// Raw binary: sequential bytes as assembled.
    /// </summary>
    Binary,

    /// <summary>
    /// Intel HEX: ASCII format with checksums (Intel 8080 standard).
    /// </summary>
    IntelHex,

    /// <summary>
    /// Motorola S-Record: structured ASCII format for Motorola processors.
    /// </summary>
    SRecord,

    /// <summary>
    /// Atari 2600 Cartridge: raw binary format for Atari 2600/7800.
    /// </summary>
    AtariCartridge,

    /// <summary>
    /// C64 PRG: Commodore 64 PRG format with 2-byte load address header, runnable with BASIC.
    /// </summary>
    C64Prg,

    /// <summary>
    /// D64 Disk Image: Commodore 64 1541 disk image with PRG file.
    /// </summary>
    D64,
    
    /// <summary>
    /// CRT Cartridge: CRT Format used for CBM Cartridges.
    /// </summary>
    Crt
}
