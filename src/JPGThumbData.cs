using System.Linq;

namespace DNGShellHandler
{
    /// <summary>
    /// Data class holding IFD information about JPEG thumbnail data
    /// </summary>
    internal class JPGThumbData
    {
        /// <summary>
        /// Offset and Length give the file position and byte size of the image data; Width and
        /// Height are in pixels.
        /// </summary>
        public uint Offset;
        public uint Length;
        public uint Width;
        public uint Height;
        public bool IsJPGCompressed;

        
        /// <summary>
        /// Search the IFD for JPG thumbnail data
        /// </summary>
        /// <param name="dng">The DNG reader to use</param>
        /// <param name="entries">The entries of the IFD to check</param>
        /// <returns>Returns JPEG thumb data or null if no thumb present in the IFD</returns>
        public static JPGThumbData Search(TIFFFile dng, IFDEntry[] entries)
        {
            // Only reduced-resolution IFDs that carry a Compression tag qualify, so the full-size
            // raw image is never chosen.
            if (!entries.Any(e => e.TagID == IFDTagID.NewSubfileType && e.ValueOffset == 1)
                || !entries.Any(e => e.TagID == IFDTagID.Compression))
                return null; //Not a thumbnail
            // A missing ImageLength, ImageWidth, StripOffsets or StripByteCounts tag makes First
            // throw, which the provider catches.
            uint compression = entries.First(e => e.TagID == IFDTagID.Compression).ValueOffset;
            switch (compression)
            {
                // In TIFF numbering 1 is uncompressed and 7 is JPEG; any other compression returns
                // null.
                case 1: //Raw RGB thumb
                case 7: //JPEG
                    //Assert that there are 3 samples per pixel (RGB)
                    if (!entries.Any(e => e.TagID == IFDTagID.SamplesPerPixel && e.ValueOffset == 3
                        || (e.TagID == IFDTagID.BitsPerSample && e.ValueCount == 3)))
                        return null;
                    //All criteria were met! return the thumb data
                    JPGThumbData d = new JPGThumbData() 
                    {
                        Height = entries.First(e => e.TagID == IFDTagID.ImageLength).ValueOffset,
                        Width = entries.First(e => e.TagID == IFDTagID.ImageWidth).ValueOffset,
                        IsJPGCompressed = compression == 7,
                        Offset = entries.First(e => e.TagID == IFDTagID.StripOffsets).ValueOffset,
                        Length = entries.First(e => e.TagID == IFDTagID.StripByteCounts).ValueOffset
                    };
                    // The ulong cast keeps Width*Height*3 from wrapping; a 256x171 RGB thumb must
                    // be exactly 131328 bytes.
                    if (!d.IsJPGCompressed && (((ulong)d.Width * d.Height * 3) != d.Length))
                        d = null; //Discard if both sizes don't check out
                    return d;
            }
            return null;
        }

        /// <summary>
        /// Gets the longest side of the JPG thumb
        /// </summary>
        public uint LongSide
        {
            get
            {
                // For a square thumb Height is returned, which equals Width.
                if (Width > Height)
                    return Width;
                else
                    return Height;
            }
        }
    }
}
