using System;
using System.Collections.Generic;
using Quavavo.Britetix.Packages;

namespace Quavavo.Britetix.Tasks
{
    /// <summary>
    /// Ranks backup sources. The constructor is private, so always use the shared Instance.
    /// </summary>
    internal sealed class BackupPackageComparer : Comparer<ComposedPackage>
    {
        private BackupPackageComparer()
        {
        }

        /// <summary>
        /// Returns a positive integer iff <c>a</c> is better than <c>b</c>, a negative integer iff <c>b</c> is
        /// better than <c>a</c>, and zero if <c>a</c> and <c>b</c> are equally good as backup sources.
        /// </summary>
        /// <remarks>
        /// The better one is determined by timestamp and locality.
        /// </remarks>
        public override int Compare(ComposedPackage a, ComposedPackage b)
        {
            if (a == b)
            {
                return 0;
            }

            if (b == null)
            {
                return 1;
            }

            if (a == null)
            {
                return -1;
            }

            // A package with a locality beats one without. Two packages without a locality compare
            // equal.
            if (!b.Locality.HasValue)
            {
                return a.Locality.HasValue ? 1 : 0;
            }
            if (!a.Locality.HasValue)
            {
                return -1;
            }

            // Timestamps more than two hours apart decide on their own. For example, a being three
            // hours newer gives +10800.
            TimeSpan difference = a.Timestamp - b.Timestamp;

            if (Math.Abs(difference.TotalHours) > 2)
            {
                return (int)difference.TotalSeconds;
            }

            // The difference is negated, so the lower locality value wins: a=1 and b=3 give +2.
            int locality = a.Locality.HasValue && b.Locality.HasValue
                ? -(a.Locality.Value - b.Locality.Value)
                : 0;

            return locality != 0 ? locality : (int)difference.TotalSeconds;
        }

        public static readonly BackupPackageComparer Instance = new BackupPackageComparer();
    }
}
