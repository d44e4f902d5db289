/*
 * Maps an output format to the shared singleton writer that produces it; any format value not
 * listed falls back to the raw binary writer with its two-byte load-address header.
 */
using SixAsm.Core;

namespace SixAsm.Output
{
    /// <summary>
    /// Factory for creating output writer instances based on format.
    /// </summary>
    public static class OutputWriterFactory
    {
        public static IOutputWriter Create(OutputFormat format) => format switch
        {
            OutputFormat.Binary => BinaryWriter.Instance,
            OutputFormat.IntelHex => IntelHexWriter.Instance,
            OutputFormat.SRecord => SRecordWriter.Instance,
            OutputFormat.D64 => D64Writer.Instance,
            OutputFormat.Crt => CrtWriter.Instance,
            _ => BinaryWriter.Instance
        };
    }
}
