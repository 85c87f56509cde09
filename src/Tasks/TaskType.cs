namespace Quavavo.Britetix.Tasks
{
    /// <summary>Die Art einer Aufgabe; <see cref="TaskComparer"/> bevorzugt die höhere.</summary>
    public enum TaskType
    {
        /// <summary>
        /// TaskComparer subtracts these values, so reordering them changes which task is preferred.
        /// </summary>
        Install,
        Update,
        Uninstall,
        Backup,
        Restore,
    }
}
