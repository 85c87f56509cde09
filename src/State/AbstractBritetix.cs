using System.Collections.Generic;
using System.Linq;
using Quavavo.Britetix.Packages;

namespace Quavavo.Britetix.State
{
    /// <summary>Der Zustand aller Anwendungen eines Systems, installiert oder simuliert.</summary>
    public abstract class AbstractBritetix
    {
        public abstract IEnumerable<BritetixApplication> Applications { get; }

        public abstract BritetixApplication GetApplication(ApplicationName applicationName);

        /// <returns>True, falls jede Anwendung der Abhängigkeiten mindestens in der geforderten Version vorliegt.</returns>
        internal bool CheckDependencies(DependenciesCollection dependencies) =>
            dependencies.All(dependency => GetApplication(dependency.Key).Version >= dependency.Value);
    }
}
