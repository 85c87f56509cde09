/*
 * Plans the steps for an external backup of an application without running them. A virtual
 * application is built from the given one and moved through every available update, and then a
 * backup task is added. IsAllowed rejects applications whose version is zero or void, calls
 * Create, and reports whether it returned a sequence with content.
 */
using System;
using Quavavo.Britetix.State;

namespace Quavavo.Britetix.Tasks.Sequences
{
    public static class BackupTaskSequence
    {
        public static TaskSequence Create(BritetixApplication application, string backupBasePath)
        {
            var prefix = $"{nameof(BackupTaskSequence)}.{nameof(Create)}({application}, {backupBasePath}): ";
            var result = new TaskSequence();
            var virtualApplication = new VirtualApplication(application);
            while (true)
            {
                // Each pass picks the best update for the current version of the virtual
                // application. The loop ends only when no update fits, so the backup is planned
                // against the newest reachable version. The task is started on virtualApplication
                // so that the next CreateBest call sees the state after this step.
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
            {
                // In the update loop, a missing task just ends the loop. Here, a missing backup
                // task makes the whole plan fail with null.
                var backupTask = BackupTask.CreateBest(virtualApplication, backupBasePath);
                if (backupTask == null)
                {
                    Log.Debug(prefix + "Es ist keine externe Datensicherung möglich");
                    return null;
                }
                if (!backupTask.Start(virtualApplication, true, true).IsOk)
                {
                    Log.Error(prefix + "Der gefundene Schritt ist trotz vorheriger Prüfung nicht ausführbar");
                    return null;
                }
                result.Add(Stage.Main, backupTask);
            }
            return result;
        }

        /// <summary>
        /// Prüft, ob anhand einer Anwendung eine Datensicherung erstellt werden kann.
        /// </summary>
        /// <param name="application">Die Anwendung.</param>
        /// <returns>True, falls die Datensicherung möglich erscheint; andernfalls false.</returns>
        internal static bool IsAllowed(BritetixApplication application, string backupBasePath)
        {
            if (application == null)
                throw new ArgumentNullException(nameof(application));
            var prefix = $"{nameof(BackupTaskSequence)}.{nameof(IsAllowed)}({application}): ";
            if (application.Version.IsZeroOrVoid)
            {
                Log.Debug(prefix + "die Anwendung ist nicht (mehr) installiert und kann daher nicht gesichert werden");
                return false;
            }
            // A null result and a sequence without content both count as not allowed.
            var sequence = Create(application, backupBasePath);
            if (sequence?.HasContent != true)
            {
                Log.Info(prefix + "es wurde keine Möglichkeit zur Datensicherung gefunden");
                return false;
            }
            Log.Info(prefix + "Datensicherung ist möglich: " + sequence);
            return true;
        }
    }
}
