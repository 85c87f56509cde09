/*
 * Orders composed packages for choosing an update; a positive result means the first package is
 * preferred. Null packages and null localities rank lowest. A timestamp gap of more than two hours
 * decides by recency. Otherwise the higher destination version wins, then the smaller locality,
 * then the later timestamp.
 */
using System;
using System.Collections.Generic;
using Quavavo.Britetix.Packages;

namespace Quavavo.Britetix.Tasks
{
    internal sealed class UpdatePackageComparer : Comparer<ComposedPackage>
    {
        public static readonly UpdatePackageComparer Instance = new UpdatePackageComparer();

        private UpdatePackageComparer()
        {
            // private
        }

        public override int Compare(ComposedPackage a, ComposedPackage b)
        {
            if (ReferenceEquals(a, b))
                return 0;

            if (b == null)
                return 1;
            if (a == null)
                return -1;

            if (b.Locality == null)
                return a.Locality == null ? 0 : 1;
            if (a.Locality == null)
                return -1;

            var timeDifference = a.Timestamp - b.Timestamp;
            // Example: if a is three hours newer than b, 10800 is returned and a wins. At a gap of
            // one hour, the later rules decide.
            if (Math.Abs(timeDifference.TotalHours) > 2)
                return (int)timeDifference.TotalSeconds;

            // Bevorzuge die höhere Zielversion
            {
                var destinationA = a.Signature.DestinationVersion;
                var destinationB = b.Signature.DestinationVersion;
                var comp = Nullable.Compare(destinationA, destinationB);
                if (comp != 0)
                    return comp;
            }

            // Bevorzuge ein lokales vor einem globalen Ziel ('Http' ist größer als 'Local')
            {
                // Negated so that the smaller locality value ranks higher. Both localities are
                // non-null at this point.
                var comp = -(a.Locality - b.Locality);
                if (comp != 0)
                    return comp ?? 0;
            }

            // Differences below one second truncate to zero, which makes the packages equal.
            return (int)timeDifference.TotalSeconds;
        }
    }
}
