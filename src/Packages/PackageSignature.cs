/*
 * Splits a package signature into application name, source version, destination version and an
 * optional comment, and keeps the raw text for ToString and directory names. Equality and hashing
 * use only the name and the two versions, so "kasse_1.0_1.1_fix" equals "kasse_1.0_1.1". The name
 * part compares without regard to case, so "Kasse_0_1.0" equals "kasse_0_1.0".
 */
using System;
using System.Linq;
using Quavavo.Britetix.State;

namespace Quavavo.Britetix.Packages
{
    /// <summary>
    /// Die Signatur eines Pakets: <c>&lt;Anwendung&gt;_&lt;Quellversion&gt;_&lt;Zielversion&gt;[_&lt;Kommentar&gt;]</c>,
    /// etwa <c>kasse_0_1.0</c> (Installation von 1.0) oder <c>kasse_1.0_1.1</c> (Aktualisierung von 1.0 auf 1.1).
    /// Vergleiche lassen den Kommentar außer Acht.
    /// </summary>
    public sealed class PackageSignature : IEquatable<PackageSignature>
    {
        private readonly string _text;

        public ApplicationName ApplicationName { get; }
        public ApplicationVersion? SourceVersion { get; }
        public ApplicationVersion? DestinationVersion { get; }

        /// <summary>Dieselbe Signatur ohne Kommentar; ihr Text benennt Verzeichnis und Dateien des Pakets.</summary>
        public PackageSignature NoComment => FromString(string.Join("_", _text.Split(new[] { '_' }, 4).Take(3)));

        private PackageSignature(string text)
        {
            _text = text;
            // At most four parts, so underscores inside the comment stay there: "kasse_0_1.0_a_b"
            // has the comment "a_b". A text without underscores yields only a name, and both
            // versions are null.
            var parts = text.Split(new[] { '_' }, 4);
            ApplicationName = (ApplicationName)parts[0];
            SourceVersion = parts.Length > 1 ? ApplicationVersion.Parse(parts[1]) : null;
            // Parse returns null for text that is not a version, so a malformed version is stored
            // as null rather than throwing.
            DestinationVersion = parts.Length > 2 ? ApplicationVersion.Parse(parts[2]) : null;
        }

        public static PackageSignature FromString(string text)
        {
            if (text == null)
                throw new ArgumentNullException(nameof(text));

            return new PackageSignature(text);
        }

        public bool IsSameApplication(PackageSignature other) => other != null && ApplicationName == other.ApplicationName;

        /// <summary>
        /// The versions compare as nullables: null equals null, and "1.0" equals "1.0.0" through
        /// ApplicationVersion's part-wise comparison.
        /// </summary>
        public bool Equals(PackageSignature other) =>
            !ReferenceEquals(other, null) && IsSameApplication(other)
            && SourceVersion == other.SourceVersion && DestinationVersion == other.DestinationVersion;

        public override bool Equals(object obj) => Equals(obj as PackageSignature);

        /// <summary>
        /// A null version hashes to 0. ApplicationVersion's hash ignores trailing zeros, so
        /// signatures that are equal also hash alike.
        /// </summary>
        public override int GetHashCode() =>
            (ApplicationName.GetHashCode() * 31 + SourceVersion.GetHashCode()) * 31 + DestinationVersion.GetHashCode();

        public static bool operator ==(PackageSignature left, PackageSignature right) =>
            ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);

        public static bool operator !=(PackageSignature left, PackageSignature right) => !(left == right);

        public override string ToString() => _text;
    }
}
