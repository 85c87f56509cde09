/*
 * Appends timestamped, level-tagged lines to a UTF-8 file without BOM; Create makes the directory
 * first. Write and Close lock the same writer, so lines from several threads don't interleave.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Quavavo.Britetix
{
    /// <summary>Eine Log-Datei, an die Zeilen mit Zeit und Stufe angehängt werden.</summary>
    public sealed class LogFile
    {
        private readonly StreamWriter _writer;

        public string Path { get; }

        private LogFile(string path)
        {
            Path = path;
            // Append mode keeps lines from earlier runs, and AutoFlush puts each line on disk at
            // once.
            _writer = new StreamWriter(path, true, new UTF8Encoding(false)) { AutoFlush = true };
        }

        public static LogFile Create(string path)
        {
            // Resolving the full path first gives a bare file name the current directory rather
            // than an empty directory name.
            var directory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
            Directory.CreateDirectory(directory);
            return new LogFile(path);
        }

        public void Close()
        {
            lock (_writer)
            {
                _writer.Close();
            }
        }

        private void Write(string level, string message)
        {
            lock (_writer)
            {
                // The invariant culture keeps the timestamp format independent of the system
                // locale. Levels are five characters wide ("WARN ", "INFO "), so messages start in
                // the same column.
                _writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + level + " " + message);
            }
        }

        public void Fatal(string message) => Write("FATAL", message);

        public void Error(string message) => Write("ERROR", message);

        public void Warning(string message) => Write("WARN ", message);

        public void Info(string message) => Write("INFO ", message);

        public void Debug(string message) => Write("DEBUG", message);
    }
}
