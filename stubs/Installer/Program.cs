// Stand-in for a package's installer: the programs that each package ships as <signature>.exe are made on this
// library elsewhere, and none is here. Copied as <signature>.exe (beside Quavavo.Britetix.dll), it takes its signature
// from its own file name and does what a package's installer owes the library: Install and Update set the
// application's version to the destination, Uninstall sets it to zero, Backup writes the version into the
// --BackupPath folder, Restore reads it back and fails when it is missing.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Quavavo.Britetix.Packages;
using Quavavo.Britetix.State;

namespace Quavavo.Britetix.Stubs
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var signature = PackageSignature.FromString(Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location));
            var application = InstalledApplication.Get(signature.ApplicationName);
            var backupPath = args.Where(arg => arg.StartsWith("--BackupPath=", StringComparison.Ordinal)).Select(arg => arg.Substring(13).Trim('"')).FirstOrDefault();
            var backupFile = backupPath == null ? null : Path.Combine(backupPath, "version.txt");
            Console.WriteLine(signature + ": " + string.Join(" ", args));

            switch (args.FirstOrDefault())
            {
                case "Install":
                case "Update":
                    application.Version = signature.DestinationVersion ?? ApplicationVersion.Void;
                    return 0;
                case "Uninstall":
                    application.Version = ApplicationVersion.Zero;
                    return 0;
                case "Backup" when backupPath != null:
                    Directory.CreateDirectory(backupPath);
                    File.WriteAllText(backupFile, (string)application.Version);
                    return 0;
                case "Restore" when File.Exists(backupFile):
                    Console.WriteLine("Datensicherung der Version " + File.ReadAllText(backupFile) + " eingespielt");
                    return 0;
                default:
                    Console.Error.WriteLine("Nicht ausführbar: " + string.Join(" ", args));
                    return 1;
            }
        }
    }
}
