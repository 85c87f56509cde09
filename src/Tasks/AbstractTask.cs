/*
 * Base for tasks that run one method of a package against the application named in that package's
 * signature. It exposes Status, Progress and Caption as change-notifying properties for a bound
 * view, and hands out StatusUpdateFrame objects tied to the task. The Start overload that takes
 * the whole state looks up the matching application and delegates to the subclass's Start inside a
 * "Start" status frame. It then records the outcome in Status. Executability is decided by
 * TestRejection, which subclasses extend by calling the base check first.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Quavavo.Britetix.Packages;
using Quavavo.Britetix.State;

namespace Quavavo.Britetix.Tasks
{
    /// <summary>
    /// <para>
    /// A task, i.e. running a method of a package. This is either a <see cref="BackupTask"/>
    /// or an <see cref="InstallTask"/>,
    /// thus running a <c>Backup</c>, an <c>Install</c>
    /// or an <c>InstallVoid</c> method of a package.</para>
    ///
    /// <para>
    /// Each task has an associated package. The task is only valid for an application of the application name
    /// noted in the package's signature.
    /// </para>
    /// </summary>
    public abstract class AbstractTask : INotifyPropertyChanged, IStatusUpdateReceiver
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public readonly ComposedPackage Package;

        internal abstract TaskType Type { get; }

        private string _status;

        public string Status
        {
            get => _status;
            set
            {
                // Assigning an equal value raises no PropertyChanged event.
                if (value == _status)
                {
                    return;
                }

                _status = value;
                OnPropertyChanged(nameof(Status));
            }
        }

        private double _progress;

        /// <summary>
        /// The task progress, always in <c>[0, 1]</c>.
        /// </summary>
        public double Progress
        {
            // The stored value is clamped only on read, so 1.4 reads as 1 and -0.2 reads as 0,
            // while the raw value is kept.
            get => Math.Min(Math.Max(_progress, 0), 1);
            set
            {
                // Only NaN replacing NaN is skipped; any other assignment, even of the same
                // number, raises PropertyChanged.
                if (double.IsNaN(value) && double.IsNaN(_progress))
                {
                    return;
                }

                _progress = value;
                OnPropertyChanged(nameof(Progress));
            }
        }

        private string _caption;

        public string Caption
        {
            get => _caption;
            private set
            {
                if (value == _caption)
                {
                    return;
                }

                _caption = value;
                OnPropertyChanged(nameof(Caption));
            }
        }

        public string ApplicationCaption { get; }

        public abstract TaskResult Start(BritetixApplication application, bool isSilent, bool isUnattended);

        public StatusUpdateFrame StatusUpdate(string status, double progress)
            => new StatusUpdateFrame(this, status, progress);

        public StatusUpdateFrame StatusUpdate(double progress) => new StatusUpdateFrame(this, progress);
        public StatusUpdateFrame StatusUpdate(string status) => new StatusUpdateFrame(this, status);

        protected AbstractTask(ComposedPackage package, string caption)
        {
            if (package == null)
            {
                throw new ArgumentNullException(nameof(package));
            }

            Package = package;
            Caption = caption;
            // Status starts as an empty string rather than null.
            Status = "";
            // The caption is looked up by the signature's application name, so construction
            // depends on InstalledApplication knowing that name.
            ApplicationCaption = InstalledApplication.Get(package.Signature.ApplicationName).Caption;
        }

        public virtual TaskResult Start(AbstractBritetix britetix, bool isSilent, bool isUnattended)
        {
            if (britetix == null)
            {
                throw new ArgumentNullException(nameof(britetix));
            }

            TaskResult result;
            using (StatusUpdate("Start"))
            {
                BritetixApplication application = britetix.GetApplication(Package.Signature.ApplicationName);
                result = Start(application, isSilent, isUnattended);
            }
            // This is set after the frame is disposed, so "Ok" or "Fehler" is the Status this
            // method leaves behind.
            Status = result.IsOk ? "Ok" : "Fehler";
            return result;
        }

        /// <summary>
        /// Produces the task type and the package signature joined by a colon.
        /// </summary>
        public override string ToString() => $"{Type}:{Package.Signature}";

        /// <summary>
        /// This is true only when the most derived TestRejection override reports no reason.
        /// </summary>
        public bool IsExecutable(BritetixApplication application) => TestRejection(application) == RejectionReason.None;

        protected virtual RejectionReason TestRejection(BritetixApplication application)
        {
            if (application == null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            // This base rule is shared by every task: the application must carry the package's
            // application name.
            if (application.ApplicationName != Package.Signature.ApplicationName)
            {
                Log.Debug($"{GetType().Name}({Package}).{nameof(IsExecutable)}({application}): Der übergebene "
                          + "Zustandsautomat gehört zur falschen Anwendung");
                return RejectionReason.PackageHasWrongApplication;
            }

            return RejectionReason.None;
        }

        internal virtual RejectionReason TestRejection(AbstractBritetix britetix)
        {
            if (britetix == null)
            {
                throw new ArgumentNullException(nameof(britetix));
            }
            // The application is resolved the same way Start resolves it. The virtual
            // per-application check then runs, so subclass overrides of that check also apply
            // here.
            BritetixApplication application = britetix.GetApplication(Package.Signature.ApplicationName);
            return TestRejection(application);
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
