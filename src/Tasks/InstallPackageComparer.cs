using Quavavo.Britetix.Packages;
using Quavavo.Britetix.State;
using System;
using System.Collections.Generic;

namespace Quavavo.Britetix.Tasks
{
    /// <summary>
    /// Compares <see cref="ComposedPackage"/>s to judge which one would be the bestr for an <c>Install</c> method.
    /// </summary>
    internal sealed class InstallPackageComparer : Comparer<ComposedPackage>
    {
        /// <summary>
        /// The constructor is private; use the shared Instance.
        /// </summary>
        private InstallPackageComparer()
        {
        }

        /// <summary>
        /// Returns a positive integer iff <code>a</code> is better than <code>b</code>, a negative integer iff
        /// <code>b</code> is better than <code>a</code>, and zero if <code>a</code> and <code>b</code> are equally
        /// good installation sources.
        /// </summary>
        /// <remarks>
        /// The better one is determined by timestamp, destination version and locality.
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
            // equal, whatever their timestamps.
            if (!b.Locality.HasValue)
            {
                return a.Locality.HasValue ? 1 : 0;
            }
            if (!a.Locality.HasValue)
            {
                return -1;
            }

            TimeSpan difference = a.Timestamp - b.Timestamp;

            if (Math.Abs(difference.TotalHours) > 2)
            {
                return (int)difference.TotalSeconds;
            }

            // Within two hours, the higher destination version wins before locality is considered.
            // Nullable.Compare ranks a null version below any value.
            ApplicationVersion? versionA = a.Signature.DestinationVersion;
            ApplicationVersion? versionB = b.Signature.DestinationVersion;
            int cmp = Nullable.Compare(versionA, versionB);

            if (cmp != 0)
            {
                return cmp;
            }

            // The lower locality value wins: a=2 and b=5 give +3. On a tie, the timestamp
            // difference in seconds decides.
            int locality = a.Locality.HasValue && b.Locality.HasValue
                ? -(a.Locality.Value - b.Locality.Value)
                : 0;

            return locality != 0 ? locality : (int)difference.TotalSeconds;
        }

        public static readonly InstallPackageComparer Instance = new InstallPackageComparer();
    }
}
