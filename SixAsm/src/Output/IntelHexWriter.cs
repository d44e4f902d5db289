using System.IO;
using System.Text;

namespace SixAsm.Output
{
    /// <summary>
    /// Writes Intel HEX format output.
    /// Supports 16-bit and 32-bit addressing with extended linear address records.
    /// </summary>
    public sealed class IntelHexWriter : IOutputWriter
    {
        /// <summary>
        /// Shared, stateless instance.
        /// </summary>
        public static readonly IntelHexWriter Instance = new IntelHexWriter();

        /// <summary>
        /// Emits records of at most 16 bytes, each tagged with the low 16 bits of its address, then
        /// the end-of-file record.
        /// </summary>
        public void Write(string outputPath, byte[] data, int startAddress)
        {
            using var sw = new StreamWriter(outputPath, false, Encoding.ASCII);

            // Write extended address if needed
            if (startAddress > 0xFFFF)
            {
                // A type 04 record sets the upper 16 address bits for the records that follow.
                WriteExtendedAddress(sw, (startAddress >> 16) & 0xFFFF);
            }

            int offset = 0;
            int address = startAddress;

            while (offset < data.Length)
            {
                // Check if we need new extended address
                int highWord = (address >> 16) & 0xFFFF;
                // This compares the high word of the current address with that of the byte just
                // before it.
                int previousHighWord = ((startAddress + offset - 1) >> 16) & 0xFFFF;

                // A new type 04 record is written only when a record starts in a new 64K segment.
                if (offset > 0 && highWord != previousHighWord)
                {
                    WriteExtendedAddress(sw, highWord);
                }

                // Calculate bytes for this record (max 16 bytes); a record ends at a 64K boundary, so
                // the bytes after it start a new record in the next segment.
                int bytesInRecord = System.Math.Min(System.Math.Min(16, data.Length - offset), 0x10000 - (address & 0xFFFF));
                // Only the low 16 bits fit in a data record; the high word comes from the last
                // type 04 record.
                WriteDataRecord(sw, address & 0xFFFF, data, offset, bytesInRecord);

                offset += bytesInRecord;
                address += bytesInRecord;
            }

            // Write end-of-file record
            sw.WriteLine(":00000001FF");
        }

        /// <summary>
        /// Checksum is the two's complement of the sum of count, address bytes, record type and
        /// data, so all bytes sum to 0 mod 256.
        /// </summary>
        private static void WriteDataRecord(StreamWriter sw, int address, byte[] data, int offset, int length)
        {
            int checksum = length + (address >> 8) + (address & 0xFF);
            var sb = new StringBuilder();
            sb.Append(':');
            sb.Append(length.ToString("X2"));
            sb.Append(address.ToString("X4"));
            sb.Append("00"); // Data record type

            for (int i = 0; i < length; i++)
            {
                byte b = data[offset + i];
                sb.Append(b.ToString("X2"));
                checksum += b;
            }

            // Two's complement of checksum
            checksum = (~checksum + 1) & 0xFF;
            sb.Append(checksum.ToString("X2"));

            sw.WriteLine(sb.ToString());
        }

        private static void WriteExtendedAddress(StreamWriter sw, int upperWord)
        {
            // Same two's-complement checksum over count 2, type 4 and the two address bytes.
            int checksum = 0x02 + 0x04 + ((upperWord >> 8) & 0xFF) + (upperWord & 0xFF);
            checksum = (~checksum + 1) & 0xFF;
            sw.WriteLine($":02000004{upperWord:X4}{checksum:X2}");
        }
    }
}
