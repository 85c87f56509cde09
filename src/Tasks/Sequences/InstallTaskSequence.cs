/*
 * Plans the steps for installing an application. On a virtual application it chains one install
 * task. If the virtual application then has a backup, it adds updates toward the backup's version
 * and one restore task. Finally it adds every further update. A missing install or restore task,
 * or any step whose simulated Start fails, makes Create return null. IsAllowed accepts only
 * applications whose version is zero, and then needs a sequence with content from Create.
 */
using System;
using Quavavo.Britetix.State;

namespace Quavavo.Britetix.Tasks.Sequences
{
    public static class InstallTaskSequence
    {
        public static TaskSequence Create(BritetixApplication application)
        {
            var prefix = $"{nameof(InstallTaskSequence)}.{nameof(Create)}({application}): ";
            var result = new TaskSequence();
            var virtualApplication = new VirtualApplication(application);
            {
                // Without an install task there is nothing to build on, so the whole plan is
                // dropped.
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
            // Read after the install step was started, so it reflects the virtual application's
            // state at that point.
            var backup = virtualApplication.Backup;
            if (backup != null)
            {
                // Updates stop when the backup's version is reached or when no update fits. In the
                // second case the restore is still attempted at the lower version, and
                // RestoreTask.CreateBest decides whether that is possible. Example: install gives
                // 1 and the backup is at 3, so updates 1 to 2 and 2 to 3 are added, then the
                // restore.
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
                    // When a backup is present the restore is mandatory: if no restore task fits,
                    // there is no install plan at all.
                    var restoreTask = RestoreTask.CreateBest(virtualApplication);
                    if (restoreTask == null)
                    {
                        Log.Debug(prefix + "Zu der Anwendung existiert ein externes Backup, welches im Rahmen einer Installation nicht eingespielt werden kann.");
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
            // After the optional restore, updates continue to the highest version reachable with
            // the available packages.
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
        /// Prüft, ob auf einem System eine Anwendung installiert werden kann.
        /// </summary>
        /// <param name="application">Der zu prüfende Zustand.</param>
        /// <returns>True, falls die Installation möglich erscheint; andernfalls false.</returns>
        internal static bool IsAllowed(BritetixApplication application)
        {
            if (application == null)
                throw new ArgumentNullException(nameof(application));
            var prefix = $"{nameof(InstallTaskSequence)}.{nameof(IsAllowed)}({application}): ";
            // Uses IsZero, not IsZeroOrVoid as the backup check does, so here only the zero
            // version counts as not installed.
            if (!application.Version.IsZero)
            {
                Log.Debug(prefix + "Die Anwendung ist bereits installiert");
                return false;
            }
            var sequence = Create(application);
            if (sequence?.HasContent != true)
            {
                Log.Info(prefix + "es wurde keine Möglichkeit zur Installation gefunden.");
                return false;
            }
            Log.Info(prefix + "Installation ist möglich: " + sequence);
            return true;
        }
    }
}
