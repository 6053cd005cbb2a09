using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.WindowsAPICodePack.ShellExtensions;
using Microsoft.WindowsAPICodePack.Shell;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace DNGShellHandler
{
    /// <summary>
    /// Registered as the shell thumbnail provider for .dng files; both public overloads open the
    /// file themselves and share the private ConstructBitmap below.
    /// </summary>
    [ProgId("AlmeZa.DNGShellHandler64")]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("1F21A65F-23E1-AD08-9322-29C7AB1BE123")]
    [ComVisible(true)]
    [ThumbnailProvider("DNGShellHandler64", ".dng", ThumbnailAdornment = ThumbnailAdornment.PhotoBorder, DisableProcessIsolation = true)]
    public class DNGThumbnailProvider : ThumbnailProvider, IThumbnailFromFile, IThumbnailFromShellObject
    {

        #region IThumbnailFromFile Members

        public Bitmap ConstructBitmap(FileInfo info, int sideSize)
        {
            // The stream is opened read-only and closed as soon as the bitmap is built, so the
            // returned bitmap must not depend on it.
            using (FileStream fs = new FileStream(info.FullName, FileMode.Open, FileAccess.Read))
            {
                return ConstructBitmap(fs, sideSize);
            }
        }

        #endregion

        #region IThumbnailFromShellObject Members

        public Bitmap ConstructBitmap(ShellObject shellObject, int sideSize)
        {
            // ParsingName is used directly as a file system path here.
            using (FileStream fs = new FileStream(shellObject.ParsingName, FileMode.Open, FileAccess.Read))
            {
                return ConstructBitmap(fs, sideSize);
            }
        }

        #endregion

        /// <summary>
        /// The construct bitmap function which provides the thumbnail to windows.
        /// Returns the smallest thumbnail within the DNG file that covers the wanted size,
        /// otherwise the largest one.
        /// </summary>
        /// <param name="fs">The opened filestream to read</param>
        /// <param name="sideSize">Size of the longest side wanted</param>
        /// <returns></returns>
        private Bitmap ConstructBitmap(FileStream fs, int sideSize)
        {
            // Stays null on any failure, which falls through to the 1x1 placeholder at the end.
            Bitmap result = null;
            try
            {
                TIFFFile dng = new TIFFFile(fs);
                uint ifdOffset = dng.Open();
                //Loop through main IFDs
                bool foundMainThumb = false;
                IFDEntry[] ifd;
                // Records offsets already read, so an IFD chain that points back on itself ends
                // the loop instead of repeating forever.
                HashSet<uint> visitedOffsets = new HashSet<uint>();
                do
                {
                    visitedOffsets.Add(ifdOffset);
                    //Load IFD
                    ifd = dng.ReadIFD(ref ifdOffset);
                    // NewSubfileType 1 marks a reduced-resolution image, which is the preview IFD
                    // this loop is looking for.
                    foundMainThumb = ifd.Any(e => e.TagID == IFDTagID.NewSubfileType && e.ValueOffset == 1);
                } while (ifdOffset > 0 && !foundMainThumb && !visitedOffsets.Contains(ifdOffset));
                // Reached when the chain ends or loops without a reduced-resolution IFD; the catch
                // below turns this into the placeholder.
                if (!foundMainThumb)
                    throw new Exception("No main thumbnail IFD");

                //Record orientation
                uint orient = 1; //1-8 indicates rotation type
                // Orientation is taken only from the IFD the loop stopped on.
                IFDEntry orientEntry = ifd.FirstOrDefault(e => e.TagID == IFDTagID.Orientation);
                if (orientEntry != null)
                    orient = orientEntry.ValueOffset;

                List<JPGThumbData> thumbs = new List<JPGThumbData>();
                //See if the main IFD contains a thumb.
                JPGThumbData thumb = JPGThumbData.Search(dng, ifd);
                if (thumb != null)
                    thumbs.Add(thumb);

                //Search for additional thumbs
                IFDEntry subIFDEntry = ifd.FirstOrDefault(e => e.TagID == IFDTagID.SubIFD);
                if (subIFDEntry != null)
                {
                    //Get offsets
                    uint[] subIFDOffsets = dng.ReadUIntArray(subIFDEntry);
                    //Get each IFD
                    for (int i = 0; i < subIFDOffsets.Length; i++)
                    {
                        // ReadIFD overwrites this array element with the next-IFD offset; only the
                        // first IFD at each SubIFD offset is searched.
                        IFDEntry[] subIFD = dng.ReadIFD(ref subIFDOffsets[i]);
                        thumb = JPGThumbData.Search(dng, subIFD);
                        if (thumb != null)
                            thumbs.Add(thumb);
                    }
                }


                //Find the thumb to use
                JPGThumbData d = null;
                if (thumbs.Count > 0)
                {
                    // Picks the smallest thumb whose long side reaches the request; with thumbs of
                    // 256 and 1024 and sideSize 300, 1024 is chosen and scaled down.
                    d = thumbs.OrderBy(t => t.LongSide).FirstOrDefault(t => t.LongSide >= sideSize);
                    // Every thumb is smaller than requested, so the largest is used and left
                    // unscaled.
                    if (d == null)
                        d = thumbs.OrderByDescending(t => t.LongSide).First();
                }
                if (d != null)
                {
                    //Read the bytes in the thumb
                    byte[] t = dng.ReadBytes(d.Offset, d.Length);
                    //If its jpg-compressed then load using GDI
                    if (d.IsJPGCompressed)
                    {
                        // The two flags tell GDI+ to apply embedded colour management and to
                        // validate the image data.
                        using (MemoryStream ms = new MemoryStream(t))
                        using (Image img = Image.FromStream(ms, true, true))
                        {
                            //Copy so the bitmap no longer needs the stream
                            result = new Bitmap(img);
                        }
                    }
                    else
                    {
                        //Swap the RGB data to the BGR order used by the bitmap
                        for (int i = 0; i < t.Length - 2; i += 3)
                        {
                            // Search only accepts raw data of exactly Width*Height*3 bytes, so the
                            // buffer holds whole pixels and the swap ends on a pixel boundary.
                            byte swp = t[i]; //Store red value
                            t[i] = t[i + 2]; //Copy blue value
                            t[i + 2] = swp; //Copy red value
                        }
                        result = new Bitmap((int)d.Width, (int)d.Height, PixelFormat.Format24bppRgb);
                        BitmapData bitData = result.LockBits(new Rectangle(0, 0, result.Width, result.Height), ImageLockMode.WriteOnly, result.PixelFormat);
                        IntPtr ptr = bitData.Scan0;
                        //Copy row by row since bitmap rows are padded to 4 bytes
                        int rowLength = (int)d.Width * 3;
                        // Stride is Width*3 rounded up to a multiple of 4; a width of 101 gives
                        // 303 data bytes in a 304-byte row, so a single block copy would shear the
                        // image.
                        for (int row = 0; row < d.Height; row++)
                            Marshal.Copy(t, row * rowLength, ptr + row * bitData.Stride, rowLength);
                        // The bits must be unlocked before the bitmap is drawn, rotated or
                        // returned.
                        result.UnlockBits(bitData);
                    }
                    t = null;
                    //Resize if larger than wanted
                    if (d.LongSide > sideSize)
                    {
                        // A 1024x683 thumb with sideSize 256 gives scale 0.25 and a 256x171
                        // bitmap.
                        double scale = (double)sideSize / d.LongSide;
                        Point scaled = new Point((int)Math.Round(d.Width * scale),
                            (int)Math.Round(d.Height * scale));
                        //Create new bitmap
                        Bitmap r2 = new Bitmap(scaled.X, scaled.Y);
                        using (Graphics g = Graphics.FromImage(r2))
                        {
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.DrawImage(result, 0, 0, r2.Width, r2.Height);
                        }
                        // The full-size bitmap is released because result now points to the scaled
                        // copy.
                        result.Dispose();
                        result = r2;
                    }
                    //Now rotate based on shell orientation
                    switch (orient)
                    {
                        // Cases follow the TIFF Orientation values; anything outside 1-8 leaves
                        // the image unchanged.
                        case 1: //Don't need to do anything
                            break;
                        case 2: //Flip horiz
                            result.RotateFlip(RotateFlipType.RotateNoneFlipX);
                            break;
                        case 3: //rotate 180deg
                            result.RotateFlip(RotateFlipType.Rotate180FlipNone);
                            break;
                        case 4: //Flip + 180deg
                            result.RotateFlip(RotateFlipType.Rotate180FlipX);
                            break;
                        case 5: //Flip Rot90
                            result.RotateFlip(RotateFlipType.Rotate90FlipX);
                            break;
                        case 6: //rotate 90deg
                            result.RotateFlip(RotateFlipType.Rotate90FlipNone);
                            break;
                        case 7: //Rot270 Flip
                            result.RotateFlip(RotateFlipType.Rotate270FlipX);
                            break;
                        case 8: //rotate 270deg
                            result.RotateFlip(RotateFlipType.Rotate270FlipNone);
                            break;
                    }
                }
            }
            catch (Exception)
            {
                // Any parse, I/O or GDI+ failure becomes the placeholder instead of reaching the
                // shell.
                result = null;
            }
            
            // The shell always receives a bitmap; a 1x1 image means no usable thumb was found.
            if (result == null)
                //Provide empty thumb if result is null
                result = new Bitmap(1, 1, PixelFormat.Format24bppRgb);
            return result;
        }
    }
}
