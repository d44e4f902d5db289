/*
 * Serialises a byte image as Motorola S-records: an S0 header carrying a fixed name, data records
 * of up to 16 bytes each, and a terminator holding the start address. One decision made before the
 * loop picks 16-bit S1/S9 or 24-bit S2/S8 records for the whole file, so every data record and the
 * terminator share one address width. Each record's checksum is the ones' complement of the low
 * byte of the sum of its count, address and data bytes.
 */
using System.IO;
using System.Text;

namespace SixAsm.Output
{
    /// <summary>
    /// Writes Motorola S-Record format output.
    /// Uses S1 (16-bit) or S2 (24-bit) data records, terminated by S9 or S8.
    /// </summary>
    public sealed class SRecordWriter : IOutputWriter
    {
        public static readonly SRecordWriter Instance = new SRecordWriter();

        public void Write(string outputPath, byte[] data, int startAddress)
        {
            using var sw = new StreamWriter(outputPath, false, Encoding.ASCII);

            // S0 header record (contains program name)
            WriteHeaderRecord(sw);

            int offset = 0;
            int address = startAddress;
            // The test uses the address of the last byte, so an image starting at $FFF0 with 32
            // bytes ends at $1000F and switches every record to S2, while 16 bytes ending at $FFFF
            // stays S1.
            bool use24Bit = startAddress + data.Length - 1 > 0xFFFF;

            while (offset < data.Length)
            {
                // Records hold at most 16 data bytes and the final one takes whatever remains, so
                // 40 bytes give records of 16, 16 and 8.
                int bytesInRecord = System.Math.Min(16, data.Length - offset);

                if (use24Bit)
                {
                    WriteS2Record(sw, address, data, offset, bytesInRecord);
                }
                else
                {
                    WriteS1Record(sw, address, data, offset, bytesInRecord);
                }

                offset += bytesInRecord;
                address += bytesInRecord;
            }

            // Terminating record
            if (use24Bit)
            {
                WriteS8Record(sw, startAddress);
            }
            else
            {
                WriteS9Record(sw, startAddress);
            }
        }

        private static void WriteHeaderRecord(StreamWriter sw)
        {
            var sb = new StringBuilder();
            string name = "6ASM";
            // The count byte covers the two address bytes, each data byte and the checksum, so the
            // four-character name gives 7.
            int byteCount = 3 + name.Length; // address (2) + data + checksum
            int checksum = byteCount;

            sb.Append($"S0{byteCount:X2}");
            sb.Append("0000");
            foreach (char c in name)
            {
                sb.Append($"{(byte)c:X2}");
                checksum += c;
            }
            checksum = ~checksum & 0xFF;
            sb.Append($"{checksum:X2}");
            sw.WriteLine(sb.ToString());
        }

        private static void WriteS1Record(StreamWriter sw, int address, byte[] data, int offset, int length)
        {
            int byteCount = length + 3;
            // For a 2-byte record at $C000 the sum starts at 5 + $C0 + $00, the data bytes are
            // added, and only the low byte of the complement is kept.
            int checksum = byteCount + (address >> 8) + (address & 0xFF);

            var sb = new StringBuilder();
            sb.Append($"S1{byteCount:X2}");
            sb.Append($"{address:X4}");

            for (int i = 0; i < length; i++)
            {
                byte b = data[offset + i];
                sb.Append($"{b:X2}");
                checksum += b;
            }

            checksum = ~checksum & 0xFF;
            sb.Append($"{checksum:X2}");
            sw.WriteLine(sb.ToString());
        }

        private static void WriteS2Record(StreamWriter sw, int address, byte[] data, int offset, int length)
        {
            int byteCount = length + 4;
            // Here address >> 8 still carries the top byte, so $012345 >> 8 is $0123, but the
            // extra multiple of 256 drops out when the sum is masked to its low byte.
            int checksum = byteCount + (address >> 16) + (address >> 8) + (address & 0xFF);

            var sb = new StringBuilder();
            sb.Append($"S2{byteCount:X2}");
            sb.Append($"{address:X6}");

            for (int i = 0; i < length; i++)
            {
                byte b = data[offset + i];
                sb.Append($"{b:X2}");
                checksum += b;
            }

            checksum = ~checksum & 0xFF;
            sb.Append($"{checksum:X2}");
            sw.WriteLine(sb.ToString());
        }

        private static void WriteS9Record(StreamWriter sw, int startAddress)
        {
            int byteCount = 0x03;
            int checksum = byteCount + (startAddress >> 8) + (startAddress & 0xFF);
            checksum = ~checksum & 0xFF;
            sw.WriteLine($"S9{byteCount:X2}{startAddress:X4}{checksum:X2}");
        }

        private static void WriteS8Record(StreamWriter sw, int startAddress)
        {
            int byteCount = 0x04;
            int checksum = byteCount + (startAddress >> 16) + (startAddress >> 8) + (startAddress & 0xFF);
            checksum = ~checksum & 0xFF;
            sw.WriteLine($"S8{byteCount:X2}{startAddress:X6}{checksum:X2}");
        }
    }
}
