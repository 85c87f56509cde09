using System.IO;

namespace Quavavo.Britetix
{
    public static class DirectoryHelper
    {
        /// <summary>Löscht das Verzeichnis mit seinem gesamten Inhalt, falls es existiert.</summary>
        public static void DeleteDirectoryIfExists(DirectoryInfo directory)
        {
            // Refresh first, because the cached Exists state may be stale after earlier deletes or
            // downloads.
            directory.Refresh();
            if (directory.Exists)
                directory.Delete(true);
        }

        public static void DeleteDirectoryIfExists(string path) => DeleteDirectoryIfExists(new DirectoryInfo(path));
    }
}
