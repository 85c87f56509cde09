/*
 * Provides one uninstall step, built from a composed package whose destination version matches the
 * installed version. Create filters out packages without an uninstall method. CreateBest picks the
 * preferred executable candidate for an application. TestRejection adds an install check and a
 * version check after the base class checks. Start either simulates the step by setting the
 * version to zero, or runs the package's uninstall while IncompleteTask marks the running step.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Quavavo.Britetix.Packages;
using Quavavo.Britetix.State;

namespace Quavavo.Britetix.Tasks
{
    internal sealed class UninstallTask : AbstractTask
    {
        #region Properties

        internal override TaskType Type => TaskType.Uninstall;

        #endregion Properties

        #region Constructor

        private UninstallTask(ComposedPackage package)
            : base(package, "Deinstallation")
        {
            // nix
        }

        #endregion Constructor

        #region static Functions

        /// <summary>
        /// Returns null instead of throwing when the package has no uninstall method; only a null
        /// package throws.
        /// </summary>
        public static UninstallTask Create(ComposedPackage package)
        {
            if (package == null)
            {
                throw new ArgumentNullException(nameof(package));
            }
            var prefix = $"{nameof(UninstallTask)}.Create({package}): ";
            if (!package.HasUninstallMethod)
            {
                Log.Debug(prefix + "Das Paket unterstützt die Uninstall-Methode nicht");
                return null;
            }
            return new UninstallTask(package);
        }

        /// <summary>
        /// The LINQ chain is deferred, so its comparer filter reads bestTask afresh for each
        /// package during the foreach. Each candidate must therefore beat the best task accepted so
        /// far, which is null at first. The last accepted task is returned, or null if none passed.
        /// </summary>
        public static UninstallTask CreateBest(BritetixApplication application)
        {
            UninstallTask bestTask = null;
            foreach (var task in application.AvailablePackages
                .Where(package => package.Signature.DestinationVersion == application.Version)
                .Where(package => package.HasUninstallMethod)
                .Where(package => UninstallPackageComparer.Instance.Compare(package, bestTask?.Package) > 0)
                .Select(Create)
                .Where(task => task != null && task.IsExecutable(application)))
                bestTask = task;
            return bestTask;
        }

        #endregion static Functions

        #region Functions

        /// <summary>
        /// Base class rejections take priority. Only when the base accepts are the not-installed
        /// check and the version check made, in that order.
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
            if (Package.Signature.DestinationVersion != application.Version)
            {
                Log.Debug(prefix + "Das Wartungspaket hat eine unpassende Version");
                return RejectionReason.PackageHasWrongVersion;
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
            // A task that is not executable is only logged, not refused; the step still runs.
            if (!IsExecutable(application))
                Log.Warning(prefix + "Dieser Schritt darf eigentlich nicht ausgeführt werden.");
            using (StatusUpdate("Deinstalliere Anwendung"))
            {
                // For any application that is not an InstalledApplication, only the version is set
                // to zero, so a planning sequence sees the uninstalled state. No package is
                // touched.
                if (!(application is InstalledApplication))
                {
                    // Bei einer Simulation muss die Zielversion gesetzt werden
                    application.Version = ApplicationVersion.Zero;
                    return TaskResult.Ok();
                }
                {
                    // The package is made local before the uninstall runs; a failure here returns
                    // before IncompleteTask is set.
                    var result = Package.MakeLocal(this);
                    if (!result.IsOk)
                        return result;
                }
                // Marks this task as running. If Uninstall fails, the method returns with the
                // marker still set.
                application.IncompleteTask = this;
                {
                    var result = Package.Uninstall(this, isSilent, isUnattended);
                    if (!result.IsOk)
                        return result;
                }
                // A version other than zero after a successful uninstall is only logged; the
                // result is still Ok.
                if (!application.Version.IsZero)
                    Log.Error(prefix + "Die Anwendungsversion (" + application.Version + ") wurde nicht wie erwartet auf " + ApplicationVersion.Zero + " gesetzt.");
                application.IncompleteTask = null;
                return TaskResult.Ok();
            }
        }

        #endregion Functions
    }
}
