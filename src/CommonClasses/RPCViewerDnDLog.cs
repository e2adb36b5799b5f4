using System;
using System.Globalization;
using System.IO;

namespace RPCViewerDnDUtility.CommonClasses
{
    /// <summary>
    /// Appends time-stamped lines to the utility's log file, RPCViewerDnDUtility.log in the
    /// current folder. The transfer threads write at once, so each line is written under a lock,
    /// and a failed write is dropped rather than thrown into the caller.
    /// </summary>
    public static class RPCViewerDnDLog
    {
        private const string LogFileName = "RPCViewerDnDUtility.log";
        private static readonly object _lockLogFile = new object();

        public static void WriteLogFile(string strMessage)
        {
            try
            {
                lock (_lockLogFile)
                {
                    File.AppendAllText(LogFileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + strMessage + Environment.NewLine);
                }
            }
            catch (Exception)
            {
                // Logging never stops a transfer.
            }
        }
    }
}
