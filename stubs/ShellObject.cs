// Stand-in for the Windows API Code Pack (Microsoft.WindowsAPICodePack.Shell).
// On Windows a ShellObject wraps a shell item; here it holds the file's path.
using System.IO;

namespace Microsoft.WindowsAPICodePack.Shell
{
    /// <summary>
    /// An item of the shell's namespace
    /// </summary>
    public class ShellObject
    {
        private ShellObject(string parsingName)
        {
            ParsingName = parsingName;
        }

        /// <summary>
        /// Full path of the item
        /// </summary>
        public string ParsingName { get; private set; }

        /// <summary>
        /// Creates the shell object of a path
        /// </summary>
        public static ShellObject FromParsingName(string parsingName)
        {
            // No existence check, unlike the Code Pack.
            return new ShellObject(Path.GetFullPath(parsingName));
        }
    }
}
