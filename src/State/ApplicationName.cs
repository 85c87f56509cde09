/*
 * Wraps an application name as a value that compares and hashes with ordinal, case-insensitive
 * rules, so it can key dictionaries such as InstalledApplication's instance table. A default
 * instance holds null but behaves as the empty name.
 */
using System;

namespace Quavavo.Britetix.State
{
    /// <summary>
    /// Der Name einer Anwendung. Wie die Schlüsselnamen der Registry wird er ohne Rücksicht auf Groß- und
    /// Kleinschreibung verglichen.
    /// </summary>
    public struct ApplicationName : IEquatable<ApplicationName>
    {
        private readonly string _name;

        private ApplicationName(string name)
        {
            _name = name;
        }

        public static explicit operator ApplicationName(string name) => new ApplicationName(name);

        public static explicit operator string(ApplicationName applicationName) => applicationName.ToString();

        public static bool operator ==(ApplicationName left, ApplicationName right) => left.Equals(right);

        public static bool operator !=(ApplicationName left, ApplicationName right) => !left.Equals(right);

        /// <summary>
        /// Comparing through ToString makes default(ApplicationName) equal to (ApplicationName)"".
        /// </summary>
        public bool Equals(ApplicationName other) => string.Equals(ToString(), other.ToString(), StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object obj) => obj is ApplicationName other && Equals(other);

        /// <summary>
        /// The hash uses the same case-insensitive comparer as Equals, so "Kasse" and "KASSE"
        /// always hash alike.
        /// </summary>
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(ToString());

        public override string ToString() => _name ?? "";
    }
}
