namespace Quavavo.Britetix.Tasks
{
    using System;
    using System.Collections.Generic;
    using Quavavo.Britetix.Packages;

    internal sealed class RestorePackageComparer : Comparer<ComposedPackage>
    {
        private RestorePackageComparer()
        {
        }

        /// <returns>Wert = 0: wenn beide Pakete den gleichen Lokalitäts-Vorrang und den gleichen ZIP-Zeitstempel haben.</returns>
        /// <returns>Wert &gt; 0: wenn das <paramref name="a"/>-Paket die passendere Lokalität hat oder wenn es vom Zeitstempel her neuer ist.</returns>
        /// <returns>Wert &lt; 0: wenn das <paramref name="b"/>-Paket die passendere Lokalität hat oder wenn es vom Zeitstempel her neuer ist.</returns>
        public override int Compare(ComposedPackage a, ComposedPackage b)
        {
            // Reference equality, so two distinct packages with identical data still go through
            // all checks.
            if (object.ReferenceEquals(a, b))
                return 0;

            if (b == null)
                return 1;

            if (a == null)
                return -1;

            // Locality is checked before the time window. A package with a locality beats one
            // without, even if it is much older.
            if(b.Locality == null)
                return a.Locality == null ? 0 : 1;

            if(a.Locality == null)
                return -1;

            // Zeitdifferenz berechnen:
            TimeSpan timeDifference = a.Timestamp - b.Timestamp;

            // Wenn der Zeitstempel der Pakete um mehr als zwei Stunden abweicht, dann wird er als Vergleichskriterium verwendet:
            if(Math.Abs(timeDifference.TotalHours) > 2)
                return (int)timeDifference.TotalSeconds;

            // Lokalität vergleichen:
            int localityDifference = -(a.Locality - b.Locality) ?? 0;

            // The locality difference is negated, so the lower value wins: a=1 and b=2 give +1.
            // Zero falls through to the timestamp.
            if (localityDifference != 0)
                return localityDifference;

            // Manche Pakete wurden mit einem Delta ausgeliefert. Der Zeitstempel des neueren Paketes ist aber immer größer. Somit kann der Zeitstempel als letztes Vergleichskriterium herangezogen werden:
            return (int)timeDifference.TotalSeconds;
        }
        /// <summary>
        /// The constructor is private, so this is the only instance.
        /// </summary>
        public static readonly RestorePackageComparer Instance = new RestorePackageComparer();
    }
}
