using System.Diagnostics;

namespace Quavavo.Britetix
{
    public static class Execution
    {
        /// <summary>
        /// Startet das Programm im angegebenen Verzeichnis (null: im aktuellen), wartet auf sein Ende und gibt den
        /// Exit-Code zurück. Die Argumente werden so, wie sie kommen, mit Leerzeichen verbunden.
        /// </summary>
        public static int RunIn(string workingDirectory, string fileName, params string[] arguments)
        {
            var location = nameof(Execution) + "." + nameof(RunIn) + "(): ";
            // Arguments are joined without quoting, so an argument with spaces must carry its own
            // quotes, as the BackupPath argument does.
            var startInfo = new ProcessStartInfo(fileName, string.Join(" ", arguments))
            {
                UseShellExecute = false,
                WorkingDirectory = workingDirectory ?? "",
            };

            Log.Info(location + "Starte " + startInfo.FileName + " " + startInfo.Arguments);
            using (var process = Process.Start(startInfo))
            {
                // Blocks the calling thread until the program exits, with no timeout.
                process.WaitForExit();
                Log.Info(location + startInfo.FileName + " wurde mit Exit-Code " + process.ExitCode + " beendet");
                return process.ExitCode;
            }
        }

        public static int Run(string fileName, params string[] arguments) => RunIn(null, fileName, arguments);
    }
}
