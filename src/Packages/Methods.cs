using System;

namespace Quavavo.Britetix.Packages
{
    /// <summary>Die Methoden, die der Installer eines Pakets anbietet.</summary>
    [Flags]
    public enum Methods
    {
        /// <summary>
        /// Powers of two, so several methods combine into one value with bitwise or.
        /// </summary>
        Install = 1,
        Update = 2,
        Uninstall = 4,
        Backup = 8,
        Restore = 16,
    }
}
