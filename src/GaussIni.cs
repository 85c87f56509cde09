using System;
using System.IO;
using System.Linq;

namespace Quavavo.Britetix
{
    /// <summary>
    /// Die gauss.ini im Windows-Verzeichnis, einmal gelesen. Ihre erste Sektion nennt das lokale Installationsverzeichnis
    /// (LlTargetDir), das Serververzeichnis (LzTargetDir) und die Gruppe der Station (Group).
    /// </summary>
    public sealed class GaussIni
    {
        /// <summary>
        /// The file is read at most once per process, on first access to Instance; later changes to
        /// it are not seen.
        /// </summary>
        private static readonly Lazy<GaussIni> LazyInstance = new Lazy<GaussIni>(() => new GaussIni(DefaultPath));

        public static GaussIni Instance => LazyInstance.Value;

        public static string DefaultPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "gauss.ini");

        public string LlTargetDir { get; }
        public string LzTargetDir { get; }
        public string Group { get; }

        private GaussIni(string path)
        {
            if (!File.Exists(path))
            {
                Log.Info("Die gauss.ini existiert nicht: " + path);
                // Without the file, all three properties stay null.
                return;
            }

            var ini = new IniFile(path);
            // Only the first section in file order counts; with no sections at all, every value
            // comes back null.
            var section = ini.Sections.FirstOrDefault() ?? "";
            LlTargetDir = ini[section, "LlTargetDir"];
            LzTargetDir = ini[section, "LzTargetDir"];
            Group = ini[section, "Group"];
        }
    }
}
