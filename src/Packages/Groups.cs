using System;

namespace Quavavo.Britetix.Packages
{
    /// <summary>Die Arten von Stationen, für die ein Paket bestimmt ist.</summary>
    [Flags]
    public enum Groups
    {
        /// <summary>
        /// Flag values, so one package can serve several kinds of station, combined with |.
        /// </summary>
        Standalone = 1,
        Server = 2,
        Client = 4,
    }
}
