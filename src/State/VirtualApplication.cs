/*
 * Wraps an existing application so that reassigning its version, backup or incomplete task leaves
 * the template untouched; those three are copied once here, while packages and caption keep
 * reading the template live.
 */
using System;
using System.Collections.Generic;
using Quavavo.Britetix.Packages;
using Quavavo.Britetix.Tasks;

namespace Quavavo.Britetix.State
{
    public sealed class VirtualApplication : BritetixApplication
    {
        private readonly BritetixApplication _templateApplication;
        public override ApplicationVersion Version { get; set; }
        public override Backup Backup { get; set; }
        internal override IEnumerable<ComposedPackage> AvailablePackages => _templateApplication.AvailablePackages;
        public override AbstractTask IncompleteTask { get; internal set; }
        public override string Caption
        {
            // The setter discards values, so the caption follows the template and falls back to
            // the application name only when the template's caption is null.
            get => _templateApplication?.Caption ?? (string)ApplicationName;
            protected set { }
        }

        /// <summary>
        /// The base call runs before the null check, so a null template briefly gets an empty name
        /// before the throw below.
        /// </summary>
        public VirtualApplication(BritetixApplication templateApplication) : base(templateApplication?.ApplicationName ?? (ApplicationName)"")
        {
            if (templateApplication == null)
                throw new ArgumentNullException(nameof(templateApplication));

            Version = templateApplication.Version;
            Backup = templateApplication.Backup;
            IncompleteTask = templateApplication.IncompleteTask;
            _templateApplication = templateApplication;
        }
    }
}
