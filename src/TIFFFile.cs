using System;
using System.Linq;
using System.IO;

namespace DNGShellHandler
{
    /// <summary>
    /// Parses a TIFF file
    /// </summary>
    internal class TIFFFile
    {
        /// <summary>
        /// File stream
        /// </summary>
        FileStream fs;
        /// <summary>
        /// Whether an endian reversal is required
        /// </summary>
        private bool reverseEndian;

        /// <summary>
        /// Create new instance of raw tiff parser
        /// </summary>
        /// <param name="fstrm">An open file stream</param>
        public TIFFFile(FileStream fstrm)
        {
            // The stream is not disposed here; every read moves its position, so calls must not be
            // interleaved with other users.
            this.fs = fstrm;
        }

        /// <summary>
        /// Open a DNG/TIFF file for reading
        /// </summary>
        /// <returns>Offset to first IFD</returns>
        public uint Open()
        {
            // Open must run first because it sets reverseEndian, which every multi-byte read
            // depends on.
            byte[] b = new byte[2];
            //TIFF files are either big-endian or little-endian.
            //This can be determined by reading the first two bytes of the file.
            fs.Read(b, 0, 2);
            // The header starts with II (0x49) for little-endian or MM (0x4D) for big-endian.
            if (b[0] != b[1] ||
                !((b[0] == 0x49) || (b[0] == 0x4D))) //Ensure its either BE or LE (both should be the same)
                throw new Exception("Endian type is not a supported DNG");
            bool le = b[0] == 0x49; //See if LE
            // Bytes are reversed only when file and machine order differ; an II file on a
            // little-endian machine needs none.
            this.reverseEndian = BitConverter.IsLittleEndian ^ le; //Determine if endianness matters

            //The 3rd and 4th bytes of the DNG identify it. (Always 42 for DNG)
            ushort mag = ReadUShort();
            // 42 is the TIFF magic number; any other value, including BigTIFF's 43, is rejected.
            if (mag != 0x2A)
                throw new Exception("File type is not a supported DNG");

            //The following 4-byte value indicates the first IFD
            return ReadUInt();
        }

        /// <summary>
        /// Reads a 4-byte array of values from the IFD
        /// </summary>
        /// <param name="e">IFD Entry</param>
        /// <returns>4-byte longs</returns>
        public uint[] ReadUIntArray(IFDEntry e)
        {
            //A single 4-byte value is stored inline instead of at an offset
            if (e.ValueCount == 1)
                return new uint[] { e.ValueOffset };
            // Summed as ulong so a large offset or count cannot wrap past the length check.
            if (e.ValueOffset + (ulong)e.ValueCount * 4 > (ulong)fs.Length)
                throw new EndOfStreamException("IFD value array extends past the end of the file");
            uint[] subIFDOffsets = new uint[e.ValueCount];
            fs.Seek(e.ValueOffset, SeekOrigin.Begin);
            for (int i = 0; i < e.ValueCount; i++)
            {
                subIFDOffsets[i] = ReadUInt();
            }
            return subIFDOffsets;
        }

        /// <summary>
        /// Reads raw bytes from the file
        /// </summary>
        /// <param name="offset">Offset from the start of the file</param>
        /// <param name="length">How many bytes to read</param>
        /// <returns>Byte array</returns>
        public byte[] ReadBytes(uint offset, uint length)
        {
            // Same ulong widening; an out-of-range request throws instead of returning a short
            // buffer.
            if ((ulong)offset + length > (ulong)fs.Length)
                throw new EndOfStreamException("Requested data extends past the end of the file");
            byte[] b = new byte[length];
            fs.Seek(offset, SeekOrigin.Begin);
            fs.Read(b, 0, (int)length);
            return b;
        }

        /// <summary>
        /// Read an Image File Directory entry from the file
        /// </summary>
        /// <param name="offset">Offset to the IFD based from start of file. Value is changed to hold next IFD after completion.</param>
        /// <returns>IFDEntry array with each standard tag listed as an entry.</returns>
        public IFDEntry[] ReadIFD(ref uint offset)
        {
            // 0 marks the end of an IFD chain; callers get null and must handle it.
            if (offset == 0)
                return null;
            fs.Seek(offset, SeekOrigin.Begin);
            byte[] b = new byte[4];

            //First 2 bytes are the amount of entries in the IFD
            ushort count = ReadUShort();
            // A count of 0 gives an empty array, and the next-IFD offset is still read.
            IFDEntry[] entries = new IFDEntry[count];

            for (int i = 0; i < count; i++)
            {
                IFDEntry e = new IFDEntry();
                e.TagRaw = ReadUShort();
                // The int cast is needed because Enum.IsDefined rejects a value whose type differs
                // from the enum's underlying type.
                e.TagID = Enum.IsDefined(typeof(IFDTagID), (int)(e.TagRaw))
                    ? (IFDTagID)e.TagRaw : IFDTagID.Unkown;
                e.EntryType = (IFDEntryType)ReadUShort();
                e.ValueCount = ReadUInt();
                //The 9th-12th bytes hold the value offset, or a 4-byte value if it fits inside
                fs.Read(b, 0, 4);
                e.SetValOffset(b, reverseEndian);
                entries[i] = e;
            }
            //After reading all the counts, the next 4 bytes will either hold the offset to the next IFD or 0
            offset = ReadUInt();
            return entries;
        }

        /// <summary>
        /// Read 8 bytes and convert to 64-bit integer
        /// </summary>
        /// <returns>UInt64</returns>
        private ulong ReadULong()
        {
            return BitConverter.ToUInt64(this.ReadBytesEndian(8), 0);
        }

        /// <summary>
        /// Read 4-bytes and convert to 32-bit integer
        /// </summary>
        /// <returns>UInt32</returns>
        private uint ReadUInt()
        {
            return BitConverter.ToUInt32(this.ReadBytesEndian(4), 0);
        }

        /// <summary>
        /// Read 2 bytes and convert to 16-bit integer
        /// </summary>
        /// <returns>UInt16</returns>
        private ushort ReadUShort()
        {
            return BitConverter.ToUInt16(this.ReadBytesEndian(2), 0);
        }

        /// <summary>
        /// Read a raw set of bytes and account for endianness
        /// </summary>
        /// <param name="count">How many bytes to read</param>
        /// <returns>Byte array</returns>
        private byte[] ReadBytesEndian(byte count)
        {
            byte[] b = new byte[count];
            // Reads at the current position and advances it; near the end of the file the unread
            // bytes stay zero instead of throwing.
            fs.Read(b, 0, count);
            if (reverseEndian)
                Array.Reverse(b);
            return b;
        }
    }
}
