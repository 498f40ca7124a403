/*
 * Stores settings in a key=value text file. The constructor can load the lines into a dictionary
 * for the Get methods, which parse with invariant culture and give the default only for absent
 * keys. Save rewrites the whole file from an Editor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace WPFMusicDownload
{
    /// <summary>
    /// A settings file of plain text, one key=value a line.
    /// </summary>
    public class SharedPreferences
    {
        private readonly string path;
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        /// <summary>
        /// With load true the file is read at once; a file that cannot be read throws.
        /// </summary>
        public SharedPreferences(string path, bool load)
        {
            this.path = path;
            if (!load) return;
            foreach (string line in File.ReadAllLines(path))
            {
                int split = line.IndexOf('=');
                // A blank line, a line with no '=' or one starting with '=' aborts loading; a=b=c
                // gives key a, value b=c, and a repeated key keeps its last value.
                if (split < 1) throw new FormatException("Not a key=value line: " + line);
                values[line.Substring(0, split)] = line.Substring(split + 1);
            }
        }

        public void Save(Editor editor)
        {
            // Keys not put into the editor are dropped from the file, and the loaded values the
            // Get methods read stay as they were.
            File.WriteAllLines(path, editor.Values.Select(v => v.Key + "=" + v.Value));
        }

        public int GetInt32(string key, int defaultValue)
        {
            string value;
            return values.TryGetValue(key, out value) ? int.Parse(value, CultureInfo.InvariantCulture) : defaultValue;
        }

        public bool GetBoolean(string key, bool defaultValue)
        {
            string value;
            return values.TryGetValue(key, out value) ? bool.Parse(value) : defaultValue;
        }

        public string GetString(string key, string defaultValue)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : defaultValue;
        }

        public double GetDouble(string key, double defaultValue)
        {
            string value;
            return values.TryGetValue(key, out value) ? double.Parse(value, CultureInfo.InvariantCulture) : defaultValue;
        }
    }
}
