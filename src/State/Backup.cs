/*
 * Immutable record of one backup: which application, the version it was taken from, and where it
 * lies. InstalledApplication builds it from registry values.
 */
namespace Quavavo.Britetix.State
{
    /// <summary>Eine Datensicherung einer Anwendung in einer bestimmten Version.</summary>
    public sealed class Backup
    {
        public ApplicationName ApplicationName { get; }
        public ApplicationVersion Version { get; }
        public string Path { get; }

        public Backup(ApplicationName applicationName, ApplicationVersion version, string path)
        {
            ApplicationName = applicationName;
            Version = version;
            Path = path;
        }
    }
}
