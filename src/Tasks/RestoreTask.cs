/*
 * Builds and runs data-restore tasks for packages that carry a restore method and whose
 * signature's destination version equals the application's version. CreateBest filters the
 * available packages, ranks them with RestorePackageComparer and keeps the best one that passes
 * IsExecutable. IsExecutable relies on TestRejection, which adds installation, version and backup
 * checks to the base checks. Start makes the package local, marks the application with this task
 * while restoring from the backup path, and clears the backup once that succeeds.
 */
namespace Quavavo.Britetix.Tasks
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Quavavo.Britetix.Packages;
    using Quavavo.Britetix.State;

    /// <summary>
    /// Aufgabe zur Datenwiederherstellung
    /// </summary>
    internal sealed class RestoreTask : AbstractTask
    {
        internal override TaskType Type => TaskType.Restore;

        private RestoreTask(ComposedPackage package) : base(package, "Datenwiederherstellung")
        {
        }

        /// <summary>
        /// Throws on a null package and returns null, not a task, when the package has no restore
        /// method, so callers must handle null.
        /// </summary>
        public static RestoreTask Create(ComposedPackage package)
        {
            if (package == null)
            {
                throw new ArgumentNullException("package");
            }
            string methodTag = $"{nameof(RestoreTask)}.{nameof(RestoreTask.Create)}({package}): ";

            if (!package.HasRestoreMethod)
            {
                Log.Debug(methodTag + $"Das Paket unterstützt die Restore-Methode nicht");
                return null;
            }

            return new RestoreTask(package);
        }

        /// <summary>
        /// Returns null when no package qualifies.
        /// </summary>
        public static RestoreTask CreateBest(BritetixApplication application)
        {
            RestoreTask bestTask = null;
            IEnumerable<ComposedPackage> targetPackages =
                application
                    .AvailablePackages
                    .Where(package => package.Signature.DestinationVersion == application.Version)
                    // Nur “RestoreMethods” signalisieren dass sie während des Updates Daten wiederherstellen/setzen.
                    .Where(package => package.HasRestoreMethod);

            // The filter reads bestTask lazily, so each package is compared with the best task
            // found so far. For the first package bestTask is null and the comparer returns 1, so
            // it is always tried. A package replaces the current best only if it ranks higher and
            // its task is executable.
            foreach (RestoreTask task in targetPackages
                .Where(package => RestorePackageComparer.Instance.Compare(package, bestTask?.Package) > 0)
                .Select(RestoreTask.Create)
                .Where(task => task?.IsExecutable(application) ?? false))
            {
                bestTask = task;
            }

            return bestTask;
        }

        /// <summary>
        /// Base rejections are reported first; after that the order of the checks decides which
        /// reason is returned when several apply.
        /// </summary>
        protected override RejectionReason TestRejection(BritetixApplication application)
        {
            RejectionReason result = base.TestRejection(application);

            if (result != RejectionReason.None)
            {
                return result;
            }

            string methodTag = $"{this.GetType().Name}({this.Package}).{nameof(RestoreTask.TestRejection)}({application}): ";
            if (application.Version.IsZero)
            {
                Log.Debug(methodTag + "Die Anwendung ist nicht installiert");
                return RejectionReason.ApplicationNotInstalled;
            }
            if (Package.Signature.DestinationVersion != application.Version)
            {
                Log.Debug(methodTag + "Das Wartungspaket hat eine unpassende Version");
                return RejectionReason.PackageHasWrongVersion;
            }

            Backup backup = application.Backup;

            if (backup == null)
            {
                Log.Debug(methodTag + $"Für die Anwendung existiert keine externe Datensicherung");
                return RejectionReason.ApplicationHasNoBackup;
            }
            // A backup with the same or a lower version than the application is accepted; only a
            // higher one is rejected.
            if (backup.Version > application.Version)
            {
                Log.Debug(methodTag + $"Die externe Datensicherung hat einen zu hohen Versionsstand ({backup.Version})");
                return RejectionReason.ApplicationHasWrongBackupVersion;
            }

            return RejectionReason.None;
        }

        public override TaskResult Start(BritetixApplication application, bool isSilent, bool isUnattended)
        {
            if (application == null)
            {
                throw new ArgumentNullException("application");
            }
            string methodTag = $"{nameof(RestoreTask)}({this.Package}).{nameof(RestoreTask.Start)}({application}): ";

            // A failed check only logs a warning; the restore still runs.
            if (!this.IsExecutable(application))
            {
                Log.Warning(methodTag + "Dieser Schritt darf eigentlich nicht ausgeführt werden.");
            }

            using (StatusUpdate("Stelle Daten wieder her"))
            {
                // MakeLocal and Restore run only for an InstalledApplication; any other
                // application only has its backup cleared.
                if (application is InstalledApplication)
                {
                    TaskResult makeLocalResult = this.Package.MakeLocal(this);

                    if (!makeLocalResult.IsOk)
                    {
                        return makeLocalResult;
                    }

                    // The marker is cleared only after a successful restore, so a failure leaves
                    // IncompleteTask set and, by returning early, also leaves Backup in place.
                    application.IncompleteTask = this;

                    TaskResult restoreResult = this.Package.Restore(this, application.Backup.Path, isSilent, isUnattended);

                    if (!restoreResult.IsOk)
                    {
                        return restoreResult;
                    }

                    application.IncompleteTask = null;

                }

                // Reached only on success or for an application that is not an
                // InstalledApplication.
                application.Backup = null;

                return TaskResult.Ok();
            }
        }
    }
}
