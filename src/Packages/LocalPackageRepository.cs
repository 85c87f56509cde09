/*
 * Scans the subdirectories of a base directory and turns each one that has an installer, an ini
 * file and all required ini keys into a PackageMetadata. LoadPackages fills a static cache once
 * through CreateFromPath and CreateFromIni. Later calls and DeleteUnusedPackages work on that same
 * list and lock it while doing so. CreateFromIni and ReadFileHashes are static and take the
 * repository or reader as a parameter, and GetPath gives the directory layout for a signature.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using Quavavo.Britetix.State;

namespace Quavavo.Britetix.Packages
{
    public sealed class LocalPackageRepository : IPackageRepository
    {
        /// <summary>
        /// The cache is static and shared by every instance. The first LoadPackages call fixes its
        /// contents, including the group filter and base directory used.
        /// </summary>
        private static readonly List<PackageMetadata> PackageCache = new List<PackageMetadata>();
        private static bool _cacheIsLoaded;

        private readonly DirectoryInfo _baseDir;

        public Locality Locality => Locality.Local;

        /// <summary>
        /// Packages here are already on disk, so the same record comes back unchanged.
        /// </summary>
        public PackageMetadata MakeLocal(PackageMetadata remotePackage)
        {
            return remotePackage;
        }

        internal LocalPackageRepository(DirectoryInfo baseDir)
        {
            _baseDir = baseDir;
        }

        /// <summary>
        /// Later calls return the cached list whatever group they pass. The list itself is
        /// returned, not a copy.
        /// </summary>
        public IEnumerable<PackageMetadata> LoadPackages(Groups group)
        {
            var location = GetType().Name + ".LoadPackages(): ";

            lock (PackageCache)
            {
                if (_cacheIsLoaded)
                    return PackageCache;


                Log.Info(location + "Durchsuche " + _baseDir + " nach Paketen");
                // Directories ending in .downloading are skipped regardless of case. Directories
                // for which CreateFromPath returns null are dropped.
                foreach (var package in _baseDir
                    .EnumerateDirectories()
                    .Where(packageDir => !packageDir.Name.EndsWith(".downloading", StringComparison.OrdinalIgnoreCase))
                    .Select(packageDir => CreateFromPath(packageDir, group))
                    .Where(update => update != null))
                {
                    PackageCache.Add(package);

                    Log.Info(location + "Paket gefunden: " + package);
                }

                _cacheIsLoaded = true;

                return PackageCache;
            }
        }

        /// <summary>
        /// The directory name is parsed as the signature. The method returns null when a .ignore
        /// file exists or when &lt;NoComment&gt;.exe or &lt;NoComment&gt;.ini is missing.
        /// </summary>
        private PackageMetadata CreateFromPath(DirectoryInfo dir, Groups requestedGroup)
        {
            var location = GetType().Name + ".CreateFromPath(" + dir + "): ";

            if (File.Exists(Path.Combine(dir.FullName, ".ignore")))
            {
                Log.Info(location + "Überspringe " + dir + ", da eine .ignore-Datei existiert");
                return null;
            }

            var signature = PackageSignature.FromString(dir.Name);

            var installer = new FileInfo(Path.Combine(dir.FullName, signature.NoComment + ".exe"));
            if (!installer.Exists)
            {
                Log.Info(location + "Überspringe " + dir + ", da " + installer + " nicht gefunden wurde.");
                return null;
            }

            var iniFile = new FileInfo(Path.Combine(dir.FullName, signature.NoComment + ".ini"));
            if (!iniFile.Exists)
            {
                Log.Info(location + "Überspringe " + dir + ", da " + iniFile + " nicht gefunden wurde.");
                return null;
            }

            var package = CreateFromIni(this, signature, new IniFile(iniFile.FullName), requestedGroup, location);
            // Size is the sum of all files below the directory, searched recursively, and serves
            // as the total for the progress of ComposedPackage's hash check.
            if (package != null)
                package.Size = dir.EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length);
            return package;
        }

        /// <summary>Prüft die Signatur und die Schlüssel der ini-Datei eines Pakets, lokal wie auf dem Update-Server.</summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        internal static PackageMetadata CreateFromIni(IPackageRepository repository, PackageSignature signature, IniFile ini, Groups requestedGroup, string location)
        {
            // Every check returns null with a log entry rather than throwing, so a bad package is
            // just skipped.
            if (signature.SourceVersion == null)
            {
                Log.Warning(location + "Fehlende Quellversion");
                return null;
            }

            if (signature.DestinationVersion == null)
            {
                Log.Warning(location + "Fehlende Zielversion");
                return null;
            }

            // A source of zero together with a destination of void marks a blocking package, which
            // is never offered.
            if ((signature.SourceVersion ?? ApplicationVersion.Zero).IsZero && (signature.DestinationVersion ?? ApplicationVersion.Void).IsVoid)
            {
                Log.Info(location + "Überspringe Sperrpaket");
                return null;
            }

            // Only upgrades are accepted, so equal versions are rejected along with downgrades.
            if ((signature.SourceVersion ?? ApplicationVersion.Zero) >= (signature.DestinationVersion ?? ApplicationVersion.Void))
            {
                Log.Warning(location + "Quellversion >= Zielversion");
                return null;
            }

            // All keys are read from the section with an empty name. Each of the six must be
            // present, but only null is rejected, so empty values pass this stage.
            var groupsString = ini["", "Groups"];
            if (groupsString == null)
            {
                Log.Warning(location + "Fehlende Gruppenaufzählung");
                return null;
            }

            var timestampString = ini["", "Timestamp"];
            if (timestampString == null)
            {
                Log.Warning(location + "Fehlender Zeitstempel");
                return null;
            }
            
            var methodsString = ini["", "Methods"];
            if (methodsString == null)
            {
                Log.Warning(location + "Fehlende Methodenaufzählung");
                return null;
            }

            var dependencyString = ini["", "Dependencies"];
            if (dependencyString == null)
            {
                Log.Warning(location + "Fehlende Abhängigkeitenaufzählung");
                return null;
            }

            var caption = ini["", "Caption"];
            if (caption == null)
            {
                Log.Warning(location + "Fehlender Name");
                return null;
            }

            var description = ini["", "Description"];
            if (description == null)
            {
                Log.Warning(location + "Fehlende Beschreibung");
                return null;
            }

            Groups supportedGroups = 0;

            // Names are split on spaces and commas and parsed ignoring case. Names that are not
            // Groups members are ignored.
            foreach (var groupString in groupsString.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Groups parsedGroup;
                if (Enum.TryParse(groupString, true, out parsedGroup))
                    supportedGroups |= parsedGroup;
            }

            // Every flag of requestedGroup must be among the listed groups, and a requestedGroup
            // of 0 passes any list.
            if (!supportedGroups.HasFlag(requestedGroup))
            {
                Log.Info(location + "Überspringe wegen Gruppenfilter(" + requestedGroup + "): " + groupsString);
                return null;
            }

            DateTime timestamp;
            try
            {
                // The timestamp must be in the round-trip "o" format; any other layout raises a
                // FormatException and rejects the package.
                timestamp = ParseTimestamp(timestampString);
            }
            catch (FormatException)
            {
                Log.Warning(location + "Ungültiger Zeitstempel: " + timestampString);
                return null;
            }

            // Methods are parsed like the groups, but an empty or unknown list is accepted here
            // and gives 0.
            Methods supportedMethods = 0;

            foreach (var methodString in methodsString.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Methods parsedMethod;
                if (Enum.TryParse(methodString, true, out parsedMethod))
                    supportedMethods |= parsedMethod;
            }

            // The dependency string is handed over with a single space as separator.
            var dependencies = DependenciesCollection.Create(dependencyString, " ");

            return new PackageMetadata(repository, signature)
            {
                Timestamp = timestamp,
                Methods = supportedMethods,
                Dependencies = dependencies,
                Caption = caption,
                Description = description,
            };
        }

        /// <summary>
        /// Builds the package directory from the base directory and the signature without its
        /// comment, and throws for a null signature.
        /// </summary>
        public string GetPath(PackageSignature signature)
        {
            if (signature == null)
                throw new ArgumentNullException(nameof(signature));

            return Path.Combine(_baseDir.FullName, signature.NoComment.ToString());
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public Dictionary<string, string> LoadFileHashes(PackageSignature signature)
        {
            // Reads <package directory>\hash.sha1 as UTF-8, and File.OpenRead throws if the file
            // is missing.
            var hashFilePath = Path.Combine(GetPath(signature), "hash.sha1");

            using (var hashInputStream = new StreamReader(File.OpenRead(hashFilePath), new System.Text.UTF8Encoding(false)))
            {
                return ReadFileHashes(hashInputStream);
            }
        }

        /// <summary>Liest die Zeilen <c>&lt;Hash&gt; *&lt;Datei&gt;</c> einer hash.sha1, lokal wie auf dem Update-Server.</summary>
        internal static Dictionary<string, string> ReadFileHashes(TextReader hashInputStream)
        {
            // Keys are relative paths and values are hashes, and a path listed twice keeps its
            // later hash.
            var fileHashes = new Dictionary<string, string>();

            {
                string fileAndHash;
                while ((fileAndHash = hashInputStream.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(fileAndHash))
                        continue;

                    if (fileAndHash.StartsWith(";", StringComparison.Ordinal) || fileAndHash.StartsWith("#", StringComparison.Ordinal))
                        continue;

                    // The split happens at the first " *" only, so a path containing it stays
                    // whole: "<hash> *a *b" maps "a *b" to "<hash>".
                    var columns = fileAndHash.Split(new[] { " *" }, 2, StringSplitOptions.None);
                    if (columns.Length != 2)
                    {
                        Log.Warning("Zeile in Hash-Datei falsch formatiert: " + fileAndHash);
                        continue;
                    }

                    fileHashes[columns[1]] = columns[0];
                }
            }

            return fileHashes;
        }

        private static DateTime ParseTimestamp(string timestampString)
        {
            return DateTime.ParseExact(timestampString, "o", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Deletes from disk and cache every cached package of this application whose destination
        /// version is below the installed one, so with 2.0 installed a package to 1.5 goes and one
        /// to 2.0 stays. When the installed version is zero or void, all of its packages go.
        /// Entries are removed after the loop because changing a List during foreach throws.
        /// </summary>
        internal void DeleteUnusedPackages(BritetixApplication application)
        {
            lock (PackageCache)
            {
                var deleteMe = new List<PackageMetadata>();

                foreach (var package in PackageCache
                    .Where(package => package.Signature.ApplicationName == application.ApplicationName)
                    .Where(package => !application.Version.IsZeroOrVoid
                        ? package.Signature.DestinationVersion < application.Version
                        : true))
                {
                    var path = GetPath(package.Signature);

                    Log.Info("Lösche nicht länger genutztes Paket: " + package + " (" + path + ")");

                    deleteMe.Add(package);
                    DirectoryHelper.DeleteDirectoryIfExists(path);
                }

                foreach (var package in deleteMe)
                {
                    PackageCache.Remove(package);
                }
            }
        }
    }
}
