/*
 * Gives names to the 16-bit tag numbers in TIFF and DNG directory entries; ReadIFD maps each
 * entry's raw tag to one of these, and the thumbnail search picks entries by name.
 */
using System;

namespace DNGShellHandler
{
    /// <summary>
    /// Known IFD Tags
    /// </summary>
    public enum IFDTagID
    {
        /// <summary>
        /// ReadIFD assigns this to any tag number not listed here, so several unlisted tags can
        /// share it; TagRaw keeps the real number.
        /// </summary>
        Unkown = 0,
        /// <summary>
        /// An entry with this tag and value 1 marks an IFD as a thumbnail candidate.
        /// </summary>
        NewSubfileType = 0x00FE,
        SubfileType = 0x00FF,
        ImageWidth = 0x0100,
        ImageLength = 0x0101,
        BitsPerSample = 0x0102,
        Compression = 0x0103,
        PhotometricInterpretation = 0x0106,
        Threshholding = 0x0107,
        CellWidth = 0x0108,
        CellLength = 0x0109,
        DocumentName = 0x010D,
        ImageDescription = 0x010E,
        Make = 0x010F,
        Model = 0x0110,
        StripOffsets = 0x0111,
        Orientation = 0x0112,
        SamplesPerPixel = 0x0115,
        RowsPerStrip = 0x0116,
        StripByteCounts = 0x0117,
        XResolution = 0x011A,
        YResolution = 0x011B,
        PlanarConfiguration = 0x011C,
        PageName = 0x011D,
        ResolutionUnit = 0x0128,
        PageNumber = 0x0129,
        Software = 0x0131,
        DateTime = 0x0132,
        Artist = 0x013B,
        Predictor = 0x013D,
        WhitePoint = 0x013E,
        ColorMap = 0x0140,
        TileWidth = 0x0142,
        TileHeigth = 0x0143,
        SubIFD = 0x014A,
        JPEGProc = 0x0200,
        JPEGInterchangeFormat = 0x0201,
        JPEGInterchangeFormatLength = 0x0202,
        XMP = 0x02BC,
        RatingPercent = 0x4749,
        Copyright = 0x8298,
        IPTC = 0x83BB,
        DNGVersion = 0xC612,
        DNGBackwardVersion = 0xC613,
        UniqueCameraModel = 0xC614,
    }
}
