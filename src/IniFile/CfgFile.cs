using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IniFile
{
    /// <summary>
    /// Configuration file of "[caption]" lines, each followed by "entry=value" lines. Names are
    /// case-sensitive, lines starting with ';' are comments, and '#' is part of a name. The lines are
    /// kept as read, so Save writes back everything that was not set.
    /// </summary>
    public class CfgFile
    {
        private string filename;
        private List<string> lines;

        public CfgFile(string filename)
        {
            this.filename = filename;
            this.lines = new List<string>(File.ReadAllLines(filename));
        }

        /// <summary>
        /// Returns the text after '=' of the entry, or null when it is missing and throwIfMissing is
        /// false.
        /// </summary>
        public string getValue(string caption, string entry, bool throwIfMissing)
        {
            int line = FindEntry(FindCaption(caption), entry);
            if (line >= 0)
            {
                return lines[line].Substring(lines[line].IndexOf('=') + 1).Trim();
            }
            if (throwIfMissing)
            {
                throw new KeyNotFoundException("No entry " + entry + " in caption " + caption);
            }
            return null;
        }

        /// <summary>
        /// Sets an existing entry. A missing caption or entry is added only when addIfMissing is true.
        /// </summary>
        public void setValue(string caption, string entry, string value, bool addIfMissing)
        {
            int captionLine = FindCaption(caption);
            int line = FindEntry(captionLine, entry);
            if (line >= 0)
            {
                lines[line] = entry + "=" + value;
            }
            else if (addIfMissing)
            {
                if (captionLine < 0)
                {
                    lines.Add("[" + caption + "]");
                    captionLine = lines.Count - 1;
                }
                // after the caption's last entry
                lines.Insert(EntryLines(captionLine).DefaultIfEmpty(captionLine).Last() + 1, entry + "=" + value);
            }
        }

        public void Save()
        {
            File.WriteAllLines(filename, lines);
        }

        /// <summary>
        /// Entry names of the caption in file order; throws when the caption is missing.
        /// </summary>
        public List<string> getCaptionNames(string caption)
        {
            int captionLine = FindCaption(caption);
            if (captionLine < 0)
            {
                throw new KeyNotFoundException("No caption " + caption);
            }
            return EntryLines(captionLine).Select(i => EntryName(lines[i])).ToList();
        }

        private int FindCaption(string caption)
        {
            return lines.FindIndex(line => line.Trim() == "[" + caption + "]");
        }

        private int FindEntry(int captionLine, string entry)
        {
            if (captionLine < 0)
                return -1;
            return EntryLines(captionLine).Where(i => EntryName(lines[i]) == entry).DefaultIfEmpty(-1).First();
        }

        /// <summary>
        /// Indexes of the entry lines between the caption and the next one.
        /// </summary>
        private IEnumerable<int> EntryLines(int captionLine)
        {
            for (int i = captionLine + 1; i < lines.Count && !IsCaption(lines[i]); i++)
            {
                if (EntryName(lines[i]) != null)
                    yield return i;
            }
        }

        private static bool IsCaption(string line)
        {
            return line.TrimStart().StartsWith("[");
        }

        /// <summary>
        /// The name before '=', or null for a comment or a line without '='.
        /// </summary>
        private static string EntryName(string line)
        {
            int equals = line.IndexOf('=');
            if (line.TrimStart().StartsWith(";") || equals < 0)
                return null;
            return line.Substring(0, equals).Trim();
        }
    }
}
