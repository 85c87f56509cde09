/*
 * Turns "name=version" entries, split by a caller-given separator, into a read-only list of
 * minimum versions. ToString joins them back with the same separator, and
 * AbstractBritetix.CheckDependencies compares each entry with the current version.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Quavavo.Britetix.State;

namespace Quavavo.Britetix.Packages
{
    /// <summary>Die Abhängigkeiten eines Pakets: je Anwendung die Version, die mindestens vorliegen muss.</summary>
    public sealed class DependenciesCollection : ReadOnlyCollection<KeyValuePair<ApplicationName, ApplicationVersion>>
    {
        private readonly string _separator;

        private DependenciesCollection(IList<KeyValuePair<ApplicationName, ApplicationVersion>> dependencies, string separator)
            : base(dependencies)
        {
            _separator = separator;
        }

        /// <summary>Liest Einträge der Form <c>name=version</c>, etwa <c>base=1.0 tools=2.3</c>.</summary>
        public static DependenciesCollection Create(string text, string separator)
        {
            var dependencies = new List<KeyValuePair<ApplicationName, ApplicationVersion>>();
            // Null text gives an empty collection. Because empty entries are removed, doubled
            // separators don't produce bogus entries.
            foreach (var entry in (text ?? "").Split(new[] { separator }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                var columns = entry.Split(new[] { '=' }, 2);
                // An entry without "=" or with an unparsable version, such as "tools=x", is logged
                // and skipped instead of failing the whole list.
                var version = columns.Length == 2 ? ApplicationVersion.Parse(columns[1]) : null;
                if (version == null)
                {
                    Log.Warning("Ungültige Abhängigkeit: " + entry);
                    continue;
                }
                dependencies.Add(new KeyValuePair<ApplicationName, ApplicationVersion>((ApplicationName)columns[0].Trim(), version.Value));
            }
            return new DependenciesCollection(dependencies, separator);
        }

        /// <summary>
        /// Each version prints its trimmed parsed text, so "base= 1.0" is written back as
        /// "base=1.0".
        /// </summary>
        public override string ToString() => string.Join(_separator, this.Select(dependency => dependency.Key + "=" + dependency.Value));
    }
}
