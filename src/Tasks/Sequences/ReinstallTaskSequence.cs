using System;
using Quavavo.Britetix.State;
using JetBrains.Annotations;

namespace Quavavo.Britetix.Tasks.Sequences
{
    public static class ReinstallTaskSequence
    {
        /// <summary>
        /// Erzeugt eine FolgeAufgabe, um eine vorhandene Anwendung neu zu installieren.
        /// <para>Bedingungen an den Anfangszustand</para>
        /// <list type="bullet">
        /// <item>Die Anwendung ist überhaupt vorhanden.</item>
        /// </list>
        /// <para>Bedingungen an den Endzustand</para>
        /// <list type="bullet">
        /// <item>Die Anwendung ist danach in der neuesten erreichbaren Version vorhanden.</item>
        /// </list>
        /// <para>Ablauf</para>
        /// <enumeration type="number">
        /// <item>Die Anwendung wird deinstalliert und neu installiert.</item>
        /// <item>Falls ein Backup existiert, wird bis zu dessen Version aktualisiert und es wird eingespielt.</item>
        /// <item>Es wird bis zur höchsten möglichen Version aktualisiert.</item>
        /// </enumeration>
        /// <param name="application">Der aktuelle Systemzustand.</param>
        /// <returns>Die Folge von Aufgabenschritten; oder null, falls keine gefunden wurde.</returns>
        [CanBeNull]
        public static TaskSequence Create(BritetixApplication application)
        {
            var prefix = $"{nameof(ReinstallTaskSequence)}.{nameof(Create)}({application}): ";
            var result = new TaskSequence();
            var virtualApplication = new VirtualApplication(application);
            {
                // The uninstall goes into Stage.Pre; every later step goes into Stage.Main.
                var uninstallTask = UninstallTask.CreateBest(virtualApplication);
                if (uninstallTask == null)
                {
                    Log.Debug(prefix + "Es wurde kein geeignetes Paket für eine Deinstallation gefunden");
                    return null;
                }
                if (!uninstallTask.Start(virtualApplication, true, true).IsOk)
                {
                    Log.Error(prefix + "Der gefundene Schritt ist trotz vorheriger Prüfung nicht ausführbar");
                    return null;
                }
                result.Add(Stage.Pre, uninstallTask);
            }
            {
                // The install is chosen from the state left by the simulated uninstall.
                var installTask = InstallTask.CreateBest(virtualApplication);
                if (installTask == null)
                {
                    Log.Debug(prefix + "Es wurde kein geeignetes Paket für eine Installation gefunden");
                    return null;
                }
                if (!installTask.Start(virtualApplication, true, true).IsOk)
                {
                    Log.Error(prefix + "Der gefundene Schritt ist trotz vorheriger Prüfung nicht ausführbar");
                    return null;
                }
                result.Add(Stage.Main, installTask);
            }
            // Read after the simulated uninstall and install, so a backup is restored only if it
            // is still recorded after those steps.
            var backup = virtualApplication.Backup;
            if (backup != null)
            {
                // Stops at the backup's version or when no update exists. A version still below
                // the backup's makes RestoreTask reject it, and the method then returns null.
                while (virtualApplication.Version < backup.Version)
                {
                    var updateTask = UpdateTask.CreateBest(virtualApplication);
                    if (updateTask == null)
                        break;
                    if (!updateTask.Start(virtualApplication, true, true).IsOk)
                    {
                        Log.Debug(prefix + "Der gefundene Schritt ist trotz vorheriger Prüfung nicht ausführbar");
                        return null;
                    }
                    result.Add(Stage.Main, updateTask);
                }
                {
                    // A recorded backup must be restorable. Otherwise the whole reinstall is
                    // refused instead of dropping the data.
                    var restoreTask = RestoreTask.CreateBest(virtualApplication);
                    if (restoreTask == null)
                    {
                        Log.Debug(prefix + "Zu der Anwendung existiert ein externes Backup, welches im Rahmen einer Neuinstallation nicht eingespielt werden kann.");
                        return null;
                    }
                    if (!restoreTask.Start(virtualApplication, true, true).IsOk)
                    {
                        Log.Error(prefix + "Der gefundene Schritt ist trotz vorheriger Prüfung nicht ausführbar");
                        return null;
                    }
                    result.Add(Stage.Main, restoreTask);
                }
            }
            // These final updates run whether or not a backup was restored.
            while (true)
            {
                var updateTask = UpdateTask.CreateBest(virtualApplication);
                if (updateTask == null)
                    break;
                if (!updateTask.Start(virtualApplication, true, true).IsOk)
                {
                    Log.Error(prefix + "Der gefundene Schritt ist trotz vorheriger Prüfung nicht ausführbar");
                    return null;
                }
                result.Add(Stage.Main, updateTask);
            }
            return result;
        }

        /// <summary>
        /// Prüft, ob eine vorhandene Anwendung neu installiert werden kann.
        /// </summary>
        /// <param name="application">Der zu prüfende Zustand.</param>
        /// <returns>True, falls die Neuinstallation möglich erscheint; andernfalls false.</returns>
        internal static bool IsAllowed(BritetixApplication application)
        {
            if (application == null)
                throw new ArgumentNullException(nameof(application));
            var prefix = $"{nameof(ReinstallTaskSequence)}.{nameof(IsAllowed)}({application}): ";
            // A zero version means there is nothing to reinstall. Only IsZero is tested here, not
            // IsZeroOrVoid.
            if (application.Version.IsZero)
            {
                Log.Debug(prefix + "Die Anwendung ist nicht installiert und kann daher nicht repariert werden");
                return false;
            }
            // Built only to test feasibility; the sequence is discarded.
            var sequence = Create(application);
            if (sequence?.HasContent != true)
            {
                Log.Info(prefix + "es wurde keine Möglichkeit zur Neuinstallation gefunden.");
                return false;
            }
            Log.Info(prefix + "Neuinstallation ist möglich: " + sequence);
            return true;
        }
    }
}
