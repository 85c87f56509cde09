namespace Quavavo.Britetix.Tasks
{
    using System;
    using System.Collections.Generic;
    using Quavavo.Britetix.Packages;

    internal sealed class TaskComparer : Comparer<AbstractTask>
    {
        private TaskComparer()
        {
        }

        public override int Compare(AbstractTask a, AbstractTask b)
        {
            if (object.ReferenceEquals(a, b))
                return 0;

            if (b == null)
                return 1;

            if (a == null)
                return -1;

            // High-Level-Auftrag vergleichen:
            int typeDifference = a.Type - b.Type;

            if (typeDifference != 0)
                return typeDifference;

            // Manche Pakete wurden mit einem Delta ausgeliefert. Der Zeitstempel des neueren Paketes ist aber immer größer. Somit kann der Zeitstempel im Zweifelsfall als letztes Vergleichskriterium herangezogen werden:
            return (int)(a.Package.Timestamp - b.Package.Timestamp).TotalSeconds;
        }

        public static readonly TaskComparer Instance = new TaskComparer();
    }
}
