using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Microsoft.WindowsAPICodePack.ShellExtensions;

namespace DNGShellHandler.Example
{
    /// <summary>
    /// Does Explorer's part: asks the provider for a thumbnail of a DNG and saves it as PNG.
    /// Arguments: the .dng path, the side length, the output path.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            IThumbnailFromFile provider = new DNGThumbnailProvider();
            // The side is a bound, not an exact size: aspect is kept, so one printed dimension may
            // be smaller.
            using (Bitmap thumb = provider.ConstructBitmap(new FileInfo(args[0]), int.Parse(args[1])))
            {
                thumb.Save(args[2], ImageFormat.Png);
                Console.WriteLine("{0}x{1}", thumb.Width, thumb.Height);
            }
        }
    }
}
