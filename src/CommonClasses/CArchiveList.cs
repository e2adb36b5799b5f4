using System.Collections.Generic;

namespace RPCViewerDnDUtility.CommonClasses
{
    /// <summary>
    /// The dropped or copied paths of one transfer, files and folders, in the order they came.
    /// </summary>
    public class CArchiveList
    {
        public List<string> m_strList = new List<string>();

        public void add(string strPath)
        {
            m_strList.Add(strPath);
        }
    }
}
