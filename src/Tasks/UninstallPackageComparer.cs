/*
 * Orders packages for uninstalling: nulls and packages without Locality rank lowest; packages
 * whose timestamps differ by more than two hours are ordered by time, otherwise a lower Locality
 * ranks higher.
 */
using System;
using System.Collections.Generic;
using Quavavo.Britetix.Packages;

namespace Quavavo.Britetix.Tasks {
    internal sealed class UninstallPackageComparer : Comparer<ComposedPackage> {
        private UninstallPackageComparer() {
        }

        public override Int32 Compare(ComposedPackage a, ComposedPackage b) {
            if (ReferenceEquals(a, b)) {
                return 0;
            }
            if (b == null) {
                return 1;
            }
            if (a == null) {
                return -1;
            }

            if (!b.Locality.HasValue) {
                return a.Locality.HasValue ? 1 : 0;
            }
            if (!a.Locality.HasValue) {
                return -1;
            }

            TimeSpan timeDifference = a.Timestamp - b.Timestamp;
            if (Math.Abs(timeDifference.TotalHours) > 2) {
                return (Int32)timeDifference.TotalSeconds;
            }

            // Example: Locality 1 against 3 with timestamps 30 minutes apart gives -(1-3) = 2, so
            // a ranks higher; equal localities fall back to the time difference.
            Int32 localityDifference = -(a.Locality - b.Locality) ?? 0;
            if (localityDifference != 0) {
                return localityDifference;
            }

            return (Int32)timeDifference.TotalSeconds;
        }

        public static readonly UninstallPackageComparer Instance = new UninstallPackageComparer();
    }
}
