// Stands in for the host's API (not the host): its save dialog, asked as a console prompt.
using System;
using System.IO;
using System.Windows.Forms;

namespace Ixritra.GX.Controls.Helpers
{
    public static class PathUI
    {
        /// <summary>
        /// Reads one line; an empty line or the end of input is Cancel. A bare name lands in the
        /// initial folder. The last flag is not acted on.
        /// </summary>
        public static bool bFileSave(IWin32Window owner, string title, string filter, string initialPath, ref string path, bool flag)
        {
            string folder = Path.GetDirectoryName(initialPath);
            Console.Write("{0} (in {1}): ", title, folder);
            string answer = Console.ReadLine();
            if (string.IsNullOrEmpty(answer))
                return false;
            path = Path.Combine(folder, answer);
            return true;
        }
    }

    public static class FileFilters
    {
        public const string voxi = "VOXI documents (*.voxi)|*.voxi";
    }
}
