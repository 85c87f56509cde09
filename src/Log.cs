/*
 * Holds one process-wide log file in a static field and forwards messages to it. Every logging
 * call does nothing while no log has been set, or after the log has been closed and moved. A
 * caller first sets the log through one of the SetGlobal methods, then logs, and may finally call
 * CloseAndMoveTo, which releases the file and relocates it.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Quavavo.Britetix.State;

namespace Quavavo.Britetix
{
    /// <summary>
    /// A statically accessible log file created with <see cref="LogFile"/>.
    /// </summary>
    public static class Log
    {
        /// <summary>The global log file.</summary>
        private static LogFile _log;

        /// <summary>
        /// Both public setters go through here; a later call simply replaces the stored reference.
        /// </summary>
        private static void SetGlobal(LogFile logFile) => _log = logFile;

        public static void SetGlobalBritetix(string logFilePathPattern)
            => SetGlobal(LogFile.Create(InstalledBritetix.Instance.GetLogPath(logFilePathPattern)));

        public static void SetGlobal(string logFilePath) => SetGlobal(LogFile.Create(logFilePath));

        public static void Show()
        {
            if (_log != null)
            {
                Process.Start(_log.Path);
            }
        }

        /// <summary>
        /// Each level method returns its argument unchanged, so one expression can both log a
        /// message and pass the same text on, for example as exception text.
        /// </summary>
        public static string Fatal(string message)
        {
            _log?.Fatal(message);
            return message;
        }

        public static string Error(string message)
        {
            _log?.Error(message);
            return message;
        }

        public static string Warning(string message)
        {
            _log?.Warning(message);
            return message;
        }

        public static string Info(string message)
        {
            _log?.Info(message);
            return message;
        }

        public static string Debug(string message)
        {
            _log?.Debug(message);
            return message;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public static void CloseAndMoveTo(string destinationDirPath)
        {
            // This is null when no log was set or when an earlier call already moved it, so a
            // repeated call returns early.
            string currentLogPath = _log?.Path;
            if (currentLogPath == null)
            {
                return;
            }
            _log.Close();
            // The field is cleared before the move, so any logging after this point writes nothing
            // instead of touching the moved file.
            _log = null;
            try
            {
                // The file keeps its name and only changes folder; if the move throws, the file
                // stays at its old path.
                File.Move(currentLogPath, Path.Combine(destinationDirPath, Path.GetFileName(currentLogPath)));
            }
            catch
            {
                // Ignore result and do not log: Filesystem or SecurityExceptions and others are not critical.
            }
        }
    }
}
