namespace SixAsm.Core;

/// <summary>
/// Tracks start/end addresses and program counter state for an output segment.
/// </summary>
internal sealed class Segment
{
	public int StartAddress { get; set; }
	/// <summary>
	/// The end is exclusive and follows the data. For example, start $C000 with 3 bytes gives
	/// $C003.
	/// </summary>
	public int EndAddress => StartAddress + Data.Count;
	public List<byte> Data { get; } = [];
}
