namespace SixAsm.Core;

/// <summary>
/// Represents a memory range or segment.
/// </summary>
public sealed class MemoryRange
{
	public int StartAddress { get; init; }
	public int EndAddress { get; init; }
	/// <summary>
	/// The size is the end minus the start, so EndAddress is exclusive. For example, start $0800
	/// and end $0810 give 16 bytes.
	/// </summary>
	public int Size => EndAddress - StartAddress;
}

/// <summary>
/// Represents a listing line for an assembled statement.
/// </summary>
public sealed class ListingEntry
{
	public int LineNumber { get; init; }
	public int Address { get; init; }
	public byte[] Bytes { get; init; } = [];
	public string? FileName { get; init; }
	public string SourceText { get; init; } = "";
	/// <summary>
	/// This is the only settable member, so cycle counts can be filled in after the entry is
	/// created.
	/// </summary>
	public int? Cycles { get; set; }
}

/// <summary>
/// Represents VICE monitor debug commands generated for source-level debugging.
/// </summary>
public sealed class ViceDebugCommand
{
	private readonly int _address;
	public string Command { get; init; } = "";
	/// <summary>
	/// The value can only be written. It is stored, but no member of this class reads it back.
	/// </summary>
	public int Address { init => _address = value; }
	public string? Comment { get; init; }
}

/// <summary>
/// Overall result of an assembly operation.
/// </summary>
public sealed class AssemblyResult
{
	public bool Success { get; init; }
	public IReadOnlyList<AssemblerError> Errors { get; init; } = [];
	public IReadOnlyList<AssemblerError> Warnings { get; init; } = [];
	public int StartAddress { get; init; }
	public int EndAddress { get; init; }
	public byte[] Output { get; init; } = [];
	public SixAsm.Symbols.SymbolTable? Symbols { get; init; }
	public IReadOnlyList<MemoryRange> MemoryRanges { get; init; } = [];
	public IReadOnlyList<ListingEntry> Listing { get; init; } = [];
	public IReadOnlyList<ViceDebugCommand> ViceCommands { get; init; } = [];
	public int PassCount { get; init; }
}
