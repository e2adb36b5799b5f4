using System;
using System.Collections.Generic;
using System.IO;

namespace RPCViewerDnDUtility.CommonClasses
{
    /// <summary>
    /// Walks the paths of a CArchiveList in order and hands them out in sets. A file is one item;
    /// a folder is one item followed by everything inside it, each subfolder again followed by its
    /// contents, so that the host can create every folder before the files in it arrive. Each
    /// call walks on from where the last one stopped and returns 1 while it hands out a set, 0 when
    /// nothing is left and -1 on an error.
    /// </summary>
    public class FileListEnumerator
    {
        private List<string> m_InputList = new List<string>();
        private int m_nNextInput = 0;
        // Items still to hand out inside the current input path, the next one on top.
        private Stack<string> m_PendingItems = new Stack<string>();

        public FileListEnumerator()
        {
        }

        public FileListEnumerator(ref CArchiveList list)
        {
            Init_input_list(ref list);
        }

        public void Init_input_list(ref CArchiveList list)
        {
            m_InputList = list.m_strList;
            m_nNextInput = 0;
            m_PendingItems.Clear();
        }

        /// <summary>
        /// Adds the next items, at most max, to list.
        /// </summary>
        public int GetNextSet(ref List<string> list, int max)
        {
            try
            {
                int count = 0;
                string item;
                while (count < max && (item = NextItem()) != null)
                {
                    list.Add(item);
                    count++;
                }
                return count > 0 ? 1 : 0;
            }
            catch (Exception ex)
            {
                RPCViewerDnDLog.WriteLogFile("Exception @ GetNextSet [" + ex.ToString() + "]");
                return -1;
            }
        }

        /// <summary>
        /// Gives the count of the next items, at most max, and the total bytes of the files among
        /// them.
        /// </summary>
        public int GetNextSetInfo(ref long nitems, ref long size, int max)
        {
            try
            {
                nitems = 0;
                size = 0;
                string item;
                while (nitems < max && (item = NextItem()) != null)
                {
                    nitems++;
                    if (File.Exists(item))
                    {
                        size += new FileInfo(item).Length;
                    }
                }
                return nitems > 0 ? 1 : 0;
            }
            catch (Exception ex)
            {
                RPCViewerDnDLog.WriteLogFile("Exception @ GetNextSetInfo [" + ex.ToString() + "]");
                return -1;
            }
        }

        private string NextItem()
        {
            if (m_PendingItems.Count == 0)
            {
                if (m_nNextInput >= m_InputList.Count)
                {
                    return null;
                }
                m_PendingItems.Push(m_InputList[m_nNextInput++]);
            }
            string item = m_PendingItems.Pop();
            if (Directory.Exists(item))
            {
                string[] entries;
                try
                {
                    entries = Directory.GetFileSystemEntries(item);
                }
                catch (UnauthorizedAccessException)
                {
                    // An access-denied folder is still handed out, so the host creates it empty.
                    RPCViewerDnDLog.WriteLogFile("Access denied listing folder [" + item + "]");
                    entries = new string[0];
                }
                Array.Sort(entries, StringComparer.OrdinalIgnoreCase);
                for (int i = entries.Length - 1; i >= 0; i--)
                {
                    m_PendingItems.Push(entries[i]);
                }
            }
            return item;
        }
    }
}
