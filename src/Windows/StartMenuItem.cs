/*
 * Holds the fields of one shortcut and writes or removes it as a .lnk file. The file is named
 * after Description and sits in the ShortcutLocation subfolder of the all-users Start menu
 * programs folder. AsDesktopItem copies the target data into a DesktopItem.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices.ComTypes;

namespace Quavavo.Britetix.Windows
{
    /// <summary>Contains the data necessary to create Start menu items and Deskop items.</summary>
    public sealed class StartMenuItem
    {
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
        public string ShortcutLocation;

        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
        public string Description;

        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
        public string TargetPath;

        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
        public string Arguments;

        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
        public string IconLocation;

        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
        public string WorkingDirectory;

        /// <summary>Semantically speaking a clone.</summary>
        public DesktopItem AsDesktopItem => new DesktopItem
                     {
                         Description = Description,
                         TargetPath = TargetPath,
                         Arguments = Arguments,
                         IconLocation = IconLocation,
                         WorkingDirectory = WorkingDirectory
                     };

        public void CreateForAllUsers()
        {
            // Both methods build the same path, so DeleteForAllUsers finds a shortcut created here
            // as long as ShortcutLocation and Description are unchanged.
            string dirPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), ShortcutLocation);
            string shortcutPath = Path.Combine(dirPath, Description + ".lnk");

            if (!Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }

            // A shell link COM object is created and cast to IShellLink so its properties can be
            // set.
            IShellLink link = (IShellLink)new ShellLink();

            // Only the fields that are non-null are written to the link.
            if (Arguments != null)
            {
                link.SetArguments(Arguments);
            }
            if (Description != null)
            {
                link.SetDescription(Description);
            }
            if (IconLocation != null)
            {
                link.SetIconLocation(IconLocation, 0);
            }
            if (TargetPath != null)
            {
                link.SetPath(TargetPath);
            }
            // When no working directory is given, the folder containing TargetPath is used
            // instead.
            link.SetWorkingDirectory(WorkingDirectory ?? Path.GetDirectoryName(TargetPath));

            ((IPersistFile)link).Save(shortcutPath, false);
        }

        public void DeleteForAllUsers()
        {
            string dirPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), ShortcutLocation);
            string shortcutPath = Path.Combine(dirPath, Description + ".lnk");

            try
            {
                // File.Delete does not throw for an absent file, so only a missing folder ends the
                // method here.
                File.Delete(shortcutPath);
            }
            catch (DirectoryNotFoundException)
            {
                return;
            }

            // This fails if the now possibly empty directory has still other files in it.
            try
            {
                // This removes the folder that held the shortcut; the IOException raised when the
                // folder still has entries is swallowed.
                Directory.Delete(dirPath);
            }
            catch (IOException)
            {
            }
        }
    }
}
