/*
 * Tests the installed Britetix state through InstalledBritetix.Instance: paths built from the
 * install folder and gauss.ini, the group and update URL in the registry, the admin credentials of
 * the support application, the clean-up of packages and void applications, and the support zip.
 * All tests here share the Britetix collection, so they see the registry key, gauss.ini and
 * package folders that PackageFixture set up. Several tests put back what they change (group,
 * update URL, support key, packages) so that later tests still see the fixture's values.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Win32;
using Quavavo.Britetix.Packages;
using Quavavo.Britetix.State;
using Xunit;

namespace Quavavo.Britetix.Tests
{
    /// <summary>
    /// Joins the collection, so the shared fixture is built before these tests and they never run
    /// in parallel with the other classes in it.
    /// </summary>
    [Collection(BritetixCollection.Name)]
    public sealed class InstalledStateTests
    {
        /// <summary>
        /// The one shared instance; a change made through it is seen by every later test in the
        /// run.
        /// </summary>
        private static readonly InstalledBritetix Britetix = InstalledBritetix.Instance;
        /// <summary>
        /// The same folder that PackageFixture passes to SetInstallPath.
        /// </summary>
        private static readonly string InstallPath = Path.Combine(PackageFixture.Root, "install");

        /// <summary>
        /// Reads straight from HKLM to check what a setter wrote, without going through its getter;
        /// yields null when the key is missing.
        /// </summary>
        private static object RegistryValue(string path, string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(path))
                return key?.GetValue(name);
        }

        [Fact]
        public void SettingsAndPathsComeFromTheRegistryAndGaussIni()
        {
            Assert.True(Britetix.IsInstalled);
            Assert.Equal(Path.Combine(InstallPath, "kasse", "kasse.exe"), Britetix.GetPath("kasse", "kasse.exe"));
            Assert.Equal(Path.Combine(InstallPath, "instlog", "a.log"), Britetix.GetLogPath("a.log"));
            Assert.Equal(Path.Combine(InstallPath, "support", "uninst", "u.exe"), Britetix.GetUninstallerPath("u.exe"));
            Assert.Equal(Path.Combine(PackageFixture.Root, "server", "daten"), Britetix.GetServerPath("daten"));

            // Expected to be Client, matching Group=client in gauss.ini; the end of this block
            // writes Client back for later tests.
            Assert.Equal(Groups.Client, Britetix.Group);
            Britetix.Group = Groups.Server;
            // The setter stores the group under the Britetix key as the lower-case name.
            Assert.Equal("server", RegistryValue(InstalledBritetix.BritetixRegistryPath, "Group"));
            // IsGroup takes a flag combination and is true when the current group is one of them.
            Assert.True(Britetix.IsGroup(Groups.Server | Groups.Standalone));
            Assert.False(Britetix.IsGroup(Groups.Client));
            Britetix.Group = Groups.Client;

            Britetix.UpdateUrl = new Uri("http://127.0.0.1:8000/pakete/");
            Assert.Equal(new Uri("http://127.0.0.1:8000/pakete/"), Britetix.UpdateUrl);
            Britetix.UpdateUrl = null;
            Assert.Null(Britetix.UpdateUrl);
            // A second null assignment on a value that is already cleared must not throw.
            Britetix.UpdateUrl = null;

            Britetix.SetStartMenuPath("Quavavo");
            // GetStartMenuPath joins the stored start-menu folder with the item name.
            Assert.Equal(Path.Combine("Quavavo", "Kasse"), Britetix.GetStartMenuPath("Kasse"));
            Britetix.SetInstallDate("2026-12-10");
            Assert.Equal("2026-12-10", RegistryValue(InstalledBritetix.BritetixRegistryPath, "InstallDate"));
        }

        [Fact]
        public void AdminUserCredentialsComeFromTheApplicationSupportAndNeedUserAndPassword()
        {
            // Registry key of the application named support, whose AdminUser and AdminPassword
            // values hold the credentials.
            var supportPath = Path.Combine(InstalledBritetix.BritetixRegistryPath, "Applications", "support");
            using (var key = Registry.LocalMachine.CreateSubKey(supportPath))
                key.SetValue("AdminUser", "admin");
            // With only the user set, no credentials come back; both values are needed.
            Assert.Null(InstalledBritetix.AdminUserCredentials);

            using (var key = Registry.LocalMachine.CreateSubKey(supportPath))
                key.SetValue("AdminPassword", "geheim");
            var credentials = InstalledBritetix.AdminUserCredentials;
            // The domain is expected to be '.', the usual name for the local machine.
            Assert.Equal(new[] { "admin", ".", "geheim" }, new[] { credentials.User, credentials.Domain, credentials.Password });
            // Deletes the support key so that no other test sees the credentials.
            Registry.LocalMachine.DeleteSubKeyTree(supportPath);
        }

        [Fact]
        public void DeleteUnusedPackagesAndPurgeVoidApplications()
        {
            // alt is installed at 1.1 and weg is void, which decides which of their package
            // folders count as unused.
            PackageFixture.App("alt", "1.1");
            var weg = PackageFixture.App("weg", "void");
            try
            {
                Britetix.DeleteUnusedPackages();

                // Only the alt package that leads to the installed version 1.1 is expected to
                // stay; all of weg's packages go.
                Assert.False(Directory.Exists(Path.Combine(PackageFixture.Repository, "alt_0_1.0")));
                Assert.True(Directory.Exists(Path.Combine(PackageFixture.Repository, "alt_1.0_1.1")));
                Assert.False(Directory.Exists(Path.Combine(PackageFixture.Repository, "weg_0_1.0")));

                // Void applications lose their registry key, after which weg reads back as version
                // zero.
                Britetix.PurgeVoidApplications();

                Assert.Null(Registry.LocalMachine.OpenSubKey(Path.Combine(InstalledBritetix.BritetixRegistryPath, "Applications", "weg")));
                Assert.True(weg.Version.IsZero);
                Assert.True(PackageFixture.App("alt", "1.1").Version == ApplicationVersion.Parse("1.1"));
            }
            finally
            {
                // Rewrites the deleted packages so that later tests find the full repository.
                PackageFixture.LayOut();
            }
        }

        [Fact]
        public void ZipLogsPacksGaussIniTheRegistryAndTheLogsButTheSupportLog()
        {
            // Without a file name, GetLogPath gives the log folder itself.
            var logPath = Britetix.GetLogPath();
            var zipPath = Path.Combine(PackageFixture.Root, "support.zip");
            // With no log folder, ZipLogs returns an error message instead of throwing.
            DirectoryHelper.DeleteDirectoryIfExists(logPath);
            Assert.Equal("Das Log-Verzeichnis (" + logPath + ") existiert nicht.", Britetix.ZipLogs(zipPath));

            Directory.CreateDirectory(logPath);
            File.WriteAllText(Path.Combine(logPath, "kasse.log"), "kasse");
            File.WriteAllText(Path.Combine(logPath, "BritetixSupport.log"), "support");
            // An old archive sits at the target path and is expected to be replaced.
            File.WriteAllText(zipPath, "altes Archiv");

            // Null means the zip was written.
            Assert.Null(Britetix.ZipLogs(zipPath));

            using (var zip = ZipFile.OpenRead(zipPath))
            {
                // Sorted entry names: BritetixSupport.log is left out, gauss.ini is stored as
                // windows-gauss.ini, and the registry dump as registry.txt.
                Assert.Equal(new[] { "kasse.log", "registry.txt", "windows-gauss.ini" }, zip.Entries.Select(entry => entry.FullName).OrderBy(name => name));
                // The registry dump is text in "name = value" form, so the install path the
                // fixture set must appear in it.
                using (var reader = new StreamReader(zip.GetEntry("registry.txt").Open()))
                    Assert.Contains("InstallPath = " + InstallPath, reader.ReadToEnd());
            }
        }
    }
}
