using System.Collections.Generic;
using Quavavo.Britetix.Packages;
using Quavavo.Britetix.Tasks;

namespace Quavavo.Britetix.State
{
    /// <summary>Der Zustand einer Anwendung: installierte Version, Datensicherung und verfügbare Pakete.</summary>
    public abstract class BritetixApplication
    {
        public ApplicationName ApplicationName { get; }
        /// <summary>
        /// InstalledApplication reports Zero when the stored version is missing or does not parse.
        /// </summary>
        public abstract ApplicationVersion Version { get; set; }
        public abstract Backup Backup { get; set; }
        internal abstract IEnumerable<ComposedPackage> AvailablePackages { get; }
        public abstract AbstractTask IncompleteTask { get; internal set; }
        public abstract string Caption { get; protected set; }

        protected BritetixApplication(ApplicationName applicationName)
        {
            ApplicationName = applicationName;
        }

        /// <summary>Entfernt die Anwendung dauerhaft; ein nur simulierter Zustand hat nichts zu entfernen.</summary>
        public virtual void Purge()
        {
        }

        /// <summary>
        /// For example "kasse (1.2)".
        /// </summary>
        public override string ToString() => $"{ApplicationName} ({Version})";
    }
}
