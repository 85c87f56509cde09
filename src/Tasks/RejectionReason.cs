namespace Quavavo.Britetix.Tasks
{
    /// <summary>Warum eine Aufgabe im gegebenen Zustand nicht ausgeführt werden kann.</summary>
    public enum RejectionReason
    {
        /// <summary>
        /// None means the task is executable. As the first member, it is also the enum's default
        /// value.
        /// </summary>
        None,
        PackageHasWrongApplication,
        PackageHasWrongVersion,
        ApplicationNotInstalled,
        ApplicationAlreadyInstalled,
        ApplicationHasNoBackup,
        ApplicationHasWrongBackupVersion,
        UnsatisfiedDependencies,
    }
}
