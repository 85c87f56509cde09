/*
 * Provides one update step from a package's source version to its greater destination version.
 * Create accepts only packages with an update method and a valid version range. CreateBest uses
 * UpdatePackageComparer to pick the preferred executable package for the application's current
 * version. The two TestRejection overloads add version and dependency checks. Start either
 * simulates the step by setting the version to the destination, or runs the package update. The
 * sequence builders call CreateBest repeatedly, each time after starting the previous task on
 * their virtual application.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Quavavo.Britetix.Packages;
using Quavavo.Britetix.State;

namespace Quavavo.Britetix.Tasks
{
    internal sealed class UpdateTask : AbstractTask
    {
        #region Properties

        internal override TaskType Type => TaskType.Update;

        #endregion Properties

        #region Constructor

        /// <summary>
        /// Only reached through Create, which has already rejected a null destination version; that
        /// version is used in the description here.
        /// </summary>
        private UpdateTask(ComposedPackage package)
            : base(package, "Aktualisierung auf " + package.Signature.DestinationVersion)
        {
            // nix
        }

        #endregion Constructor

        #region static Functions

        /// <summary>
        /// Returns null rather than throwing for packages it cannot use. Example: packages from 2
        /// to 2 or from 3 to 2 are rejected and 2 to 3 is accepted, so every accepted task points
        /// to a higher version than its source.
        /// </summary>
        public static UpdateTask Create(ComposedPackage package)
        {
            if (package == null)
            {
                throw new ArgumentNullException(nameof(package));
            }
            var prefix = $"{nameof(UpdateTask)}.{nameof(Create)}({package}): ";
            if (!package.HasUpdateMethod)
            {
                Log.Error(prefix + "Das Paket unterstützt die Update-Methode nicht");
                return null;
            }
            if (package.Signature.DestinationVersion == null)
            {
                Log.Debug(prefix + "Das Paket hat keine gültige Zielversion");
                return null;
            }
            if (package.Signature.SourceVersion >= package.Signature.DestinationVersion)
            {
                Log.Debug(prefix + "Die Zielversion ist nicht größer als die Quellversion");
                return null;
            }
            return new UpdateTask(package);
        }

        /// <summary>
        /// As in UninstallTask.CreateBest, the deferred comparer filter sees bestTask as it changes
        /// during the foreach, so each candidate is compared against the best accepted so far. Here
        /// packages are matched on their source version rather than their destination. Returns null
        /// when no package fits, which ends the update loops in the sequence builders.
        /// </summary>
        public static UpdateTask CreateBest(BritetixApplication application)
        {
            UpdateTask bestTask = null;
            foreach (var task in application.AvailablePackages
                .Where(package => package.Signature.SourceVersion == application.Version)
                .Where(package => package.HasUpdateMethod)
                .Where(package => UpdatePackageComparer.Instance.Compare(package, bestTask?.Package) > 0)
                .Select(Create)
                .Where(task => task != null && task.IsExecutable(application)))
                bestTask = task;
            return bestTask;
        }

        #endregion static Functions

        #region Functions

        /// <summary>
        /// Runs after the base checks. Nothing installed, or a source version other than the
        /// current one, both reject the task.
        /// </summary>
        protected override RejectionReason TestRejection(BritetixApplication application)
        {
            {
                var innerRejection = base.TestRejection(application);
                if (innerRejection != RejectionReason.None)
                    return innerRejection;
            }
            var prefix = $"{GetType().Name}({Package}).{nameof(TestRejection)}({application}): ";
            if (application.Version.IsZero)
            {
                Log.Debug(prefix + "Die Anwendung ist nicht installiert");
                return RejectionReason.ApplicationNotInstalled;
            }
            if (Package.Signature.SourceVersion != application.Version)
            {
                Log.Debug(prefix + "Das Paket hat eine unpassende Quellversion für ein Update");
                return RejectionReason.PackageHasWrongVersion;
            }
            return RejectionReason.None;
        }

        /// <summary>
        /// Adds a dependency check against the Britetix instance after the base checks, separate
        /// from the application-based overload above.
        /// </summary>
        internal override RejectionReason TestRejection(AbstractBritetix britetix)
        {
            {
                var innerRejection = base.TestRejection(britetix);
                if (innerRejection != RejectionReason.None)
                    return innerRejection;
            }
            var prefix = $"{GetType().Name}({Package}).{nameof(TestRejection)}(): ";
            if (!britetix.CheckDependencies(Package.Dependencies))
            {
                Log.Debug(prefix + "Für das Paket sind nicht alle Abhängigkeiten erfüllt");
                return RejectionReason.UnsatisfiedDependencies;
            }
            return RejectionReason.None;
        }

        /// <summary>
        /// Versucht, einen Installationsschritt auf die erwartete Anwendung auszuführen.
        /// </summary>
        /// <remarks>
        /// Diese Funktion existiert separat in UninstallTask und UpdateTask,
        /// weil der Typ des Pakets, worauf der Erfolg dieser Operation (die Änderung der Anwendungsversion) basiert,
        /// statisch ist.
        /// </remarks>
        /// <param name="application">Das Zielsystem.</param>
        /// <param name="isSilent">Gibt an, ob kein Dialog erwünscht ist.</param>
        /// <param name="isUnattended">Gibt an, ob keine Mitbenutzer an der Konsole sind.</param>
        /// <returns>Ein Fehlercode, falls was schiefgeht; oder 0 im Erfolgsfall.</returns>
        public override TaskResult Start(BritetixApplication application, bool isSilent, bool isUnattended)
        {
            if (application == null)
                throw new ArgumentNullException(nameof(application));
            var prefix = $"{GetType().Name}({Package}).{nameof(Start)}({application}): ";
            // Non-executable tasks are logged and run anyway.
            if (!IsExecutable(application))
                Log.Warning(prefix + "Dieser Schritt darf eigentlich nicht ausgeführt werden.");
            using (StatusUpdate("Aktualisiere Anwendung"))
            {
                // Simulation path: the version jumps to the destination, or to Void when none is
                // set, and no package is accessed.
                if (!(application is InstalledApplication))
                {
                    // Bei einer Simulation muss die Zielversion gesetzt werden
                    application.Version = Package.Signature.DestinationVersion ?? ApplicationVersion.Void;
                    return TaskResult.Ok();
                }
                {
                    // The package is made local first; a failure here leaves IncompleteTask
                    // untouched.
                    var result = Package.MakeLocal(this);
                    if (!result.IsOk)
                        return result;
                }
                // Set only for the duration of the real update and cleared after success. If
                // Update fails, the method returns with it still set.
                application.IncompleteTask = this;
                {
                    var result = Package.Update(this, isSilent, isUnattended);
                    if (!result.IsOk)
                        return result;
                }
                // A version mismatch after the update is logged as an error, but the method still
                // returns Ok.
                if (application.Version != Package.Signature.DestinationVersion)
                    Log.Error(prefix + "Die Anwendungsversion (" + application.Version + ") wurde nicht wie erwartet auf " + Package.Signature.DestinationVersion + " gesetzt.");
                application.IncompleteTask = null;
                return TaskResult.Ok();
            }
        }

        #endregion Functions
    }
}
