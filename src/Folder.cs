/*
 * Names two reserved folders and decides, ignoring case, whether new items may go into a folder.
 */
using System;
namespace Circuit
{
    public class Folder
    {
        public const string Trash = "Trash";
        public const string Examples = "Examples";

        public Folder()
        {
        }

        public static bool CanAddTo(string folder)
        {
            // Lower-casing both sides means "TRASH" or "examples" also refuse additions.
            var f = folder.ToLowerInvariant();
            return f != Trash.ToLowerInvariant () && f != Examples.ToLowerInvariant ();
        }
    }
}
