using System.Collections.Generic;

namespace Quavavo.Britetix.Packages
{
    /// <summary>Eine Quelle von Paketen.</summary>
    public interface IPackageRepository
    {
        Locality Locality { get; }

        IEnumerable<PackageMetadata> LoadPackages(Groups group);

        /// <summary>
        /// Maps file names relative to the package directory to their expected hash.
        /// </summary>
        Dictionary<string, string> LoadFileHashes(PackageSignature signature);

        /// <returns>Das Paket im lokalen Paketverzeichnis; oder null im Fehlerfall.</returns>
        PackageMetadata MakeLocal(PackageMetadata remotePackage);
    }
}
