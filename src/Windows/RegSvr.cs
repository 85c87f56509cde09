/*
 * Copies DLLs into the system folder when they are missing there or are newer than the copy
 * present. It also registers or unregisters DLLs by running regsvr32.exe silently through
 * Execution.Run.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Quavavo.Britetix.Windows
{
    public static class RegSvr
    {
        private static void UpdateDll(string sourcePath, string targetPath, string fileName)
        {
            string sourcePathFile = Path.Combine(sourcePath, fileName);
            string targetPathFile = Path.Combine(targetPath, fileName);

            if (File.Exists(targetPathFile))
            {
                Log.Info(targetPathFile + " soll durch " + sourcePathFile + " überschrieben werden.");

                FileVersionInfo sourcePathFileVersionInfo = FileVersionInfo.GetVersionInfo(sourcePathFile);
                FileVersionInfo targetPathFileVersionInfo = FileVersionInfo.GetVersionInfo(targetPathFile);

                // An existing target is replaced only when the source's four-part file version is
                // strictly higher; equal versions keep the target.
                if (!IsNewer(sourcePathFileVersionInfo, targetPathFileVersionInfo))
                {
                    Log.Info("Die existierende Version (" + targetPathFileVersionInfo.ProductVersion +
                             ") ist nicht älter als unsere (" + sourcePathFileVersionInfo.ProductVersion +
                             ") und wird nicht ersetzt.");
                    return;
                }

                Log.Info("Die existierende Version (" + targetPathFileVersionInfo.ProductVersion +
                         ") ist älter als unsere (" + sourcePathFileVersionInfo.ProductVersion + ") und wird ersetzt.");
            }
            else
            {
                Log.Info(targetPathFile + " existiert noch nicht auf dem Zielsystem.");
            }

            Log.Info("Kopieren: " + sourcePathFile + " -> " + targetPathFile);
            // Overwrite is enabled because this point is also reached when the target exists but
            // is older.
            File.Copy(sourcePathFile, targetPathFile, true);
        }

        public static void UpdateSystemDll(string dllDirPath, string fileName)
        {
            // The target is the directory reported for Environment.SpecialFolder.System.
            UpdateDll(dllDirPath, Environment.GetFolderPath(Environment.SpecialFolder.System), fileName);
        }

        public static void RegisterSystemDll(string dllFile)
        {
            RegisterDll(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), dllFile));
        }

        public static void UnregisterSystemDll(string dllFile)
        {
            UnregisterDll(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), dllFile));
        }

        private static void RegisterDll(string dllPath)
        {
            Log.Info("Register DLL: " + dllPath);
            // The /s switch suppresses regsvr32's message boxes, and the path is quoted so any
            // spaces in it stay within one argument.
            Execution.Run("regsvr32.exe", "/s", $"\"{dllPath}\"");
        }

        public static void UnregisterDll(string dllPath)
        {
            Log.Info("Unregister DLL: " + dllPath);

            // The /u switch makes regsvr32 unregister the DLL instead of registering it.
            Execution.Run("regsvr32.exe", "/s", "/u", $"\"{dllPath}\"");
        }

        private static bool IsNewer(FileVersionInfo left, FileVersionInfo right)
        {
            if (left.FileMajorPart > right.FileMajorPart)
            {
                return true;
            }
            if (left.FileMajorPart < right.FileMajorPart)
            {
                return false;
            }

            if (left.FileMinorPart > right.FileMinorPart)
            {
                return true;
            }
            if (left.FileMinorPart < right.FileMinorPart)
            {
                return false;
            }

            if (left.FileBuildPart > right.FileBuildPart)
            {
                return true;
            }
            if (left.FileBuildPart < right.FileBuildPart)
            {
                return false;
            }

            return left.FilePrivatePart > right.FilePrivatePart;
        }
    }
}
