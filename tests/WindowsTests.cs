/*
 * Checks that shortcuts are written as key=value lines and removed again, and that
 * RegSvr.UpdateSystemDll keeps the newer of two file versions. Every path is relative to the
 * working folder.
 */
using System.Diagnostics;
using System.IO;
using Quavavo.Britetix.Windows;
using Xunit;

namespace Quavavo.Britetix.Tests
{
    /// <summary>Under Mono the Windows folders are empty: shortcuts and system DLLs land relative to the working folder.</summary>
    [Collection(BritetixCollection.Name)]
    public sealed class WindowsTests
    {
        [Fact]
        public void StartMenuAndDesktopShortcutsAreWrittenAndDeleted()
        {
            var item = new StartMenuItem
            {
                ShortcutLocation = "Quavavo Testmenü",
                Description = "Kasse",
                TargetPath = "/opt/quavavo/kasse/kasse.exe",
                Arguments = "--filiale 3",
                IconLocation = "/opt/quavavo/kasse/kasse.ico",
            };

            item.CreateForAllUsers();

            // Two values are derived. IconLocation gets ",0" appended, and WorkingDirectory is the
            // target's folder, /opt/quavavo/kasse. The file is named after Description with
            // ".lnk", inside ShortcutLocation.
            Assert.Equal(new[]
            {
                "Target=/opt/quavavo/kasse/kasse.exe", "Arguments=--filiale 3", "Description=Kasse",
                "IconLocation=/opt/quavavo/kasse/kasse.ico,0", "WorkingDirectory=/opt/quavavo/kasse",
            }, File.ReadAllLines(Path.Combine("Quavavo Testmenü", "Kasse.lnk")));

            item.DeleteForAllUsers();
            // Deleting the shortcut also removes its menu folder.
            Assert.False(Directory.Exists("Quavavo Testmenü"));

            // An empty Kasse.lnk in the working folder is enough to check that the desktop variant
            // deletes it.
            File.WriteAllText("Kasse.lnk", "");
            item.AsDesktopItem.DeleteForAllUsers();
            Assert.False(File.Exists("Kasse.lnk"));
        }

        [Fact]
        public void UpdateSystemDllReplacesOnlyAnOlderFileVersion()
        {
            // The two assemblies of the test libraries serve as DLLs of different file versions.
            // The assertion makes sure only the minor part orders them.
            var older = typeof(Xunit.Abstractions.ITest).Assembly.Location;
            var newer = typeof(Assert).Assembly.Location;
            Assert.True(FileVersionInfo.GetVersionInfo(newer).FileMinorPart > FileVersionInfo.GetVersionInfo(older).FileMinorPart);
            var source = Path.Combine(PackageFixture.Root, "dlls");
            Directory.CreateDirectory(source);
            try
            {
                File.Copy(older, "probe.dll", true);
                File.Copy(newer, Path.Combine(source, "probe.dll"), true);
                // The source copy is newer, so it replaces the installed probe.dll.
                RegSvr.UpdateSystemDll(source, "probe.dll");
                Assert.Equal(File.ReadAllBytes(newer), File.ReadAllBytes("probe.dll"));

                // Now the source copy is older, so the installed newer bytes must stay.
                File.Copy(older, Path.Combine(source, "probe.dll"), true);
                RegSvr.UpdateSystemDll(source, "probe.dll");
                Assert.Equal(File.ReadAllBytes(newer), File.ReadAllBytes("probe.dll"));
            }
            finally
            {
                // Only the working-folder copy is deleted; the dlls folder stays under the fixture
                // root.
                File.Delete("probe.dll");
            }
        }
    }
}
