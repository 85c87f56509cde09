/*
 * Checks the task sequences that planning builds, compared as text: stages are written as Pre(...)
 * | Main(...), tasks are joined by '>', and each task shows as type:signature. Each test sets the
 * version and backup it needs through PackageFixture.App; the plan packages lead from 0 through
 * 1.0 and 1.1 to 1.2.
 */
using Quavavo.Britetix.State;
using Quavavo.Britetix.Tasks;
using Quavavo.Britetix.Tasks.Sequences;
using Xunit;

namespace Quavavo.Britetix.Tests
{
    [Collection(BritetixCollection.Name)]
    public sealed class PlanningTests
    {
        /// <summary>
        /// A backup of plan at the given version; the path is only a value here, because these
        /// tests build sequences without running them.
        /// </summary>
        private static Backup BackupAt(string version) => new Backup((ApplicationName)"plan", ApplicationVersion.Parse(version).Value, "/tmp/plan");

        [Fact]
        public void InstallOfAnApplicationWithABackupUpdatesToTheBackupRestoresAndUpdatesFurther()
        {
            var application = PackageFixture.App("plan", "0", BackupAt("1.1"));

            // With a backup at 1.1, the install stops at 1.1 for a Restore that uses the package
            // reaching 1.1, then updates on to the newest version.
            Assert.Equal("Main(Install:plan_0_1.0 > Update:plan_1.0_1.1 > Restore:plan_1.0_1.1 > Update:plan_1.1_1.2)",
                InstallTaskSequence.Create(application).ToString());
            Assert.True(InstallTaskSequence.IsAllowed(application));
            Assert.False(ReinstallTaskSequence.IsAllowed(application));
            Assert.False(RepairTaskSequence.IsAllowed(application));
            // A backup is not allowed for an application that is not installed.
            Assert.False(BackupTaskSequence.IsAllowed(application, null));
            Assert.True(NoneTaskSequence.IsAllowed());
        }

        [Fact]
        public void ReinstallRepairAndBackupOfAnInstalledApplication()
        {
            var application = PackageFixture.App("plan", "1.1");

            Assert.Equal("Pre(Uninstall:plan_1.0_1.1) | Main(Install:plan_0_1.0 > Update:plan_1.0_1.1 > Update:plan_1.1_1.2)",
                ReinstallTaskSequence.Create(application).ToString());
            // Repair backs up and uninstalls in Pre, then reinstalls and restores at the current
            // version 1.1 before updating further.
            Assert.Equal("Pre(Backup:plan_1.0_1.1 > Uninstall:plan_1.0_1.1) | Main(Install:plan_0_1.0 > Update:plan_1.0_1.1 > Restore:plan_1.0_1.1 > Update:plan_1.1_1.2)",
                RepairTaskSequence.Create(application).ToString());
            // A backup first updates to the newest version, then backs up using that package.
            Assert.Equal("Main(Update:plan_1.1_1.2 > Backup:plan_1.1_1.2)", BackupTaskSequence.Create(application, "/tmp").ToString());
            Assert.False(InstallTaskSequence.IsAllowed(application));
            Assert.True(ReinstallTaskSequence.IsAllowed(application));
            Assert.True(RepairTaskSequence.IsAllowed(application));
            Assert.True(BackupTaskSequence.IsAllowed(application, "/tmp"));
            // Building sequences leaves the installed version unchanged.
            Assert.Equal(ApplicationVersion.Parse("1.1"), application.Version);
        }

        [Fact]
        public void OfPackagesOfTheSameTimeTheHigherDestinationVersionIsInstalled()
        {
            // 1.10 wins over 1.9 because versions compare number by number, and the path then
            // continues from 1.10.
            Assert.Equal("Main(Install:wahl_0_1.10 > Update:wahl_1.10_2.10)", InstallTaskSequence.Create(PackageFixture.App("wahl", "0")).ToString());
        }

        [Fact]
        public void ABackupAboveTheReachableVersionsCannotBeRestored()
        {
            var application = PackageFixture.App("plan", "0", BackupAt("1.3"));

            // No package path reaches 1.3, so Create returns null.
            Assert.Null(InstallTaskSequence.Create(application));
            Assert.False(InstallTaskSequence.IsAllowed(application));
        }
    }
}
