/*
 * Holds the parsed ini values of one package with its repository and signature. On first access to
 * FileHashes, the file hash table is loaded from that repository.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Quavavo.Britetix.Packages
{
    public sealed class PackageMetadata
    {
        internal readonly IPackageRepository Repository;
        public readonly PackageSignature Signature;
        /// <summary>
        /// Total bytes of the package files, set by LocalPackageRepository. A value of 0 makes
        /// ComposedPackage report a fixed progress.
        /// </summary>
        internal long Size;
        internal string Caption;
        internal string Description;
        internal DateTime Timestamp;
        internal DependenciesCollection Dependencies;
        internal Methods Methods;

        private readonly Lazy<Dictionary<string, string>> _lazyFileHashes;
        internal Dictionary<string, string> FileHashes => _lazyFileHashes.Value;

        public override string ToString()
        {
            return $"{Repository.Locality}:" + Signature + " (Timestamp=" + Timestamp.ToString("o", CultureInfo.InvariantCulture) + ", Dependencies=" + Dependencies + ", Methods=" + Methods + ")";
        }

        internal PackageMetadata(IPackageRepository repository, PackageSignature signature)
        {
            Repository = repository;
            Signature = signature;
            // Lazy runs the load once, and later reads return the same dictionary.
            _lazyFileHashes = new Lazy<Dictionary<string, string>>(() => Repository.LoadFileHashes(signature));
        }

        /// <summary>
        /// Copies a record into another repository. Size is not copied, and the hashes will come
        /// from the new repository.
        /// </summary>
        internal PackageMetadata(IPackageRepository repository, PackageMetadata template)
            : this(repository, template.Signature)
        {
            Dependencies = template.Dependencies;
            Timestamp = template.Timestamp;
            Caption = template.Caption;
            Description = template.Description;
            Methods = template.Methods;
        }
    }
}
