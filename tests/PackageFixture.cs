/*
 * Shared set-up for every test class in the Britetix collection: xUnit builds one PackageFixture
 * before the first of them and disposes it after the last. The constructor clears what an
 * interrupted run left behind, writes gauss.ini into the working folder, sets the install path
 * under a temporary root, writes every package folder and then has the library load them, in that
 * order, because loading reads folders already on disk. Tests call App to set an application's
 * version and backup, and LayOut to put back packages they deleted. Dispose removes the registry
 * key, the folders created and gauss.ini.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Win32;
using Quavavo.Britetix.State;
using Xunit;

namespace Quavavo.Britetix.Tests
{
    /// <summary>
    /// Lays out the test packages in the local repository once for the whole run (LocalPackageRepository reads it
    /// once a process), points the installed state at a folder of its own, and removes what the run wrote.
    /// </summary>
    public sealed class PackageFixture : IDisposable
    {
        /// <summary>
        /// Method list for packages that offer every task type.
        /// </summary>
        public const string AllMethods = "Install Update Uninstall Backup Restore";

        /// <summary>
        /// The machine-wide repository folder that the library reads; the tests write their
        /// packages straight into it.
        /// </summary>
        public static readonly string Repository = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quavavo", "Britetix", "Packages");
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "britetix-tests");
        /// <summary>
        /// The built installer executables and the library DLL are copied from the test output
        /// folder.
        /// </summary>
        private static readonly string InstallerDirectory = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Every package folder written in this process; Dispose deletes these unless it can delete
        /// a whole parent tree that the run created.
        /// </summary>
        private static readonly HashSet<string> Written = new HashSet<string>();
        /// <summary>
        /// A field initializer, so it runs before the constructor body and before LayOut creates
        /// anything: null if the repository already existed, otherwise its outermost missing
        /// folder, so that Dispose removes exactly what the run created.
        /// </summary>
        private readonly string _createdDirectory = CreatedDirectory(Repository);

        /// <summary>
        /// The false argument keeps DeleteSubKeyTree from throwing when the key is missing.
        /// </summary>
        public PackageFixture()
        {
            // What a cut-off run may have left.
            Registry.LocalMachine.DeleteSubKeyTree(InstalledBritetix.BritetixRegistryPath, false);
            DirectoryHelper.DeleteDirectoryIfExists(Root);

            // gauss.ini is written to the current working folder; LlTargetDir and LzTargetDir
            // point under Root, and Group=client is the group the state test expects before it
            // sets one.
            File.WriteAllLines("gauss.ini", new[] { "[Gauss]", "LlTargetDir=" + Path.Combine(Root, "gauss"), "LzTargetDir=" + Path.Combine(Root, "server"), "Group=client" });
            InstalledBritetix.Instance.SetInstallPath(Path.Combine(Root, "install"));
            // The packages have to be on disk before LoadAvailablePackages reads the repository.
            LayOut();
            InstalledBritetix.Instance.LoadAvailablePackages();
        }

        /// <summary>The local packages of all tests; the clean-up test lays them out again after deleting some.</summary>
        public static void LayOut()
        {
            // Each lesen package after the first differs from a plain one in a single way: a
            // .ignore file, no Caption, a Timestamp that is not a date, or a Server-only group.
            // RepositoryTests expects only lesen_0_1.0 to load.
            WritePackage(Repository, "lesen_0_1.0", Ini("Install"));
            File.WriteAllText(Path.Combine(WritePackage(Repository, "lesen_1.0_1.1", Ini("Update")), ".ignore"), "");
            WritePackage(Repository, "lesen_1.1_1.2", Ini("Update").Where(line => !line.StartsWith("Caption", StringComparison.Ordinal)));
            WritePackage(Repository, "lesen_1.2_1.3", Ini("Update").Select(line => line.StartsWith("Timestamp", StringComparison.Ordinal) ? "Timestamp=gestern" : line));
            WritePackage(Repository, "lesen_1.3_1.4", Ini("Update", groups: "Server"));
            foreach (var signature in new[] { "plan_0_1.0", "plan_1.0_1.1", "plan_1.1_1.2", "basis_0_1.0", "lauf_0_1.0", "lauf_1.0_1.1", "alt_0_1.0", "alt_1.0_1.1", "weg_0_1.0" })
                WritePackage(Repository, signature, Ini(AllMethods));
            WritePackage(Repository, "zusatz_0_1.0", Ini(AllMethods, "basis=1.0"));
            // Appending to the exe after hash.sha1 is written makes it differ from its hash, so
            // these packages fail the hash check.
            foreach (var signature in new[] { "kaputt_0_1.0", "netz_1.0_1.1" })
                File.AppendAllText(Path.Combine(WritePackage(Repository, signature, Ini(AllMethods)), signature + ".exe"), "beschädigt");
            // Destinations 1.9 and 1.10 test that versions are ordered by number, not as text.
            foreach (var signature in new[] { "wahl_0_1.9", "wahl_0_1.10", "wahl_1.10_2.9", "wahl_1.10_2.10" })
                WritePackage(Repository, signature, Ini(AllMethods));
            // Copies a different installer binary in as this package's exe.
            WritePackage(Repository, "scheitern_1.0_1.1", Ini(AllMethods), "failing-installer.exe");
        }

        /// <summary>
        /// The timestamp is a fixed UTC moment in round-trip format, so all packages share the same
        /// time unless a caller changes the line.
        /// </summary>
        public static string[] Ini(string methods, string dependencies = "", string groups = "Client Server") => new[]
        {
            "Groups=" + groups,
            "Timestamp=" + new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc).ToString("o"),
            "Methods=" + methods,
            "Dependencies=" + dependencies,
            "Caption=Testanwendung",
            "Description=Ein Paket der Tests",
        };

        /// <summary>A package folder as the library reads it: the stand-in installer as &lt;signature&gt;.exe, the ini, hash.sha1.</summary>
        public static string WritePackage(string baseDirectory, string signature, IEnumerable<string> ini, string installer = "Installer.exe")
        {
            var directory = Path.Combine(baseDirectory, signature);
            Directory.CreateDirectory(directory);
            Written.Add(directory);
            // Overwriting lets LayOut run again over folders that already exist.
            File.Copy(Path.Combine(InstallerDirectory, installer), Path.Combine(directory, signature + ".exe"), true);
            // The installer loads the library from its own folder, so the DLL goes beside it.
            File.Copy(Path.Combine(InstallerDirectory, "Quavavo.Britetix.dll"), Path.Combine(directory, "Quavavo.Britetix.dll"), true);
            // The ini is written before the hashing so that hash.sha1 covers it.
            File.WriteAllLines(Path.Combine(directory, signature + ".ini"), ini);
            using (var sha = SHA1.Create())
            {
                // One line per file in the common checksum-file form: lower-case hex digest, a
                // space, an asterisk for binary mode, then the file name; hash.sha1 itself is
                // skipped.
                File.WriteAllLines(Path.Combine(directory, "hash.sha1"), new DirectoryInfo(directory).GetFiles()
                    .Where(file => file.Name != "hash.sha1")
                    .Select(file => string.Concat(sha.ComputeHash(File.ReadAllBytes(file.FullName)).Select(b => b.ToString("x2"))) + " *" + file.Name));
            }
            return directory;
        }

        /// <summary>Puts an installed application into the given state and returns it.</summary>
        public static InstalledApplication App(string name, string version, Backup backup = null)
        {
            // Value throws for text that does not parse, so callers pass valid versions such as
            // "1.0", "0" or "void".
            var application = InstalledApplication.Get((ApplicationName)name);
            application.Version = ApplicationVersion.Parse(version).Value;
            // Passing no backup clears any backup left by an earlier test.
            application.Backup = backup;
            return application;
        }

        /// <returns>The outermost folder of the path that does not exist yet; or null.</returns>
        private static string CreatedDirectory(string path) =>
            Directory.Exists(path) ? null : CreatedDirectory(Path.GetDirectoryName(path)) ?? path;

        public void Dispose()
        {
            // Removes the Britetix key, then its parent key only if nothing else remains beneath
            // it.
            Registry.LocalMachine.DeleteSubKeyTree(InstalledBritetix.BritetixRegistryPath, false);
            using (var quavavo = Registry.LocalMachine.OpenSubKey(Path.GetDirectoryName(InstalledBritetix.BritetixRegistryPath)))
                if (quavavo?.SubKeyCount == 0)
                    Registry.LocalMachine.DeleteSubKey(Path.GetDirectoryName(InstalledBritetix.BritetixRegistryPath));
            // If the run created the repository's outermost folder, deleting that folder removes
            // everything beneath it; otherwise only the package folders written here are deleted.
            foreach (var directory in _createdDirectory == null ? Written : new HashSet<string> { _createdDirectory })
                DirectoryHelper.DeleteDirectoryIfExists(directory);
            DirectoryHelper.DeleteDirectoryIfExists(Root);
            File.Delete("gauss.ini");
        }
    }

    /// <summary>
    /// Binds the collection name to the fixture, so every class marked [Collection(Name)] shares
    /// one instance.
    /// </summary>
    [CollectionDefinition(Name)]
    public sealed class BritetixCollection : ICollectionFixture<PackageFixture>
    {
        public const string Name = "Britetix";
    }
}
