using Quavavo.Britetix.Packages;
using Quavavo.Britetix.State;
using System;
using System.IO;
using System.Linq;

namespace Quavavo.Britetix.Tasks
{
    /// <summary>
    /// Records a backup of the application's current version. CreateBest chooses which package
    /// supplies it.
    /// </summary>
    internal sealed class BackupTask : AbstractTask
    {
        public readonly string BackupPath;

        internal override TaskType Type => TaskType.Backup;

        private BackupTask(ComposedPackage package, string backupBasePath) : base(package, "Datensicherung")
        {
            // Without a base path, the internal backup path is used. Otherwise the folder is
            // "<ApplicationName>-<version>" under the base. In both cases a missing destination
            // version counts as ApplicationVersion.Zero.
            BackupPath = backupBasePath == null
                ? InstalledBritetix.GetInternalBackupPath(package.Signature.ApplicationName,
                                                     package.Signature.DestinationVersion ?? ApplicationVersion.Zero)
                : Path.Combine(backupBasePath,
                               package.Signature.ApplicationName + "-" +
                               (package.Signature.DestinationVersion ?? ApplicationVersion.Zero));
        }

        /// <param name="backupBasePath">
        /// If <code>null</code>, determine backup path dynamically from application name and destination version;
        /// otherwise specify backup path statically (e.g for unit testing).
        /// </param>
        /// <returns>
        /// <list type="table">
        /// <item> <term><code>null</code></term>
        ///  <description>if package does not provide backup method</description> </item>
        /// <item> <term><code>BackupTask instance</code></term>
        ///  <description>if backup method is available</description> </item>
        /// </list>
        /// </returns>
        public static BackupTask Create(ComposedPackage package, string backupBasePath)
        {
            if (package == null)
            {
                throw new ArgumentNullException(nameof(package));
            }

            string prefix = $"{nameof(BackupTask)}.{nameof(Create)}({package}): ";

            // Returning null instead of throwing lets CreateBest skip such packages.
            if (!package.HasBackupMethod)
            {
                Log.Debug(prefix + "Das Paket unterstützt die Backup-Methode nicht");
                return null;
            }

            return new BackupTask(package, backupBasePath);
        }

        /// <summary>
        /// Returns the executable backup task with the best backup package. If there is no such backup task,
        /// returns <code>null</code>.
        /// </summary>
        /// <remarks>
        /// <para>
        /// A package is considered for our application iff its signature denotes our application's installed version
        /// as destination version and it provides the package method <b>Backup</b>; the resulting task must be
        /// executable.
        /// </para>
        ///
        /// <para>
        /// The best package is determined with <see cref="BackupPackageComparer"/>.
        /// </para>
        ///
        /// <para>
        /// If the application is a - installed - <see cref="InstalledApplication"/>, invoking this task triggers the
        /// <c>MakeLocal</c> method of the package, which may copy the package from a share.
        /// </para>
        /// </remarks>
        public static BackupTask CreateBest(BritetixApplication application, string backupBasePath)
        {
            BackupTask bestTask = null;
            // The Where clause reads bestTask lazily, so each package is compared with the best
            // found so far. Materialising the query first would compare every package with null.
            // Packages that do not beat the current best are skipped, and so are tasks that are
            // not executable.
            foreach (BackupTask task in application.AvailablePackages
                                                   .Where(package => package.Signature.DestinationVersion == application.Version)
                                                   .Where(package => package.HasBackupMethod)
                                                   .Where(package => BackupPackageComparer.Instance
                                                                             .Compare(package,
                                                                                      bestTask?.Package) > 0)
                                                   .Select(package => Create(package, backupBasePath))
                                                   .Where(tsk => tsk?.IsExecutable(application) ?? false))
            {
                bestTask = task;
            }
            return bestTask;
        }

        protected override RejectionReason TestRejection(BritetixApplication application)
        {
            RejectionReason result = base.TestRejection(application);
            if (result != RejectionReason.None)
            {
                return result;
            }

            string prefix = $"{GetType().Name}({Package}).{nameof(TestRejection)}({application}): ";
            // A zero version means the application is not installed, so there is nothing to back
            // up.
            if (application.Version.IsZero)
            {
                Log.Debug(prefix + "Die Anwendung ist nicht installiert");
                return RejectionReason.ApplicationNotInstalled;
            }

            // Repeats the CreateBest filter, so a task made through Create alone is checked the
            // same way.
            if (Package.Signature.DestinationVersion != application.Version)
            {
                Log.Debug(prefix + "Das Wartungspaket hat eine unpassende Version");
                return RejectionReason.PackageHasWrongVersion;
            }

            return RejectionReason.None;
        }

        public override TaskResult Start(BritetixApplication application, bool isSilent, bool isUnattended)
        {
            if (application == null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            string prefix = $"{GetType().Name}({Package}).{nameof(Start)}({application}): ";
            // A task that is not executable still runs; only a warning is logged.
            if (!IsExecutable(application))
            {
                Log.Warning(prefix + "Dieser Schritt darf eigentlich nicht ausgeführt werden.");
            }

            using (StatusUpdate("Erstelle Datensicherung"))
            {
                // Only an InstalledApplication gets the package made local and the backup run. For
                // any other application, only the Backup record below changes.
                if (application is InstalledApplication)
                {
                    // MakeLocal must succeed first, since it may copy the package from a share. On
                    // any failure its result is returned and no Backup is recorded.
                    TaskResult makeLocalResult = Package.MakeLocal(this);
                    if (!makeLocalResult.IsOk)
                    {
                        return makeLocalResult;
                    }

                    TaskResult backupResult = Package.Backup(this, BackupPath, isSilent, isUnattended);
                    if (!backupResult.IsOk)
                    {
                        return backupResult;
                    }
                }

                // Replaces any earlier Backup. RestoreTask later requires this version not to
                // exceed the application's version.
                application.Backup = new Backup(application.ApplicationName,
                                                Package.Signature.DestinationVersion ?? ApplicationVersion.Zero,
                                                BackupPath);
                return TaskResult.Ok();
            }
        }
    }
}
