using System.IO;

namespace SixAsm.Output
{
    /// <summary>
    /// Writes raw binary output (.prg format with 2-byte load address header).
    /// </summary>
    public sealed class BinaryWriter : IOutputWriter
    {
        /// <summary>
        /// Shared, stateless instance.
        /// </summary>
        public static readonly BinaryWriter Instance = new BinaryWriter();

        /// <summary>
        /// Output is the 16-bit load address, little-endian, followed by the data unchanged; only
        /// the low 16 bits of startAddress are written.
        /// </summary>
        public void Write(string outputPath, byte[] data, int startAddress)
        {
            using var fs = File.Create(outputPath);
            // Write load address as first 2 bytes (little-endian)
            fs.WriteByte((byte)(startAddress & 0xFF));
            fs.WriteByte((byte)((startAddress >> 8) & 0xFF));
            // Write data
            fs.Write(data);
        }
    }
}
