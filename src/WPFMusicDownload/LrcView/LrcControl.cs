using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace LrcView
{
    /// <summary>
    /// Shows LRC lyrics in time order and marks the line being sung.
    /// </summary>
    public class LrcControl : ListBox
    {
        private static readonly Regex TimeTag = new Regex(@"\[(\d+):(\d+(?:\.\d+)?)\]");

        private List<KeyValuePair<double, string>> lines = new List<KeyValuePair<double, string>>();

        public LrcControl()
        {
            HorizontalContentAlignment = HorizontalAlignment.Center;
            DisplayMemberPath = "Value";
        }

        /// <summary>
        /// Reads LRC text: [mm:ss.xx] time tags, several on one line; lines with no time tag are
        /// left out. Null or empty text shows nothing.
        /// </summary>
        public void LoadLrc(string lrc)
        {
            lines = new List<KeyValuePair<double, string>>();
            foreach (string line in (lrc ?? "").Split('\n'))
            {
                string text = TimeTag.Replace(line, "").Trim();
                foreach (Match tag in TimeTag.Matches(line))
                {
                    double ms = (int.Parse(tag.Groups[1].Value) * 60 + double.Parse(tag.Groups[2].Value, CultureInfo.InvariantCulture)) * 1000;
                    lines.Add(new KeyValuePair<double, string>(ms, text));
                }
            }
            lines = lines.OrderBy(l => l.Key).ToList();
            ItemsSource = lines;
        }

        /// <summary>
        /// Marks the line being sung at the position (milliseconds) and keeps it in view.
        /// </summary>
        public void LrcRoll(double milliseconds)
        {
            int index = lines.FindLastIndex(l => l.Key <= milliseconds);
            if (index == SelectedIndex) return;
            SelectedIndex = index;
            if (index >= 0) ScrollIntoView(lines[index]);
        }

        public void clear()
        {
            lines = new List<KeyValuePair<double, string>>();
            ItemsSource = lines;
        }
    }
}
