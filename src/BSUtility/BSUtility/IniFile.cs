/*
 * Keeps INI key/value pairs in a file beside the executable. Each Read or Write loads the whole
 * file again, and Write rewrites all of it, so nothing is cached between calls. Both find their
 * line through FindKey. A missing file reads as empty and is created on the first Write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BSUtility
{
    // Windows INI text ([Section], key=value), read and written in managed code.
    // Section and key names match without regard to case, as GetPrivateProfileString does.
    public class IniFile
    {
        private readonly string path;

        public IniFile(string name)
        {
            // The name resolves against the application's base directory, not the current working
            // directory.
            path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        }

        public string Read(string key, string section)
        {
            List<string> lines = ReadLines();
            int keyLine = FindKey(lines, key, section, out _);
            if (keyLine < 0)
            {
                return string.Empty;
            }
            // The value is everything after the first '=', trimmed, so "Port = 80" gives "80" and
            // "a=b=c" gives "b=c".
            return lines[keyLine].Substring(lines[keyLine].IndexOf('=') + 1).Trim();
        }

        public void Write(string key, string value, string section)
        {
            List<string> lines = ReadLines();
            int keyLine = FindKey(lines, key, section, out int sectionEnd);
            if (keyLine >= 0)
            {
                // The replaced line takes the key as it was passed, so the old spacing and letter
                // case of that line are lost.
                lines[keyLine] = key + "=" + value;
            }
            else if (sectionEnd >= 0)
            {
                // A new key goes after the last non-blank line of its section, so blank lines that
                // separate sections stay below it.
                lines.Insert(sectionEnd, key + "=" + value);
            }
            else
            {
                // A missing section is added at the end of the file together with its first key.
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
            }
            File.WriteAllLines(path, lines, Encoding.Default);
        }

        private List<string> ReadLines()
        {
            return File.Exists(path) ? File.ReadAllLines(path, Encoding.Default).ToList() : new List<string>();
        }

        // Returns the line of the key in the section, or -1; sectionEnd is the line after the
        // section's last entry, or -1 when the section is missing.
        private static int FindKey(List<string> lines, string key, string section, out int sectionEnd)
        {
            sectionEnd = -1;
            bool inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // When a section name appears more than once, a later match moves sectionEnd
                    // again, while a key is still found in the first match.
                    inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    if (inSection)
                    {
                        sectionEnd = i + 1;
                    }
                }
                else if (inSection && line.Length > 0)
                {
                    sectionEnd = i + 1;
                    int eq = line.IndexOf('=');
                    // The condition eq > 0 skips lines that start with '=', since they have no key
                    // name.
                    if (eq > 0 && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        return i;
                    }
                }
            }
            return -1;
        }
    }
}
