namespace SixAsm.Output;

/// <summary>
/// Interface for writing assembled code and data in various formats.
/// Implementations handle different output formats (binary, hex, cartridge, etc.).
/// </summary>
public interface IOutputWriter
{
    /// <summary>
    /// Writes code and data to output file in the format's native representation.
    /// </summary>
    /// <param name="outputPath">Path to the output file.</param>
    /// <param name="codeBuffer">The assembled code and data bytes.</param>
    /// <param name="loadAddress">The address where code begins</param>
    /// <exception cref="System.IO.IOException">Thrown if file cannot be written.</exception>
    void Write(string outputPath, byte[] codeBuffer, int loadAddress);
}
