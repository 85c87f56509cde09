/*
 * Checks how the local repository is read: LoadAvailablePackages over the packages PackageFixture
 * wrote, and LocalPackageRepository.CreateFromIni's checks of a signature against its ini.
 */
using System.Linq;
using Quavavo.Britetix.Packages;
using Quavavo.Britetix.State;
using Xunit;

namespace Quavavo.Britetix.Tests
{
    [Collection(BritetixCollection.Name)]
    public sealed class RepositoryTests
    {
        [Fact]
        public void LoadAvailablePackagesReadsTheLocalRepositoryAndSkipsIgnoredIncompleteAndForeignPackages()
        {
            // Loaded again here, so the result does not rely on the fixture's own load.
            InstalledBritetix.Instance.LoadAvailablePackages();

            // The upper-case name still finds lesen, since application names compare without
            // regard to case.
            var application = InstalledApplication.Get((ApplicationName)"LESEN");
            // Of the five lesen folders, only the plain install package is expected to load.
            Assert.Equal(new[] { "lesen_0_1.0" }, application.AvailablePackages.Select(package => package.Signature.ToString()));
            Assert.Equal("Testanwendung", application.Caption);
            Assert.Contains(InstalledBritetix.Instance.Applications, app => app.ApplicationName == (ApplicationName)"plan");
        }

        [Fact]
        public void CreateFromIniChecksTheSignature()
        {
            var ini = new IniFile(PackageFixture.Ini("Install"));
            // Expected to be rejected: a source that is not a number, a missing destination, a
            // source equal to the destination, and a void destination.
            foreach (var signature in new[] { "probe_x_1.0", "probe_0", "probe_1.0_1.0", "probe_0_void" })
                Assert.Null(LocalPackageRepository.CreateFromIni(InstalledBritetix.LocalPackageRepository, PackageSignature.FromString(signature), ini, Groups.Client, ""));

            // A trailing comment after the versions is accepted, and NoComment drops it.
            var package = LocalPackageRepository.CreateFromIni(InstalledBritetix.LocalPackageRepository, PackageSignature.FromString("probe_0_1.0_Kommentar"), ini, Groups.Client, "");
            Assert.Equal(Methods.Install, package.Methods);
            Assert.Equal("probe_0_1.0", package.Signature.NoComment.ToString());
        }
    }
}
