// Stand-in for the Windows API Code Pack (Microsoft.WindowsAPICodePack.ShellExtensions).
// On Windows, ThumbnailProvider is the COM bridge that hands Explorer's thumbnail requests
// to ConstructBitmap; here only the members that DNGShellHandler uses are declared.
using System;
using System.Drawing;
using System.IO;
using Microsoft.WindowsAPICodePack.Shell;

namespace Microsoft.WindowsAPICodePack.ShellExtensions
{
    /// <summary>
    /// Base class of a thumbnail handler; Explorer's requests reach it through the interfaces below
    /// </summary>
    public abstract class ThumbnailProvider
    {
    }

    /// <summary>
    /// Registration data of a thumbnail handler
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ThumbnailProviderAttribute : Attribute
    {
        public ThumbnailProviderAttribute(string name, string extensions)
        {
            Name = name;
            Extensions = extensions;
        }

        public string Name { get; private set; }
        public string Extensions { get; private set; }
        public ThumbnailAdornment ThumbnailAdornment { get; set; }
        public bool DisableProcessIsolation { get; set; }
    }

    /// <summary>
    /// How Explorer decorates the thumbnail
    /// </summary>
    public enum ThumbnailAdornment
    {
        /// <summary>
        /// Sole member, so an unset adornment means PhotoBorder here; in the Code Pack, 0 is None.
        /// </summary>
        PhotoBorder
    }

    /// <summary>
    /// A handler that makes a thumbnail from a file
    /// </summary>
    public interface IThumbnailFromFile
    {
        Bitmap ConstructBitmap(FileInfo info, int sideSize);
    }

    /// <summary>
    /// A handler that makes a thumbnail from a shell item
    /// </summary>
    public interface IThumbnailFromShellObject
    {
        Bitmap ConstructBitmap(ShellObject shellObject, int sideSize);
    }
}
