using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RPCViewerDnDUtility.CommonClasses
{
    /// <summary>
    /// Reads and writes one INI file ([section] lines followed by key=value lines), such as
    /// RPCSettings.ini and Path.INI, relative to the current folder. Section and key names match
    /// without regard to case. The window, its progress dialog and the log uploads use these files
    /// from several threads, so every access takes one lock.
    /// </summary>
    public class IniFile
    {
        private static readonly object _lockIniFiles = new object();
        private readonly string m_strPath;

        public IniFile(string path)
        {
            m_strPath = Path.GetFullPath(path);
        }

        /// <summary>
        /// The value of key in section, or string.Empty when the file, the section or the key is
        /// missing.
        /// </summary>
        public string Read(string key, string section)
        {
            lock (_lockIniFiles)
            {
                List<string> lines = ReadLines();
                int index = FindKey(lines, key, FindSection(lines, section));
                return index < 0 ? string.Empty : lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
            }
        }

        /// <summary>
        /// Sets key to value in section, adding the section and the key where they are missing and
        /// keeping every other line.
        /// </summary>
        public void Write(string key, string value, string section)
        {
            lock (_lockIniFiles)
            {
                List<string> lines = ReadLines();
                int sectionIndex = FindSection(lines, section);
                int index = FindKey(lines, key, sectionIndex);
                if (index >= 0)
                {
                    lines[index] = key + "=" + value;
                }
                else if (sectionIndex < 0)
                {
                    lines.Add("[" + section + "]");
                    lines.Add(key + "=" + value);
                }
                else
                {
                    // After the last key=value line of the section, before any blank lines.
                    int insertAt = sectionIndex + 1;
                    for (int i = sectionIndex + 1; i < lines.Count && !IsSectionLine(lines[i]); i++)
                    {
                        if (lines[i].Trim().Length > 0)
                        {
                            insertAt = i + 1;
                        }
                    }
                    lines.Insert(insertAt, key + "=" + value);
                }
                using (FileStream stream = new FileStream(m_strPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)))
                {
                    foreach (string line in lines)
                    {
                        writer.WriteLine(line);
                    }
                }
            }
        }

        private List<string> ReadLines()
        {
            List<string> lines = new List<string>();
            if (File.Exists(m_strPath))
            {
                using (FileStream stream = new FileStream(m_strPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        lines.Add(line);
                    }
                }
            }
            return lines;
        }

        private static bool IsSectionLine(string line)
        {
            string trimmed = line.Trim();
            return trimmed.StartsWith("[") && trimmed.EndsWith("]");
        }

        private static int FindSection(List<string> lines, string section)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                if (IsSectionLine(lines[i]) && string.Equals(lines[i].Trim().Trim('[', ']').Trim(), section, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        private static int FindKey(List<string> lines, string key, int sectionIndex)
        {
            if (sectionIndex < 0)
            {
                return -1;
            }
            for (int i = sectionIndex + 1; i < lines.Count && !IsSectionLine(lines[i]); i++)
            {
                int separator = lines[i].IndexOf('=');
                if (separator > 0 && string.Equals(lines[i].Substring(0, separator).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
