using System;
using System.Collections.Generic;
using System.IO;

namespace Velnefen.IO
{
    /// <summary>
    /// Settings read from an INI file: [section] lines, then key=value lines; lines starting with
    /// ';' or '#' are comments. Sections and keys are matched without regard to case.
    /// </summary>
    public class Ini
    {
        private readonly Dictionary<string, Dictionary<string, string>> _sections =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads the file once; a missing file leaves every value empty.
        /// </summary>
        public Ini(string fileName)
        {
            if (!File.Exists(fileName))
                return;

            Dictionary<string, string> section = null;
            foreach (string raw in File.ReadAllLines(fileName))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string name = line.Substring(1, line.Length - 2).Trim();
                    if (!_sections.TryGetValue(name, out section))
                    {
                        section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        _sections.Add(name, section);
                    }
                    continue;
                }
                int eq = line.IndexOf('=');
                if (section != null && eq > 0)
                    section[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// The value of key in section, or an empty string when either is missing.
        /// </summary>
        public string this[string section, string key]
        {
            get
            {
                Dictionary<string, string> values;
                string value;
                if (_sections.TryGetValue(section, out values) && values.TryGetValue(key, out value))
                    return value;
                return string.Empty;
            }
        }
    }
}
