using System;
using System.Collections.Generic;

namespace SixAsm.Platforms;

/// <summary>Defines a target platform with memory map, constants, and system variables.</summary>
public interface IPlatform
{
    /// <summary>Default program origin for this platform (e.g. $0801 for C64).</summary>
    int DefaultOrigin { get; }

    /// <summary>Predefined symbols/constants specific to the platform.</summary>
    IReadOnlyDictionary<string, int> Constants { get; }
}

/// <summary>
/// Static registry for looking up platforms by name.
/// </summary>
public static class PlatformRegistry
{
    /// <summary>
    /// Names are matched case-insensitively, and both keys return the same shared instance.
    /// </summary>
    private static readonly Dictionary<string, Func<IPlatform>> _platforms = new(StringComparer.OrdinalIgnoreCase)
    {
        ["c64"] = () => C64Platform.Instance,
        ["commodore64"] = () => C64Platform.Instance,
    };

    /// <summary>Look up a platform by name. Returns null if not registered.</summary>
    public static IPlatform? Get(string name)
    {
        // An unknown name returns null. A null name throws ArgumentNullException from the
        // dictionary.
        return _platforms.TryGetValue(name, out var factory) ? factory() : null;
    }
}

/// <summary>Memory region descriptor for mapping RAM/ROM/IO areas.</summary>
public sealed class MemoryRegion
{
    private readonly string _name = "";
    private readonly int _startAddress;
    private readonly int _endAddress;
    private readonly MemoryType _type;
    private readonly string _description = "";

    public string Name { init => _name = value; }
    public int StartAddress { init => _startAddress = value; }
    public int EndAddress { init => _endAddress = value; }
    public MemoryType Type { init => _type = value; }
    public string Description { init => _description = value; }
}

/// <summary>Base class for platform implementations.</summary>
public abstract class PlatformBase : IPlatform
{
    /// <summary>Default program origin. Subclasses should override if their platform has a different default.</summary>
    public virtual int DefaultOrigin => 0x0800;

    /// <summary>
    /// Constants are matched case-insensitively, so "chrout" finds CHROUT, unlike the ordinal
    /// SymbolTable.
    /// </summary>
    private readonly Dictionary<string, int> _constants = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<MemoryRegion> _memoryMap = [];

    public IReadOnlyDictionary<string, int> Constants => _constants;

    /// <summary>
    /// The indexer replaces an existing entry instead of throwing on a duplicate name.
    /// </summary>
    protected void AddConstant(string name, int value) => _constants[name] = value;
    protected void AddMemoryRegion(MemoryRegion region) => _memoryMap.Add(region);
}
