/*
 * Parses dotted numeric versions and the word "void", and keeps the trimmed text for ToString.
 * Versions compare part by part, with missing parts counting as zero. Equality, every operator and
 * the hash follow CompareTo, so "1.2" and "1.2.0" are equal. Void sorts above every numbered
 * version.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Quavavo.Britetix.State
{
    /// <summary>
    /// Eine Anwendungsversion aus Zahlen mit Punkten, etwa 1.2.10. <see cref="Zero"/> (nicht installiert) liegt
    /// unter, <see cref="Void"/> (zurückgezogen) über jeder anderen Version.
    /// </summary>
    public struct ApplicationVersion : IEquatable<ApplicationVersion>, IComparable<ApplicationVersion>
    {
        private const string VoidText = "void";

        public static readonly ApplicationVersion Zero = new ApplicationVersion("0", new[] { 0 });
        /// <summary>
        /// Void is marked by null parts together with the text "void". default(ApplicationVersion)
        /// also has null parts but null text, so it is not void.
        /// </summary>
        public static readonly ApplicationVersion Void = new ApplicationVersion(VoidText, null);

        private readonly string _text;
        private readonly int[] _parts;

        private ApplicationVersion(string text, int[] parts)
        {
            _text = text;
            _parts = parts;
        }

        /// <returns>Die Version; oder null, falls der Text keine Version ist.</returns>
        internal static ApplicationVersion? Parse(string text)
        {
            if (text == null)
                return null;

            text = text.Trim();
            // "VOID" or "Void" also match and return the shared Void value, whose text is
            // lowercase.
            if (text.Equals(VoidText, StringComparison.OrdinalIgnoreCase))
                return Void;

            var parts = text.Split('.');
            var numbers = new int[parts.Length];
            for (var i = 0; i < parts.Length; i++)
            {
                // Each part must be a non-empty run of digits that fits in an int. "1..2", "1.a",
                // "-1", "99999999999" and empty text all return null.
                if (parts[i].Length == 0 || !parts[i].All(char.IsDigit)
                    || !int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
                    return null;
            }
            return new ApplicationVersion(text, numbers);
        }

        /// <summary>
        /// A default value counts as having no parts, so it compares equal to Zero and prints as
        /// "0".
        /// </summary>
        private int[] Parts => _parts ?? new int[0];

        public bool IsVoid => _parts == null && _text == VoidText;

        public bool IsZero => !IsVoid && Parts.All(part => part == 0);

        public bool IsZeroOrVoid => IsZero || IsVoid;

        public int CompareTo(ApplicationVersion other)
        {
            if (IsVoid || other.IsVoid)
                return (IsVoid ? 1 : 0) - (other.IsVoid ? 1 : 0);

            var left = Parts;
            var right = other.Parts;
            for (var i = 0; i < Math.Max(left.Length, right.Length); i++)
            {
                // Worked case: comparing 1.2.10 with 1.10, i=0 compares 1 with 1, which is equal;
                // i=1 compares 2 with 10, giving -1. So 1.2.10 < 1.10, compared numerically and
                // not as text.
                var comparison = (i < left.Length ? left[i] : 0).CompareTo(i < right.Length ? right[i] : 0);
                if (comparison != 0)
                    return comparison;
            }
            return 0;
        }

        public bool Equals(ApplicationVersion other) => CompareTo(other) == 0;

        public override bool Equals(object obj) => obj is ApplicationVersion other && Equals(other);

        public override int GetHashCode() =>
            IsVoid ? -1 : Parts.Reverse().SkipWhile(part => part == 0).Aggregate(17, (hash, part) => hash * 31 + part);

        public static bool operator ==(ApplicationVersion left, ApplicationVersion right) => left.CompareTo(right) == 0;

        public static bool operator !=(ApplicationVersion left, ApplicationVersion right) => left.CompareTo(right) != 0;

        public static bool operator <(ApplicationVersion left, ApplicationVersion right) => left.CompareTo(right) < 0;

        public static bool operator >(ApplicationVersion left, ApplicationVersion right) => left.CompareTo(right) > 0;

        public static bool operator <=(ApplicationVersion left, ApplicationVersion right) => left.CompareTo(right) <= 0;

        public static bool operator >=(ApplicationVersion left, ApplicationVersion right) => left.CompareTo(right) >= 0;

        public static explicit operator string(ApplicationVersion version) => version.ToString();

        /// <summary>
        /// Prints the parsed text, so "1.02" prints as "1.02" while comparing equal to "1.2".
        /// </summary>
        public override string ToString() => _text ?? "0";
    }
}
