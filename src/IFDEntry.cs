using System;
using System.Linq;

namespace DNGShellHandler
{
    /// <summary>
    /// Standard IFD Data Entry (12 bytes)
    /// </summary>
    internal class IFDEntry
    {
        /// <summary>
        /// Unprocessed (raw) tag
        /// </summary>
        public UInt16 TagRaw;
        /// <summary>
        /// Interpreted tag enum
        /// </summary>
        public IFDTagID TagID;
        /// <summary>
        /// Entry value type
        /// </summary>
        public IFDEntryType EntryType;
        /// <summary>
        /// How many values there are.
        /// </summary>
        public uint ValueCount;
        /// <summary>
        /// Either the offset of the value from the start of the file or the value itself.
        /// </summary>
        public uint ValueOffset;


        /// <summary>
        /// Assembles and sets the ValueOffset field from the provided 4-byte data.
        /// </summary>
        /// <param name="b">4-byte data entry</param>
        /// <param name="reverseEndian">Whether the data needs endianness reversed</param>
        public void SetValOffset(byte[] b, bool reverseEndian)
        {
            // The four bytes are read as one 32-bit number when the data cannot fit inline, for a
            // LONG, or for more than two SHORTs.
            if (ValueCount > 4 ||
                EntryType == IFDEntryType.LONG || (EntryType == IFDEntryType.SHORT && ValueCount > 2))
            {
                //If El > 4 used value is an offset
                if (reverseEndian)
                    Array.Reverse(b);
                // b is reversed in place; ReadIFD refills it before every entry.
                ValueOffset = BitConverter.ToUInt32(b, 0);
            }
            else if (EntryType == IFDEntryType.BYTE && ValueCount == 1)
            {
                // A single byte sits in the first slot whatever the byte order.
                ValueOffset = b[0];
            }
            else if (EntryType == IFDEntryType.SHORT && ValueCount == 1)
            {
                //16-bit values are stored as: |byte1|byte2|0|0|
                ValueOffset = (uint)(reverseEndian
                    ? b[1] + (b[0] << 8)
                    : b[0] + (b[1] << 8));
            }
            else
            {
                ValueOffset = 0; //Undefined for other types
            }
        }
    }

    /// <summary>
    /// Data type identifier
    /// </summary>
    internal enum IFDEntryType
    {
        /// <summary>
        /// Codes are the TIFF field type numbers read straight from the file; ReadIFD casts the raw
        /// value, so codes not listed still arrive as unnamed values.
        /// </summary>
        BYTE = 1,
        ASCII = 2,
        SHORT = 3,
        LONG = 4,
        RATIONAL = 5,
        SBYTE = 6,
        UNDEFINED = 7,
        SSHORT = 8,
        SLONG = 9,
        SRATIONAL = 10,
        FLOAT = 11,
        DOUBLE = 12
    }
}
