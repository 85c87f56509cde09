/*
 * Serves a set of packages from a local StaticServer and checks that install and update take them
 * from it. The test also checks that a download failure is reported to the user and leaves nothing
 * behind. The third package on the server is left incomplete, so the first two steps succeed and
 * the third fails. Version 0 is installed to 1.0, then updated to 1.1, then the update to 1.2
 * fails.
 */
using System.IO;
using Quavavo.Britetix.Packages;
using Quavavo.Britetix.State;
using Quavavo.Britetix.Tasks;
using Xunit;

namespace Quavavo.Britetix.Tests
{
    [Collection(BritetixCollection.Name)]
    public sealed class UpdateServerTests
    {
        [Fact]
        public void PackagesOfTheUpdateServerAreDownloadedCheckedAndRun()
        {
            var serverDirectory = Path.Combine(PackageFixture.Root, "updateserver");
            foreach (var signature in new[] { "netz_0_1.0", "netz_1.0_1.1", "netz_1.1_1.2" })
                PackageFixture.WritePackage(serverDirectory, signature, PackageFixture.Ini(PackageFixture.AllMethods));
            // Without its DLL, netz_1.1_1.2 on the server is incomplete, which makes the last
            // update below fail.
            File.Delete(Path.Combine(serverDirectory, "netz_1.1_1.2", "Quavavo.Britetix.dll"));
            // The list also names netz_1.2_1.3, for which no folder exists on the server.
            File.WriteAllLines(Path.Combine(serverDirectory, "packages.txt"), new[] { "netz_0_1.0", "netz_1.0_1.1", "netz_1.1_1.2", "netz_1.2_1.3" });

            var application = PackageFixture.App("netz", "0");
            using (var server = new StaticServer(serverDirectory))
            {
                // The shared instance keeps the server URL only while the package list loads, and
                // the finally block clears it even if loading throws.
                InstalledBritetix.Instance.UpdateUrl = server.Url;
                try
                {
                    InstalledBritetix.Instance.LoadAvailablePackages();
                }
                finally
                {
                    InstalledBritetix.Instance.UpdateUrl = null;
                }

                var install = InstallTask.CreateBest(application);
                // The best install package is the copy from the server.
                Assert.Equal(Locality.Http, install.Package.Locality);
                Assert.True(install.Start(InstalledBritetix.Instance, true, true).IsOk);
                Assert.Equal(ApplicationVersion.Parse("1.0"), application.Version);
                Assert.True(File.Exists(Path.Combine(PackageFixture.Repository, "netz_0_1.0", "netz_0_1.0.exe")));

                // The local copy of netz_1.0_1.1 is damaged: the server's takes its place.
                Assert.True(UpdateTask.CreateBest(application).Start(InstalledBritetix.Instance, true, true).IsOk);
                Assert.Equal(ApplicationVersion.Parse("1.1"), application.Version);

                var result = UpdateTask.CreateBest(application).Start(InstalledBritetix.Instance, true, true);
                Assert.Equal("Fehler beim Herunterladen von Testanwendung (netz_1.1_1.2)", result.UserMessage);
                // The failed download leaves no folder for that package in the repository.
                Assert.False(Directory.Exists(Path.Combine(PackageFixture.Repository, "netz_1.1_1.2")));
            }
            // After the server is disposed, the downloaded netz_0_1.0 is removed before
            // PackageFixture.LayOut runs.
            DirectoryHelper.DeleteDirectoryIfExists(Path.Combine(PackageFixture.Repository, "netz_0_1.0"));
            PackageFixture.LayOut();
        }
    }
}
