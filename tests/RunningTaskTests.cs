/*
 * Runs tasks for real: each task starts the package's installer exe from its folder, and the tests
 * check the versions and backups it leaves behind and the errors reported when an installer fails
 * or a package fails its hash check. Run first has Optimize check the sequence, then starts the
 * tasks stage by stage in the order Retry, Pre, Main, Post, and records the application's version
 * after each one.
 */
using System.IO;
using System.Linq;
using Quavavo.Britetix.State;
using Quavavo.Britetix.Tasks;
using Quavavo.Britetix.Tasks.Sequences;
using Xunit;

namespace Quavavo.Britetix.Tests
{
    [Collection(BritetixCollection.Name)]
    public sealed class RunningTaskTests
    {
        private static readonly ApplicationVersion V10 = ApplicationVersion.Parse("1.0").Value;
        private static readonly ApplicationVersion V11 = ApplicationVersion.Parse("1.1").Value;

        /// <summary>Starts each task of the sequence on the installed system, as a caller does, and returns the versions after each.</summary>
        private static string[] Run(TaskSequence sequence, BritetixApplication application)
        {
            // Any rejection fails the test before a single task runs.
            Assert.Empty(sequence.Optimize(InstalledBritetix.Instance).SelectMany(stage => stage.Value));
            return new[] { Stage.Retry, Stage.Pre, Stage.Main, Stage.Post }.SelectMany(stage => sequence[stage]).Select(task =>
            {
                var result = task.Start(InstalledBritetix.Instance, true, false);
                Assert.True(result.IsOk, result.ToString());
                // Each entry is the task followed by the version afterwards, for example
                // Install:lauf_0_1.0=1.0.
                return task + "=" + application.Version;
            }).ToArray();
        }

        [Fact]
        public void InstallUpdateBackupUninstallAndRestoreRunThePackagesInstallers()
        {
            // lauf has the packages 0_1.0 and 1.0_1.1, so the install ends at 1.1.
            var application = PackageFixture.App("lauf", "0");
            var backupBase = Path.Combine(PackageFixture.Root, "backup");

            Assert.Equal(new[] { "Install:lauf_0_1.0=1.0", "Update:lauf_1.0_1.1=1.1" }, Run(InstallTaskSequence.Create(application), application));

            // Already at 1.1, the backup needs no update and uses the package that reaches 1.1;
            // its installer writes version.txt into the backup folder.
            Assert.Equal(new[] { "Backup:lauf_1.0_1.1=1.1" }, Run(BackupTaskSequence.Create(application, backupBase), application));
            // The task records the backup along with the version it was taken at.
            Assert.Equal(V11, application.Backup.Version);
            Assert.Equal("1.1", File.ReadAllText(Path.Combine(application.Backup.Path, "version.txt")));

            Assert.True(UninstallTask.CreateBest(application).Start(InstalledBritetix.Instance, true, true).IsOk);
            Assert.True(application.Version.IsZero);

            // Installing with a backup present inserts a Restore at 1.1, after which both the
            // backup and any incomplete task are cleared.
            Assert.Equal(new[] { "Install:lauf_0_1.0=1.0", "Update:lauf_1.0_1.1=1.1", "Restore:lauf_1.0_1.1=1.1", }, Run(InstallTaskSequence.Create(application), application));
            Assert.Null(application.Backup);
            Assert.Null(application.IncompleteTask);
        }

        [Fact]
        public void AFailingInstallerEndsInTheTasksErrorAndLeavesTheTaskIncomplete()
        {
            // This backup folder does not exist, so the installer's Restore finds no version.txt
            // and exits with 1.
            var application = PackageFixture.App("lauf", "1.1", new Backup((ApplicationName)"lauf", V11, Path.Combine(PackageFixture.Root, "fehlt")));
            var restore = RestoreTask.CreateBest(application);

            var result = restore.Start(InstalledBritetix.Instance, true, true);

            Assert.True(result.IsError);
            Assert.Equal("Fehler bei der Datenwiederherstellung von Testanwendung (1.1)", result.UserMessage);
            // A failed task keeps the status Fehler and remains the application's incomplete task
            // until it is cleared.
            Assert.Equal("Fehler", restore.Status);
            Assert.Same(restore, application.IncompleteTask);
            // Cleared so that later tests of lauf do not see it.
            application.IncompleteTask = null;

            // The scheitern package ships a different installer binary, and its uninstall is
            // expected to fail.
            var uninstall = UninstallTask.CreateBest(PackageFixture.App("scheitern", "1.1"));
            Assert.Equal("Fehler bei der Deinstallation von Testanwendung (1.1)", uninstall.Start(InstalledBritetix.Instance, true, true).UserMessage);
        }

        [Fact]
        public void APackageThatDoesNotMatchItsHashIsNotRun()
        {
            // kaputt's exe was changed after its hash was written.
            var application = PackageFixture.App("kaputt", "0");
            var install = InstallTask.CreateBest(application);

            var result = install.Start(InstalledBritetix.Instance, true, true);

            Assert.True(result.IsError);
            Assert.StartsWith("Ein Paket für die Anwendung 'Testanwendung' (kaputt_0_1.0) ist beschädigt", result.UserMessage);
            // The installer never runs, so the version stays zero and no incomplete task is left.
            Assert.True(application.Version.IsZero);
            Assert.Null(application.IncompleteTask);
        }
    }
}
