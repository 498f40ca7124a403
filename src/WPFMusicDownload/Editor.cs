/*
 * Collects typed settings as strings keyed by name for SharedPreferences.Save to write; numbers
 * use invariant culture, and a repeated key keeps only the last value put.
 */
using System.Collections.Generic;
using System.Globalization;

namespace WPFMusicDownload
{
    /// <summary>
    /// The values that SharedPreferences.Save writes.
    /// </summary>
    public class Editor
    {
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>();

        public void PutInt32(string key, int value)
        {
            Values[key] = value.ToString(CultureInfo.InvariantCulture);
        }

        public void PutBoolean(string key, bool value)
        {
            Values[key] = value.ToString();
        }

        public void PutString(string key, string value)
        {
            Values[key] = value;
        }

        public void PutDouble(string key, double value)
        {
            // "R" round-trips, so GetDouble parses back the identical double.
            Values[key] = value.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
