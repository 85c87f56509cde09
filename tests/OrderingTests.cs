/*
 * Tests TaskSequence.Optimize, which orders the tasks of combined sequences by dependency and
 * rejects tasks whose dependencies are not met. The zusatz package depends on basis=1.0 through
 * its ini.
 */
using System.Linq;
using Quavavo.Britetix.State;
using Quavavo.Britetix.Tasks;
using Quavavo.Britetix.Tasks.Sequences;
using Xunit;

namespace Quavavo.Britetix.Tests
{
    [Collection(BritetixCollection.Name)]
    public sealed class OrderingTests
    {
        [Fact]
        public void OptimizeUninstallsTheDependentBeforeItsBaseAndInstallsItAfter()
        {
            var basis = PackageFixture.App("basis", "1.0");
            var zusatz = PackageFixture.App("zusatz", "1.0");
            var sequence = new TaskSequence();
            // The dependent application is added first, so the expected order below has to come
            // from Optimize and not from the order of adding.
            sequence.Add(ReinstallTaskSequence.Create(zusatz));
            sequence.Add(ReinstallTaskSequence.Create(basis));

            var rejections = sequence.Optimize(InstalledBritetix.Instance);

            // Optimize returns the rejections for each stage; here every stage is expected to be
            // empty.
            Assert.All(rejections.Values, stage => Assert.Empty(stage));
            Assert.Equal("Pre(Uninstall:zusatz_0_1.0 > Uninstall:basis_0_1.0) | Main(Install:basis_0_1.0 > Install:zusatz_0_1.0)", sequence.ToString());
        }

        [Fact]
        public void OptimizeRejectsATaskWhoseDependencyIsNotMet()
        {
            // With basis at 0, zusatz's dependency basis=1.0 is unmet, because the sequence
            // installs only zusatz.
            PackageFixture.App("basis", "0");
            var sequence = InstallTaskSequence.Create(PackageFixture.App("zusatz", "0"));

            // Each rejection is a pair of the task and its reason.
            var rejection = sequence.Optimize(InstalledBritetix.Instance)[Stage.Main].Single();

            Assert.Equal("Install:zusatz_0_1.0", rejection.Item1.ToString());
            Assert.Equal(RejectionReason.UnsatisfiedDependencies, rejection.Item2);
        }
    }
}
