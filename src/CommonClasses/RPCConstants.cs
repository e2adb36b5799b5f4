using System;
using System.Text;

namespace RPCViewerDnDUtility.CommonClasses
{
    /// <summary>
    /// Values shared by the window and the transfer engine: the H2V folders, the host's
    /// file-transfer version and the file-transfer command bytes.
    /// </summary>
    public static class RPCConstants
    {
        // H2V: the local destination folder and the host's source folder.
        public static string LeftSourcePath = string.Empty;
        public static string RightSourcePath = string.Empty;

        // The host's file-transfer version, from SendViewerVer_GetHostVer.
        public static int m_iFTHostVersion = 0;

        public const byte RPC_FT_CMD_UPLOAD_FILE = 17;
        public const byte RPC_FT_CMD_UPLOAD_FILE_RESUME = 35;
        public const byte RPC_FT_CMD_UPLOAD_LOOP_COMPLETED = 53;

        // Extensions of files that are already compressed, each followed by '|': their chunks are
        // sent without compression.
        public const string EXCLUDE_EXTN = ".zip|.rar|.7z|.gz|.tgz|.bz2|.xz|.cab|.jar|.apk|.jpg|.jpeg|.png|.gif|.mp3|.mp4|.m4a|.avi|.mkv|.mov|.wmv|.wma|.docx|.xlsx|.pptx|";

        private static readonly Random random = new Random();

        /// <summary>
        /// length random upper-case letters, for the names of the temporary transfer-log files.
        /// </summary>
        public static string RandomString(int length)
        {
            StringBuilder builder = new StringBuilder(length);
            lock (random)
            {
                for (int i = 0; i < length; i++)
                {
                    builder.Append((char)('A' + random.Next(26)));
                }
            }
            return builder.ToString();
        }
    }
}
