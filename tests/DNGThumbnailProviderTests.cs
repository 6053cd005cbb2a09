/*
 * Builds small DNG files in temporary storage and checks the sizes and pixel colours of the
 * bitmaps DNGThumbnailProvider returns through both shell interfaces. MakeDng writes the body
 * first after an eight-byte gap, then puts the TIFF header in front once the IFD0 offset is known.
 * Thumb and At read the result back. Each test changes one MakeDng parameter: byte order,
 * orientation, strip byte count, IFD0's NewSubfileType or the SubIFDs layout.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.WindowsAPICodePack.ShellExtensions;
using Xunit;

namespace DNGShellHandler.Tests
{
    /// <summary>
    /// Asks DNGThumbnailProvider for thumbnails as Explorer does, of DNG files made here:
    /// IFD0 holds a 10x6 RGB thumbnail (red left half, blue right half, green top-left 2x2)
    /// and SubIFDs point at a raw IFD and a 40x30 JPEG preview.
    /// </summary>
    public class DNGThumbnailProviderTests
    {
        const int Red = 0xFF0000, Green = 0x00FF00, Blue = 0x0000FF;

        static string MakeDng(bool bigEndian = false, uint orientation = 1, uint rgbCount = 180, uint mainType = 1, bool oneSubIfd = false)
        {
            var f = new List<byte>(new byte[8]);
            // Writes the low n bytes of v, most significant first when bigEndian, so every field
            // follows the chosen TIFF byte order.
            void Put(uint v, int n) { for (int k = 0; k < n; k++) f.Add((byte)(v >> 8 * (bigEndian ? n - 1 - k : k))); }
            // Returns the IFD's offset. It writes a two-byte entry count, then 12-byte entries,
            // then a zero next-IFD offset.
            uint Ifd(params uint[][] entries) // tag, type, count, value
            {
                uint at = (uint)f.Count;
                Put((uint)entries.Length, 2);
                foreach (uint[] e in entries)
                {
                    Put(e[0], 2); Put(e[1], 2); Put(e[2], 4);
                    // A SHORT value (type 3) fills the first two bytes of the four-byte value
                    // field, and two zero bytes pad the rest.
                    if (e[1] == 3) { Put(e[3], 2); Put(0, 2); } else Put(e[3], 4);
                }
                Put(0, 4);
                return at;
            }
            // The RGB strip starts at offset 8: 10x6 pixels at 3 bytes each make 180 bytes, the
            // default rgbCount.
            uint rgbAt = (uint)f.Count;
            for (int y = 0; y < 6; y++)
                for (int x = 0; x < 10; x++)
                {
                    int c = x < 2 && y < 2 ? Green : x < 5 ? Red : Blue;
                    f.AddRange(new[] { (byte)(c >> 16), (byte)(c >> 8), (byte)c });
                }
            byte[] jpg;
            using (var preview = new Bitmap(40, 30))
            using (var ms = new MemoryStream())
            {
                preview.Save(ms, ImageFormat.Jpeg);
                jpg = ms.ToArray();
            }
            uint jpgAt = (uint)f.Count;
            f.AddRange(jpg);
            // The raw IFD has NewSubfileType 0. The JPEG IFD has 1 (reduced resolution), is 40x30
            // and uses compression 7 (JPEG).
            uint raw = Ifd(new uint[] { 0xFE, 4, 1, 0 });
            uint jpgIfd = Ifd(new uint[] { 0xFE, 4, 1, 1 }, new uint[] { 0x100, 4, 1, 40 }, new uint[] { 0x101, 4, 1, 30 },
                new uint[] { 0x103, 3, 1, 7 }, new uint[] { 0x115, 3, 1, 3 },
                new uint[] { 0x111, 4, 1, jpgAt }, new uint[] { 0x117, 4, 1, (uint)jpg.Length });
            uint subIfds = (uint)f.Count;
            Put(raw, 4); Put(jpgIfd, 4);
            // SubIFDs either holds the JPEG IFD's offset inline (count 1) or points at the
            // two-offset array (count 2).
            uint ifd0 = Ifd(new uint[] { 0xFE, 4, 1, mainType }, new uint[] { 0x100, 3, 1, 10 }, new uint[] { 0x101, 3, 1, 6 },
                new uint[] { 0x103, 3, 1, 1 }, new uint[] { 0x111, 4, 1, rgbAt }, new uint[] { 0x112, 3, 1, orientation },
                new uint[] { 0x115, 3, 1, 3 }, new uint[] { 0x117, 4, 1, rgbCount }, oneSubIfd ? new uint[] { 0x14A, 4, 1, jpgIfd } : new uint[] { 0x14A, 4, 2, subIfds });
            byte marker = bigEndian ? (byte)0x4D : (byte)0x49;
            List<byte> body = f;
            // Put captures the variable f, so after this reassignment it writes the header to the
            // new list. The header is exactly 8 bytes, so offsets counted from the gap stay valid.
            f = new List<byte> { marker, marker };
            Put(42, 2); Put(ifd0, 4);
            f.AddRange(body.GetRange(8, body.Count - 8));
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, f.ToArray());
            return path;
        }

        static Bitmap Thumb(string path, int side)
        {
            return ((IThumbnailFromFile)new DNGThumbnailProvider()).ConstructBitmap(new FileInfo(path), side);
        }

        static int At(Bitmap b, int x, int y)
        {
            // Drops the alpha byte so that only RGB is compared.
            return b.GetPixel(x, y).ToArgb() & 0xFFFFFF;
        }

        [Fact]
        public void FileGivesSmallestCoveringPreviewScaledElseLargest()
        {
            string dng = MakeDng();
            // At side 8 the 10x6 thumbnail covers the side and is scaled to 8x5 (6*8/10 = 4.8,
            // rounded). At side 20 only the 40x30 preview covers it, so it is halved. At side 100
            // nothing covers it, so the largest preview comes back unscaled.
            Assert.Equal(new Size(8, 5), Thumb(dng, 8).Size); // RGB thumbnail 10x6
            Assert.Equal(new Size(20, 15), Thumb(dng, 20).Size); // JPEG preview 40x30
            Assert.Equal(new Size(40, 30), Thumb(dng, 100).Size);
            Assert.Equal(new Size(20, 15), Thumb(MakeDng(oneSubIfd: true), 20).Size); // SubIFD offset inline
        }

        [Fact]
        public void ShellObjectGivesTheSameAsFile()
        {
            var provider = (IThumbnailFromShellObject)new DNGThumbnailProvider();
            Assert.Equal(new Size(20, 15), provider.ConstructBitmap(ShellObject.FromParsingName(MakeDng()), 20).Size);
        }

        [Fact]
        public void BigEndianReadsLikeLittleEndian()
        {
            string dng = MakeDng(bigEndian: true, orientation: 6);
            // Orientation 6 swaps width and height in both cases.
            Assert.Equal(new Size(5, 8), Thumb(dng, 8).Size);
            Assert.Equal(new Size(15, 20), Thumb(dng, 20).Size);
        }

        [Fact]
        public void RgbThumbnailKeepsColoursUnlessItsByteCountIsWrong()
        {
            Bitmap b = Thumb(MakeDng(), 10);
            Assert.Equal(new[] { Green, Red, Blue }, new[] { At(b, 0, 0), At(b, 4, 5), At(b, 9, 5) });
            // 179 differs from 10*6*3, so the provider uses the 40x30 JPEG instead, scaled to 8x6.
            Assert.Equal(new Size(8, 6), Thumb(MakeDng(rgbCount: 179), 8).Size); // JPEG preview instead
        }

        [Fact]
        public void OrientationRotatesAndMirrors()
        {
            // Orientation 6 rotates clockwise: the new top-left takes the old bottom-left (red),
            // and the new top-right takes the old top-left (green).
            Bitmap b = Thumb(MakeDng(orientation: 6), 10);
            Assert.Equal(new Size(6, 10), b.Size);
            Assert.Equal(new[] { Red, Green, Blue }, new[] { At(b, 0, 0), At(b, 5, 0), At(b, 5, 9) });
            // Orientation 5 transposes: (5,0) takes the old (0,5), which is red, and (0,9) takes
            // the old (9,0), which is blue.
            b = Thumb(MakeDng(orientation: 5), 10);
            Assert.Equal(new Size(6, 10), b.Size);
            Assert.Equal(new[] { Green, Red, Blue }, new[] { At(b, 0, 0), At(b, 5, 0), At(b, 0, 9) });
        }

        [Fact]
        public void UnreadableFileGivesEmptyBitmap()
        {
            string notTiff = Path.GetTempFileName();
            File.WriteAllText(notTiff, "not a TIFF file");
            Assert.Equal(new Size(1, 1), Thumb(notTiff, 100).Size);
            // When IFD0's NewSubfileType is 0, the test also expects a 1x1 bitmap.
            Assert.Equal(new Size(1, 1), Thumb(MakeDng(mainType: 0), 100).Size);
        }
    }
}
