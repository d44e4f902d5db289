using System;
using System.Collections.Generic;
using System.IO;

namespace SixAsm.Output
{
    /// <summary>
    /// Writes Commodore 64 D64 disk image format.
    /// Creates a standard 35-track image.
    /// Files are stored as PRG format with load address at start.
    /// </summary>
    public sealed class D64Writer : IOutputWriter
    {
        /// <summary>
        /// Shared, stateless instance.
        /// </summary>
        public static readonly D64Writer Instance = new D64Writer();
        private const int TrackCount = 35;

        /// <summary>
        /// Indexed directly by track number, which is why slot 0 is a placeholder.
        /// </summary>
        private static readonly int[] SectorsPerTrack =
        {
            0,  // Track 0 doesn't exist
            21, 21, 21, 21, 21, 21, 21, 21, 21, 21, 21, 21, 21, 21, 21, 21, 21, // Tracks 1-17
            19, 19, 19, 19, 19, 19, 19, // Tracks 18-24
            18, 18, 18, 18, 18, 18, // Tracks 25-30
            17, 17, 17, 17, 17 // Tracks 31-35
        };
        /// <summary>
        /// Sum of the table above: 17*21 + 7*19 + 6*18 + 5*17 = 683 sectors of 256 bytes, 174848
        /// bytes in all.
        /// </summary>
        private const int TotalSectors = 683;

        /// <summary>
        /// Writes a fresh image holding exactly one PRG file named after the output file,
        /// upper-cased.
        /// </summary>
        public void Write(string outputPath, byte[] data, int startAddress)
        {
            var d64 = new byte[TotalSectors * 256];

            // Prepend PRG load address
            var prgData = new byte[data.Length + 2];
            // The load address goes first, low byte then high byte, as in a raw program file.
            prgData[0] = (byte)(startAddress & 0xFF);
            prgData[1] = (byte)((startAddress >> 8) & 0xFF);
            Array.Copy(data, 0, prgData, 2, data.Length);

            // Initialize BAM
            InitializeBAM(d64, Path.GetFileNameWithoutExtension(outputPath).ToUpper());

            // Write file data
            var (firstTrack, firstSector) = WriteFileData(d64, prgData);

            // Write directory entry
            WriteDirectoryEntry(d64, Path.GetFileNameWithoutExtension(outputPath).ToUpper(),
                firstTrack, firstSector, (prgData.Length + 253) / 254);

            // The BAM must be set up before WriteFileData, which clears bits in it as sectors are
            // allocated.
            File.WriteAllBytes(outputPath, d64);
        }

        /// <summary>
        /// Fills Track 18, Sector 0 with the link to the directory, per-track free counts and
        /// bitmaps, disk name and ID.
        /// </summary>
        private static void InitializeBAM(byte[] d64, string diskName)
        {
            // BAM is at Track 18, Sector 0
            int bamOffset = GetOffset(18, 0);

            // Track 18 link to directory sector 1
            d64[bamOffset] = 18;
            d64[bamOffset + 1] = 1;

            // DOS version
            d64[bamOffset + 2] = 0x41; // 'A'

            // BAM entries for each track (4 bytes per track)
            for (int track = 1; track <= TrackCount; track++)
            {
                // Each track owns 4 bytes: a free count, then a 3-byte bitmap; track 1 starts at
                // BAM offset 4.
                int offset = bamOffset + 4 + (track - 1) * 4;
                int sectorsInTrack = SectorsPerTrack[track];

                // Sectors 0 and 1 of track 18 hold the BAM and the first directory sector, so they
                // are marked used.
                if (track == 18)
                {
                    // Track 18 has BAM + directory reserved
                    d64[offset] = (byte)(sectorsInTrack - 2);
                    SetBAMBits(d64, offset + 1, sectorsInTrack, true);
                    // Clearing bits 0 and 1 marks those two sectors as used; the count above
                    // already excludes them.
                    d64[offset + 1] &= 0xFC; // Clear sectors 0 and 1 (reserved)
                }
                else
                {
                    d64[offset] = (byte)sectorsInTrack;
                    SetBAMBits(d64, offset + 1, sectorsInTrack, true);
                }
            }

            // Disk name
            var nameBytes = new byte[16];
            // $A0 is the padding byte for names in this format.
            Array.Fill(nameBytes, (byte)0xA0); // Pad with spaces
            for (int i = 0; i < Math.Min(diskName.Length, 16); i++)
            {
                // Each character is cast straight to a byte, so non-ASCII characters keep only
                // their low 8 bits.
                nameBytes[i] = (byte)diskName[i];
            }
            Array.Copy(nameBytes, 0, d64, bamOffset + 0x90, 16);

            // Disk ID
            // Bytes $A2-$A3 are the disk ID; $A5-$A6 hold the DOS type "2A", with $A0 padding
            // around them from $A0 to $AA.
            Array.Fill(d64, (byte)0xA0, bamOffset + 0xA0, 11);
            d64[bamOffset + 0xA2] = 0x30; // '0'
            d64[bamOffset + 0xA3] = 0x30; // '0'
            d64[bamOffset + 0xA5] = 0x32; // '2'
            d64[bamOffset + 0xA6] = 0x41; // 'A'

            // Directory sector chain (Track 18, Sector 1)
            int dirOffset = GetOffset(18, 1);
            d64[dirOffset] = 0x00;      // No next directory sector
            // A zero track link with $FF as the second byte ends the directory chain at this
            // sector.
            d64[dirOffset + 1] = 0xFF;  // Last directory sector
        }

        /// <summary>
        /// Zeroes all three bitmap bytes, then sets one bit per existing sector when free; bit n of
        /// byte n/8 is sector n.
        /// </summary>
        private static void SetBAMBits(byte[] d64, int offset, int sectorsInTrack, bool free)
        {
            // Clear all bits first
            d64[offset] = 0;
            d64[offset + 1] = 0;
            d64[offset + 2] = 0;

            if (free)
            {
                for (int sector = 0; sector < sectorsInTrack; sector++)
                {
                    int byteIndex = sector / 8;
                    int bitIndex = sector % 8;
                    d64[offset + byteIndex] |= (byte)(1 << bitIndex);
                }
            }
        }

        /// <summary>
        /// Allocates sectors in track order from track 1, skipping track 18, and links them in a
        /// chain of 254 data bytes each.
        /// </summary>
        private static (int track, int sector) WriteFileData(byte[] d64, byte[] data)
        {
            var sectors = new List<(int track, int sector)>();
            int remaining = data.Length;
            int sectorIndex = 0;
            int currentTrack = 1;

            // Allocate sectors
            while (remaining > 0)
            {
                // Track 18 is reserved for the BAM and directory, so allocation jumps from 17
                // straight to 19.
                if (currentTrack == 18)
                {
                    // Skip directory track
                    currentTrack = 19;
                    sectorIndex = 0;
                }

                // Allocation stops when the disk is full, so data beyond the available sectors is
                // dropped.
                if (currentTrack > TrackCount) break;

                sectors.Add((currentTrack, sectorIndex));
                AllocateInBAM(d64, currentTrack, sectorIndex);

                // Two bytes of every sector are the link, leaving 254 for data; a 300-byte file
                // needs two sectors.
                remaining -= 254;
                sectorIndex++;

                if (sectorIndex >= SectorsPerTrack[currentTrack])
                {
                    sectorIndex = 0;
                    currentTrack++;
                }
            }

            // Write data
            int dataOffset = 0;
            for (int i = 0; i < sectors.Count; i++)
            {
                var (track, sector) = sectors[i];
                int offset = GetOffset(track, sector);
                int bytesToWrite = Math.Min(254, data.Length - dataOffset);

                // Link to next sector
                if (i < sectors.Count - 1)
                {
                    var (nextTrack, nextSector) = sectors[i + 1];
                    d64[offset] = (byte)nextTrack;
                    d64[offset + 1] = (byte)nextSector;
                }
                else
                {
                    d64[offset] = 0x00; // Last sector
                    // The last sector's second byte is the index of its final used byte, i.e. 2 +
                    // bytesToWrite - 1.
                    d64[offset + 1] = (byte)(bytesToWrite + 1); // Used bytes in last sector
                }

                Array.Copy(data, dataOffset, d64, offset + 2, bytesToWrite);
                dataOffset += bytesToWrite;
            }

            // With an empty list (no data) the directory entry points at track 0, sector 0.
            return sectors.Count > 0 ? sectors[0] : (0, 0);
        }

        private static void AllocateInBAM(byte[] d64, int track, int sector)
        {
            int bamOffset = GetOffset(18, 0);
            // Same 4-byte-per-track layout as InitializeBAM.
            int trackEntry = bamOffset + 4 + (track - 1) * 4;

            // Decrement free sector count
            if (d64[trackEntry] > 0)
                d64[trackEntry]--;

            // Clear the bit
            int byteIndex = sector / 8;
            int bitIndex = sector % 8;
            // A cleared bit means the sector is in use.
            d64[trackEntry + 1 + byteIndex] &= (byte)~(1 << bitIndex);
        }

        /// <summary>
        /// Fills only the first entry slot of the first directory sector.
        /// </summary>
        private static void WriteDirectoryEntry(byte[] d64, string filename,
            int track, int sector, int sizeInSectors)
        {
            int dirOffset = GetOffset(18, 1);

            // Entry type: PRG file
            d64[dirOffset + 2] = 0x82;

            // First track and sector
            d64[dirOffset + 3] = (byte)track;
            d64[dirOffset + 4] = (byte)sector;

            // Filename (16 chars, padded with $A0)
            for (int i = 0; i < 16; i++)
                d64[dirOffset + 5 + i] = 0xA0;
            for (int i = 0; i < Math.Min(filename.Length, 16); i++)
                d64[dirOffset + 5 + i] = (byte)filename[i];

            // Sector count
            d64[dirOffset + 30] = (byte)(sizeInSectors & 0xFF);
            // Block count is stored low byte first.
            d64[dirOffset + 31] = (byte)((sizeInSectors >> 8) & 0xFF);
        }

        /// <summary>
        /// Tracks are laid out back to back, so the offset is the sectors of all earlier tracks
        /// plus the sector index, times 256.
        /// </summary>
        private static int GetOffset(int track, int sector)
        {
            int offset = 0;
            for (int t = 1; t < track; t++)
            {
                offset += SectorsPerTrack[t] * 256;
            }
            offset += sector * 256;
            return offset;
        }
    }
}
