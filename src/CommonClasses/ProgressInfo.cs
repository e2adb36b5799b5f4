namespace RPCViewerDnDUtility.CommonClasses
{
    /// <summary>
    /// The item count and the byte total of a whole transfer.
    /// </summary>
    public class ProgressInfo
    {
        private long m_nTotalFiles = 0;
        private long m_nTotalSize = 0;

        public void inc_total_files(long nItems)
        {
            m_nTotalFiles += nItems;
        }

        public void add_to_total_size(long nSize)
        {
            m_nTotalSize += nSize;
        }

        public long get_total_files()
        {
            return m_nTotalFiles;
        }

        public long get_total_size()
        {
            return m_nTotalSize;
        }
    }
}
