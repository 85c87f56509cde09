// Stand-in for the Windows shell's link object (ShellLink, IShellLink), compiled where the OS is not Windows:
// Mono has no COM, so creating the real [ComImport] class fails there. It has just the members that StartMenuItem
// calls; IPersistFile.Save writes what was set into the .lnk file as text lines.
using System;
using System.IO;
using System.Runtime.InteropServices.ComTypes;

namespace Quavavo.Britetix.Windows
{
    internal interface IShellLink
    {
        void SetDescription(string description);
        void SetWorkingDirectory(string directory);
        void SetArguments(string arguments);
        void SetIconLocation(string iconPath, int iconIndex);
        void SetPath(string path);
    }

    internal class ShellLink : IShellLink, IPersistFile
    {
        private string _path;
        private string _arguments;
        private string _description;
        private string _iconLocation;
        private string _workingDirectory;

        public void SetDescription(string description) => _description = description;
        public void SetWorkingDirectory(string directory) => _workingDirectory = directory;
        public void SetArguments(string arguments) => _arguments = arguments;
        public void SetIconLocation(string iconPath, int iconIndex) => _iconLocation = iconPath + "," + iconIndex;
        public void SetPath(string path) => _path = path;

        public void Save(string pszFileName, bool fRemember)
        {
            File.WriteAllLines(pszFileName, new[]
            {
                "Target=" + _path,
                "Arguments=" + _arguments,
                "Description=" + _description,
                "IconLocation=" + _iconLocation,
                "WorkingDirectory=" + _workingDirectory,
            });
        }

        public void GetClassID(out Guid pClassID) => pClassID = new Guid("00021401-0000-0000-C000-000000000046");
        public int IsDirty() => 0;
        public void Load(string pszFileName, int dwMode) => throw new NotSupportedException();
        public void SaveCompleted(string pszFileName) { }
        public void GetCurFile(out string ppszFileName) => ppszFileName = null;
    }
}
