/*
 * Builds and runs tasks that install a package onto an application that has no installed version
 * yet. Create accepts only packages with an Install method whose signature goes from a zero source
 * version to a real destination version. CreateBest walks the application's available packages and
 * keeps the best executable one according to InstallPackageComparer. Rejection checks require a
 * matching application name, an uninstalled application and satisfied dependencies. Start either
 * just records the version, for applications that are not InstalledApplication, or localizes and
 * installs the package while recording itself as the application's incomplete task.
 */
using System;
using System.Linq;
using Quavavo.Britetix.Packages;
using Quavavo.Britetix.State;

namespace Quavavo.Britetix.Tasks
{
    /// <summary>
    /// Commonly references an <c>Install</c>-Method, but may also reference an <c>InstallVoid</c>-Method.
    /// </summary>
    internal sealed class InstallTask : AbstractTask
    {
        internal override TaskType Type => TaskType.Install;

        /// <summary>
        /// The caption is "Installation " followed by the destination version's string form.
        /// </summary>
        private InstallTask(ComposedPackage package)
            : base(package, $"Installation {package.Signature.DestinationVersion}")
        {
        }

        /// <param name="package">
        /// The package that will be executed (if this is the only task executed, and then with succeess).
        /// </param>
        /// <returns>
        /// <list type="table">
        /// <item> <term><code>null</code></term>
        ///  <description>
        /// if the package does not have an install method, its source version is not zero, or it has no valid
        /// destination version
        ///  </description> </item>
        /// <item> <term><code>InstallTask instance</code></term>
        ///  <description>otherwise</description> </item>
        /// </list>
        /// </returns>
        internal static InstallTask Create(ComposedPackage package)
        {
            if (package == null)
            {
                throw new ArgumentNullException(nameof(package));
            }

            string prefix = $"{nameof(InstallTask)}.{nameof(Create)}({package}): ";

            // A missing Install method is logged as an error, while the two signature checks below
            // only log at debug level.
            if (!package.HasInstallMethod)
            {
                Log.Error(prefix + "Das Paket unterstützt die Install-Methode nicht");
                return null;
            }

            // The source version must be present and zero; a null source or any nonzero source
            // yields no task.
            if (!package.Signature.SourceVersion.HasValue || !package.Signature.SourceVersion.Value.IsZero)
            {
                Log.Debug(prefix + "Das Paket ist kein Installationspaket");
                return null;
            }

            // The destination version must be set and be neither zero nor void.
            if (package.Signature.DestinationVersion == null
                || package.Signature.DestinationVersion.Value.IsZeroOrVoid)
            {
                Log.Debug(prefix + "Das Paket hat keine gültige Zielversion");
                return null;
            }

            return new InstallTask(package);
        }

        /// <summary>
        /// Returns the best install task that can be run in the state of the given application - in
        /// fact an <c>Install</c> method from its available packages where it has the best
        /// <see cref="InstallPackageComparer"/> value
        /// - or <c>null</c> if this application does not have one such package.
        /// </summary>
        internal static InstallTask CreateBest(BritetixApplication application)
        {
            InstallTask bestTask = null;
            // The query is lazy, so the comparer reads bestTask each time it reaches a package,
            // after earlier loop iterations may have replaced it. For example, with packages A
            // then B, A is compared against null and passes; if A's task is executable it becomes
            // bestTask, and B then passes only if it compares greater than A. A package that beats
            // the current best but yields a null or non-executable task leaves bestTask unchanged.
            foreach (InstallTask task in application.AvailablePackages
                                                    .Where(package => package.Signature.SourceVersion ==
                                                                      application.Version)
                                                    .Where(package => package.HasInstallMethod)
                                                    .Where(package => InstallPackageComparer.Instance
                                                                              .Compare(package,
                                                                                       bestTask?.Package) >
                                                                      0)
                                                    .Select(Create)
                                                    .Where(tsk => tsk?.IsExecutable(application) ?? false))
            {
                bestTask = task;
            }
            return bestTask;
        }

        protected override RejectionReason TestRejection(BritetixApplication application)
        {
            // The base check runs first, so a wrong application name is reported before the
            // installed-version check.
            RejectionReason result = base.TestRejection(application);
            if (result != RejectionReason.None)
            {
                return result;
            }

            string prefix = $"{GetType().Name}({Package}).{nameof(TestRejection)}({application}): ";

            // Installing is allowed only while the application's version is zero, that is, not yet
            // installed.
            if (!application.Version.IsZero)
            {
                Log.Debug(prefix + "Die Anwendung ist schon installiert");
                return RejectionReason.ApplicationAlreadyInstalled;
            }

            return RejectionReason.None;
        }

        internal override RejectionReason TestRejection(AbstractBritetix britetix)
        {
            // The base call resolves the application and runs the per-application checks above;
            // the dependency test runs only after they pass.
            RejectionReason result = base.TestRejection(britetix);
            if (result != RejectionReason.None)
            {
                return result;
            }

            string prefix = $"{GetType().Name}({Package}).{nameof(TestRejection)}(): ";

            if (!britetix.CheckDependencies(Package.Dependencies))
            {
                Log.Debug(prefix + "Für das Paket sind nicht alle Abhängigkeiten erfüllt");
                return RejectionReason.UnsatisfiedDependencies;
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

            if (!IsExecutable(application))
            {
                Log.Warning(prefix + "Dieser Schritt darf eigentlich nicht ausgeführt werden.");
            }

            using (StatusUpdate("Installiere Anwendung"))
            {
                // For applications that are not InstalledApplication, only the new version is
                // recorded and no package code runs.
                if (!(application is InstalledApplication))
                {
                    application.Version = Package.Signature.DestinationVersion ?? ApplicationVersion.Void;
                }
                else
                {
                    TaskResult makeLocalResult = Package.MakeLocal(this);
                    if (!makeLocalResult.IsOk)
                    {
                        return makeLocalResult;
                    }

                    // The task is marked before Install and cleared only after a successful run,
                    // so a failed install returns early and leaves this task recorded as
                    // incomplete.
                    application.IncompleteTask = this;
                    TaskResult installResult = Package.Install(this, isSilent, isUnattended);
                    if (!installResult.IsOk)
                    {
                        return installResult;
                    }
                    // A version mismatch after a successful Install is only logged; the result is
                    // still Ok.
                    if (application.Version != Package.Signature.DestinationVersion)
                    {
                        Log.Error(prefix + $"Die Anwendungsversion ({application.Version}) wurde nicht wie erwartet " +
                                  $"auf {Package.Signature.DestinationVersion} gesetzt.");
                    }
                    application.IncompleteTask = null;
                }

                return TaskResult.Ok();
            }
        }
    }
}
