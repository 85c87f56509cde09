/*
 * Reads packages from an HTTP update server. LoadPackages downloads packages.txt and then each
 * listed package's ini file, and builds the metadata for the requested group through
 * LocalPackageRepository.CreateFromIni. LoadFileHashes parses a package's hash.sha1 with the local
 * parser. MakeLocal downloads hash.sha1 and every hashed file into a sibling ".downloading"
 * directory, and replaces the local package directory with it only after all downloads have
 * succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Quavavo.Britetix.State;

namespace Quavavo.Britetix.Packages
{
    /// <summary>
    /// Die Pakete des Update-Servers: an seiner Wurzel <c>packages.txt</c> mit einem Paketverzeichnis je Zeile, und je
    /// Paket ein Verzeichnis wie im lokalen Paketverzeichnis (ini-Datei, Installer, hash.sha1).
    /// </summary>
    public sealed class WebPackageRepository : IPackageRepository
    {
        private readonly Uri _updateUrl;

        public Locality Locality => Locality.Http;

        public WebPackageRepository(Uri updateUrl)
        {
            _updateUrl = updateUrl ?? throw new ArgumentNullException(nameof(updateUrl));
        }

        /// <summary>
        /// Trailing slashes of the base address are trimmed, so joining never produces a doubled
        /// slash before the first path element.
        /// </summary>
        private Uri GetUri(params string[] pathElements) => new Uri(_updateUrl.AbsoluteUri.TrimEnd('/') + "/" + string.Join("/", pathElements));

        private static string Download(Uri uri)
        {
            using (var client = new WebClient { Encoding = new System.Text.UTF8Encoding(false) })
            {
                return client.DownloadString(uri);
            }
        }

        public IEnumerable<PackageMetadata> LoadPackages(Groups group)
        {
            var location = GetType().Name + ".LoadPackages(): ";
            var packages = new List<PackageMetadata>();

            Log.Info(location + "Durchsuche " + _updateUrl + " nach Paketen");
            // Each non-empty line is one signature. Splitting on both CR and LF handles Windows
            // and Unix line ends. A failure to download packages.txt itself is not caught here and
            // reaches the caller.
            foreach (var line in Download(GetUri("packages.txt")).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var signature = PackageSignature.FromString(line.Trim());
                IniFile ini;
                try
                {
                    // The directory uses the full signature, comment included, while the ini file
                    // name uses the signature without comment: directory "kasse_1.0_1.1_fix" holds
                    // "kasse_1.0_1.1.ini".
                    ini = new IniFile(Download(GetUri(signature.ToString(), signature.NoComment + ".ini")).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None));
                }
                catch (WebException ex)
                {
                    // A missing or unreachable ini file skips only this package; the remaining
                    // lines are still processed.
                    Log.Warning(location + "Überspringe " + signature + ", da die ini-Datei nicht gelesen werden kann: " + ex.Message);
                    continue;
                }

                // A null result drops the package silently here and logs nothing further.
                var package = LocalPackageRepository.CreateFromIni(this, signature, ini, group, location);
                if (package == null)
                    continue;

                packages.Add(package);
                Log.Info(location + "Paket gefunden: " + package);
            }
            return packages;
        }

        public Dictionary<string, string> LoadFileHashes(PackageSignature signature)
        {
            using (var reader = new StringReader(Download(GetUri(signature.ToString(), "hash.sha1"))))
            {
                return LocalPackageRepository.ReadFileHashes(reader);
            }
        }

        /// <summary>
        /// Lädt hash.sha1 und jede darin genannte Datei nach <c>&lt;Paketverzeichnis&gt;.downloading</c> und setzt
        /// dieses Verzeichnis an die Stelle des lokalen Pakets.
        /// </summary>
        public PackageMetadata MakeLocal(PackageMetadata remotePackage)
        {
            if (remotePackage == null)
                throw new ArgumentNullException(nameof(remotePackage));

            var location = GetType().Name + ".MakeLocal(" + remotePackage.Signature + "): ";
            // The final location comes from the local repository. The download goes to a sibling
            // with ".downloading" appended, so a broken transfer never touches the existing
            // package.
            var packagePath = InstalledBritetix.LocalPackageRepository.GetPath(remotePackage.Signature);
            var downloadPath = packagePath + ".downloading";

            try
            {
                // Leftovers from an earlier interrupted download are removed first, so stale files
                // don't mix into the new copy.
                DirectoryHelper.DeleteDirectoryIfExists(downloadPath);
                Directory.CreateDirectory(downloadPath);
                using (var client = new WebClient())
                {
                    // Besides hash.sha1, every key of FileHashes is fetched. Keys may name
                    // subdirectories, which is why each file's directory is created before the
                    // download.
                    foreach (var file in new[] { "hash.sha1" }.Concat(remotePackage.FileHashes.Keys))
                    {
                        var filePath = Path.Combine(downloadPath, file);
                        Log.Info(location + "Lade herunter: " + file);
                        Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                        client.DownloadFile(GetUri(remotePackage.Signature.ToString(), file), filePath);
                    }
                }

                // The old package is replaced only after every file has arrived. Any failure
                // before this point leaves it untouched.
                DirectoryHelper.DeleteDirectoryIfExists(packagePath);
                Directory.Move(downloadPath, packagePath);
            }
            catch (Exception ex) when (ex is WebException || ex is IOException || ex is UnauthorizedAccessException)
            {
                // Only network, I/O and access errors turn into the null return; any other
                // exception propagates.
                Log.Error(location + "Fehler beim Herunterladen: " + ex);
                return null;
            }

            // The result belongs to the local repository but is built from the remote package's
            // metadata.
            return new PackageMetadata(InstalledBritetix.LocalPackageRepository, remotePackage);
        }
    }
}
