using Quavavo.Britetix.State;

namespace Quavavo.Britetix.Tasks.Sequences
{
    // ReSharper disable once ClassNeverInstantiated.Global
    internal static class NoneTaskSequence
    {
        /// <summary>
        /// Prüft, ob eine nichts ändernde Aktion möglich ist.
        /// </summary>
        /// <returns>True, falls die Aktion möglich erscheint; andernfalls false.</returns>
        internal static bool IsAllowed()
        {
            // Immer ja
            return true;
        }
    }
}
