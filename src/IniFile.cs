/*
 * Parses ini text line by line into sections of key/value pairs and remembers the order in which
 * sections first appear, so callers can pick the first one. Blank lines and lines starting with
 * ";" or "#" are skipped. A bracketed line switches the current section, and any other line
 * containing "=" becomes a pair in that section.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Quavavo.Britetix
{
    /// <summary>
    /// Eine ini-Datei: <c>ini[section, key]</c> gibt den Wert oder null. Schlüssel vor der ersten [Sektion] stehen in
    /// der Sektion "".
    /// </summary>
    public sealed class IniFile
    {
        /// <summary>
        /// Both levels ignore case, so "[Main]" and "[MAIN]" merge into one section, and a repeated
        /// key overwrites the earlier value.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _sectionNames = new List<string>();

        /// <summary>Die Sektionen in der Reihenfolge der Datei.</summary>
        internal IEnumerable<string> Sections => _sectionNames;

        public IniFile(string path) : this(File.ReadAllLines(path))
        {
        }

        internal IniFile(IEnumerable<string> lines)
        {
            var section = "";
            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith(";", StringComparison.Ordinal) || line.StartsWith("#", StringComparison.Ordinal))
                    continue;

                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    // The name is the trimmed text between the brackets, so "[ Setup ]" gives
                    // "Setup". GetSection registers the section so it appears in Sections even if
                    // it has no keys.
                    section = line.Substring(1, line.Length - 2).Trim();
                    GetSection(section);
                    continue;
                }

                // Splits at the first "=" only, so "Path=a=b" gives key "Path" and value "a=b".
                // Lines without "=" are dropped.
                var columns = line.Split(new[] { '=' }, 2);
                if (columns.Length == 2)
                    GetSection(section)[columns[0].Trim()] = columns[1].Trim();
            }
        }

        private Dictionary<string, string> GetSection(string section)
        {
            // A section is created on first use, and its name is appended only then, so a repeated
            // header adds no second entry to Sections.
            if (!_sections.TryGetValue(section, out var keys))
            {
                _sections[section] = keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _sectionNames.Add(section);
            }
            return keys;
        }

        /// <summary>
        /// An unknown section or key yields null instead of throwing.
        /// </summary>
        public string this[string section, string key] =>
            _sections.TryGetValue(section, out var keys) && keys.TryGetValue(key, out var value) ? value : null;
    }
}
