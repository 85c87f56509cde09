/*
 * Plans the repair of an installed application as a reinstall that keeps its data. On a virtual
 * application it first chains an internal backup and an uninstall in the Pre stage. In the Main
 * stage it then chains an install, updates up to the backup's version, a restore and all further
 * updates. Unlike the install plan, failing to reach the backup's version is fatal. Create returns
 * null when any required step is missing or its simulated Start fails. IsAllowed rejects
 * uninstalled applications and otherwise needs a sequence with content.
 */
using System;
using Quavavo.Britetix.State;
using JetBrains.Annotations;

namespace Quavavo.Britetix.Tasks.Sequences
{
    public static class RepairTaskSequence
    {
        /// <summary>
        /// Erzeugt eine FolgeAufgabe, um eine vorhandene Anwendung zu reparieren.
        /// <para>Bedingungen an den Anfangszustand</para>
        /// <list type="bullet">
        /// <item>Die Anwendung ist überhaupt vorhanden.</item>
        /// </list>
        /// <para>Bedingungen an den Endzustand</para>
        /// <list type="bullet">
        /// <item>Die Anwendung ist danach mit ihren gesicherten Daten vorhanden.</item>
        /// </list>
        /// <para>Ablauf</para>
        /// <enumeration type="number">
        /// <item>Es wird eine interne Datensicherung erstellt.</item>
        /// <item>Die Anwendung wird deinstalliert und neu installiert.</item>
        /// <item>Es wird bis zur Version der Datensicherung aktualisiert.</item>
        /// <item>Es wird eine Restore-Datenmigration ausgeführt.</item>
        /// <item>Es wird bis zur höchsten möglichen Version aktualisiert.</item>
        /// </enumeration>
        /// <param name="application">Der aktuelle Systemzustand.</param>
        /// <returns>Die Folge von Aufgabenschritten; oder null, falls keine gefunden wurde.</returns>
        [CanBeNull]
        public static TaskSequence Create(BritetixApplication application)
        {
            var prefix = $"{nameof(RepairTaskSequence)}.{nameof(Create)}({application}): ";
            var result = new TaskSequence();
            var virtualApplication = new VirtualApplication(application);
            {
                // Taken before the uninstall. A null base path is passed here, where
                // BackupTaskSequence passes the caller's backup path.
                var backupTask = BackupTask.CreateBest(virtualApplication, null);
                if (backupTask == null)
                {
                    Log.Debug(prefix + "die interne Datensicherung kann nicht erstellt werden (" + virtualApplication + ")");
                    return null;
                }
                if (!backupTask.Start(virtualApplication, true, true).IsOk)
                {
                    Log.Error(prefix + "Der gefundene Schritt ist trotz vorheriger Prüfung nicht ausführbar (" + virtualApplication + ")");
                    return null;
                }
                // Backup and uninstall go into Stage.Pre; everything from the install on goes into
                // Stage.Main.
                result.Add(Stage.Pre, backupTask);
            }
            {
                // UninstallTask.CreateBest only considers packages whose destination version
                // equals the virtual application's current version.
                var uninstallTask = UninstallTask.CreateBest(virtualApplication);
                if (uninstallTask == null)
                {
                    Log.Debug(prefix + "Es wurde kein geeignetes Paket für eine Deinstallation gefunden (" + virtualApplication + ")");
                    return null;
                }
                if (!uninstallTask.Start(virtualApplication, true, true).IsOk)
                {
                    Log.Error(prefix + "Der gefundene Schritt ist trotz vorheriger Prüfung nicht ausführbar (" + virtualApplication + ")");
                    return null;
                }
                result.Add(Stage.Pre, uninstallTask);
            }
            {
                var installTask = InstallTask.CreateBest(virtualApplication);
                if (installTask == null)
                {
                    Log.Debug(prefix + "Es wurde kein geeignetes Paket für eine Installation gefunden (" + virtualApplication + ")");
                    return null;
                }
                if (!installTask.Start(virtualApplication, true, true).IsOk)
                {
                    Log.Error(prefix + "Der gefundene Schritt ist trotz vorheriger Prüfung nicht ausführbar (" + virtualApplication + ")");
                    return null;
                }
                result.Add(Stage.Main, installTask);
            }
            // Without a backup the target is zero, so the following loop adds no updates. Example:
            // the backup is at 4 and the install yields 2, so updates 2 to 3 and 3 to 4 are
            // expected here.
            var oldVersion = virtualApplication.Backup?.Version ?? ApplicationVersion.Zero;
            while (virtualApplication.Version < oldVersion)
            {
                var updateTask = UpdateTask.CreateBest(virtualApplication);
                if (updateTask == null)
                    break;
                if (!updateTask.Start(virtualApplication, true, true).IsOk)
                {
                    Log.Debug(prefix + "Der gefundene Schritt ist trotz vorheriger Prüfung nicht ausführbar (" + virtualApplication + ")");
                    return null;
                }
                result.Add(Stage.Main, updateTask);
            }
            // If the update chain stops below the backup's version, the repair plan is dropped.
            // Example: the backup is at 4 and updates stop at 3, so the result is null.
            if (virtualApplication.Version < oldVersion)
            {
                Log.Debug(prefix + "die alte Zielversion nicht erreicht werden (" + virtualApplication + ")");
                return null;
            }
            {
                // A restore is required here whether or not a backup was present.
                // RestoreTask.CreateBest decides, and a null result fails the repair.
                var restoreTask = RestoreTask.CreateBest(virtualApplication);
                if (restoreTask == null)
                {
                    Log.Debug(prefix + "die interne Datensicherung kann nicht mehr eingespielt werden (" + virtualApplication + ")");
                    return null;
                }
                if (!restoreTask.Start(virtualApplication, true, true).IsOk)
                {
                    Log.Error(prefix + "Der gefundene Schritt ist trotz vorheriger Prüfung nicht ausführbar (" + virtualApplication + ")");
                    return null;
                }
                result.Add(Stage.Main, restoreTask);
            }
            // Continues past the restored version to the highest reachable one.
            while (true)
            {
                var updateTask = UpdateTask.CreateBest(virtualApplication);
                if (updateTask == null)
                    break;
                if (!updateTask.Start(virtualApplication, true, true).IsOk)
                {
                    Log.Error(prefix + "Der gefundene Schritt ist trotz vorheriger Prüfung nicht ausführbar (" + virtualApplication + ")");
                    return null;
                }
                result.Add(Stage.Main, updateTask);
            }
            return result;
        }

        /// <summary>
        /// Prüft, ob eine vorhandene Anwendung repariert werden kann.
        /// </summary>
        /// <param name="application">Der zu prüfende Zustand.</param>
        /// <returns>True, falls die Reparatur möglich erscheint; andernfalls false.</returns>
        internal static bool IsAllowed(BritetixApplication application)
        {
            if (application == null)
                throw new ArgumentNullException(nameof(application));
            var prefix = $"{nameof(RepairTaskSequence)}.{nameof(IsAllowed)}({application}): ";
            // A zero version means nothing is installed to repair. A void version passes this
            // check and is left to Create.
            if (application.Version.IsZero)
            {
                Log.Debug(prefix + "Die Anwendung ist nicht installiert und kann daher nicht repariert werden");
                return false;
            }
            var sequence = Create(application);
            if (sequence?.HasContent != true)
            {
                Log.Info(prefix + "es wurde keine Möglichkeit zur Reparatur gefunden");
                return false;
            }
            Log.Info(prefix + "Reparatur ist möglich: " + sequence);
            return true;
        }
    }
}
