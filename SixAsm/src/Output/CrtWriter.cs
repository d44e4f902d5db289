using System;
using System.IO;

namespace SixAsm.Output
{
    /// <summary>
    /// Writes Commodore 64 cartridge (.crt) format output.
    /// Contains a header and one or two chip packets (ROML/ROMH).
    ///
    /// Data up to 8K is written as a single chip packet loaded at the start
    /// address. Larger data is padded to 16K and split into a packet at $8000
    /// and a packet at $A000.
    /// </summary>
    public sealed class CrtWriter : IOutputWriter
    {
        /// <summary>
        /// Shared instance; the writer holds no state, so one instance serves every call.
        /// </summary>
        public static readonly CrtWriter Instance = new CrtWriter();
        private const string Signature = "C64 CARTRIDGE   ";

        /// <summary>
        /// Data longer than 16K is silently truncated to 16K by the copy below; shorter data is
        /// zero-padded up to the chip size.
        /// </summary>
        public void Write(string outputPath, byte[] data, int startAddress)
        {
            using var fs = File.Create(outputPath);

            // Determine chip size based on data
            int chipSize = data.Length <= 8192 ? 8192 : 16384;

            // Pad data to chip size
            var paddedData = new byte[chipSize];
            // Copies at most chipSize bytes, so a 9000-byte input yields 16384 bytes with the last
            // 7384 zero.
            Array.Copy(data, 0, paddedData, 0, Math.Min(data.Length, chipSize));

            // Write header (64 bytes)
            var header = new byte[64];

            // Signature
            System.Text.Encoding.ASCII.GetBytes(Signature, 0, 16, header, 0);

            // Offset to first chip = 64 (header size)
            header[16] = 0x00;
            header[17] = 0x00;
            header[18] = 0x00;
            // Header fields in this format are big-endian, so the 64-byte header length goes in
            // the lowest-addressed byte last.
            header[19] = 0x40; // 64

            // Version 1.0
            header[20] = 0x01;
            // Bytes 20-21 hold the format version as major, minor.
            header[21] = 0x00;

            // Hardware type: generic
            header[22] = 0x00;
            header[23] = 0x00;

            // EXROM / GAME lines
            header[24] = 0x00;
            // EXROM is always 0 here; GAME is 1 for a single 8K chip and 0 when both ROML and ROMH
            // are present.
            header[25] = (byte)(chipSize <= 8192 ? 1 : 0); // Single chip if <= 8K

            // Custom name (32 bytes at offset 32)
            string name = Path.GetFileNameWithoutExtension(outputPath);
            // The name is cut to 31 characters so the 32-byte field always ends with at least one
            // zero byte from the fresh header array.
            var nameBytes = System.Text.Encoding.ASCII.GetBytes(
                name.Length > 31 ? name.Substring(0, 31) : name);
            Array.Copy(nameBytes, 0, header, 32, nameBytes.Length);

            // The header must precede the chip packets, since the offset field above says the
            // first packet starts at byte 64.
            fs.Write(header);

            // Write chip packets
            if (chipSize <= 8192)
            {
                // Single 8K chip - ROML only
                WriteChipPacket(fs, 0, startAddress, paddedData, 0, chipSize);
            }
            else
            {
                // 16K chip - split between ROML and ROMH
                WriteChipPacket(fs, 0, 0x8000, paddedData, 0, 8192);     // ROML at $8000
                // The second half of the padded buffer, bytes 8192-16383, becomes the $A000 chip.
                WriteChipPacket(fs, 0, 0xA000, paddedData, 8192, 8192);  // ROMH at $A000
            }
        }

        /// <summary>
        /// Writes one 16-byte CHIP header followed by chipSize bytes from source; all multi-byte
        /// fields are big-endian.
        /// </summary>
        private static void WriteChipPacket(FileStream fs, int bank, int loadAddress,
            byte[] source, int sourceOffset, int chipSize)
        {
            var packetHeader = new byte[16];

            // Signature
            System.Text.Encoding.ASCII.GetBytes("CHIP", 0, 4, packetHeader, 0);

            // Packet length (16 header + ROM image)
            int packetLength = 16 + chipSize;
            // Total length counts the header, so an 8K chip gives 16 + 8192 = 8208 = $00002010.
            packetHeader[4] = (byte)((packetLength >> 24) & 0xFF);
            packetHeader[5] = (byte)((packetLength >> 16) & 0xFF);
            packetHeader[6] = (byte)((packetLength >> 8) & 0xFF);
            packetHeader[7] = (byte)(packetLength & 0xFF);

            // Chip type (0 = ROM)
            packetHeader[8] = 0x00;
            packetHeader[9] = 0x00;

            // Bank
            packetHeader[10] = (byte)((bank >> 8) & 0xFF);
            packetHeader[11] = (byte)(bank & 0xFF);

            // Load address
            packetHeader[12] = (byte)((loadAddress >> 8) & 0xFF);
            packetHeader[13] = (byte)(loadAddress & 0xFF);

            // Image size
            packetHeader[14] = (byte)((chipSize >> 8) & 0xFF);
            // chipSize is at most 8192 here, so it fits the 16-bit size field.
            packetHeader[15] = (byte)(chipSize & 0xFF);

            fs.Write(packetHeader);
            fs.Write(source, sourceOffset, chipSize);
        }
    }
}
