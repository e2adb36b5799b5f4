/*
 * Uploads files and folders from this machine to a connected host over the SocketCommunication
 * channel, using a length-prefixed binary protocol. DoUploadForDragAndDrop sends the path list,
 * reads which files the host already has, and sends the total size. upload_dataForDragAndDrop then
 * walks the list, creating folders on the host and passing files to upload_file. upload_file
 * chooses to overwrite, skip or resume, and streams chunks through StartFileTransfer or
 * InitiateResumeBackupV2H, which compress and/or encrypt each chunk as the extension and
 * connection settings require. Instance fields carry the exclude and skip maps and the resume
 * state between steps, while static App flags stop, abort or switch the transport.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using WF = System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using System.Management;
using Newtonsoft.Json;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace RPCViewerDnDUtility.CommonClasses
{
    /// <summary>
    /// One viewer-to-host upload session. The caller's path list is the work to do, every byte goes
    /// through the SocketCommunication singleton, and the MainWindow instance receives progress
    /// updates and error text and handles the acknowledgement waits. Paths such as the source and
    /// destination parents and the command type are stored in fields inherited from FTBase.
    /// </summary>
    public class FTSubSet : FTBase
    {
        /// <summary>
        /// Paths the host reported as already present, but with a different size or timestamp or
        /// with a comparison that threw. upload_file asks the user before overwriting them.
        /// get_upload_list_ack fills this map, and its value is always true, so only the presence
        /// of a key matters.
        /// </summary>
        private Dictionary<string, bool> excludedFileList = new Dictionary<string, bool>();
        /// <summary>
        /// Paths whose local size and timestamp exactly match the host's copy. upload_file does not
        /// send these; it reports each one as fully transferred so the progress total still adds
        /// up.
        /// </summary>
        private Dictionary<string, bool> skipFileListV2H = new Dictionary<string, bool>();
        public AESEncryptionTool encryptTool = new AESEncryptionTool();
        public CompressionHelper compressTool = new CompressionHelper();
        /// <summary>
        /// Only one of m_sock and m_WebSock is set by the constructor. ExecuteWithDelay closes
        /// whichever is present before a retry or abort. The data itself is sent through
        /// SocketCommunication, not through these fields.
        /// </summary>
        private Socket m_sock;
        private RPCNinjaWebSocketClient m_WebSock;
        /// <summary>
        /// Replaced by the caller's list in the constructor, so the in-place Reverse in
        /// upload_dataForDragAndDrop also changes the list the caller holds.
        /// </summary>
        private List<string> m_ftList = new List<string>();
        /// <summary>
        /// StartFileTransfer sets this to the length of the file it opened. When retrying,
        /// upload_file compares it with the file on disk to decide whether resuming is still valid.
        /// </summary>
        public long m_Size = 0;
        /// <summary>
        /// Maps each path to its index in the reversed list. Because of the ContainsKey check, a
        /// path listed twice keeps its first index.
        /// </summary>
        private Dictionary<string, int> V2HFileDict = new Dictionary<string, int>();
        /// <summary>
        /// Bytes of the current file sent so far by StartFileTransfer. It is reset to 0 whenever a
        /// log record is built for the file and at the end of InitiateResumeBackupV2H.
        /// </summary>
        public int V2Htransfer_size = 0;
        /// <summary>
        /// Set to the file's path when a transfer throws or switches transport. A non-empty value
        /// on a retry sends upload_file down the resume branch. It is set back to empty before
        /// every fresh upload.
        /// </summary>
        public string strResumeFilePath = String.Empty;
        /// <summary>
        /// Last-write time of the file StartFileTransfer opened, in the same month/day/year,
        /// 24-hour, seconds-precision format used everywhere here. Changes within the same second
        /// are therefore not detected.
        /// </summary>
        public string m_strLMD = String.Empty;
        MainWindow BInstance;
        Stopwatch m_stopwatch;
        /// <summary>
        /// Set by the overwrite prompt's "remember for all" choice. Once set, later changed files
        /// are overwritten without asking.
        /// </summary>
        public bool isRemAllChkdForOvrride_VTH = false;
        /// <summary>
        /// Set by the same prompt. Once set, upload_file skips every later file that the host
        /// already has in a different version.
        /// </summary>
        public bool isRemAllChkdForSkip_VTH = false;

        public FTSubSet(MainWindow BrowserInstance, ref Stopwatch stopwatch, string strSource_parent_path,
            string strDest_parent_path, ft_type nCommandType, ref List<String> ftList, Socket sock = null, RPCNinjaWebSocketClient WebSock = null)
        {
            BInstance = BrowserInstance;
            m_strSource_parent_path = strSource_parent_path;
            m_strDest_parent_path = strDest_parent_path;
            m_nCommandType = nCommandType;
            // The field initializer has already created a fresh list, so this Clear only empties
            // that list before it is replaced by the caller's list below.
            if (m_ftList != null)
            {
                m_ftList.Clear();
            }

            V2HFileDict = new Dictionary<string, int>();
            m_ftList = ftList;
            // When both a socket and a web socket are passed, only the socket is kept.
            if (sock != null)
            {
                m_sock = sock;
            }
            else if (WebSock != null)
            {
                m_WebSock = WebSock;
            }
           
            // The stopwatch reference is shared with the caller, so the elapsed time keeps
            // accumulating across files and shows in each progress update.
            m_stopwatch = stopwatch;
        }

        /// <summary>
        /// Runs the whole upload. It first exchanges the list with the host, retrying that exchange
        /// after connection errors, and then uploads the data unless the session was aborted or
        /// stopped. The list exchange must be complete before any file data is sent, because the
        /// host's reply fills the exclude and skip maps that upload_file consults.
        /// </summary>
        public void DoUploadForDragAndDrop()
        {
            // Static direction flag, set before anything is sent.
            MainWindow.ViewerToHost = true;

            bool bRetry = false;
            int nRetryCount = 0;
            // Each retry restarts from the single lead byte, so after a reconnect the host
            // receives the complete handshake again rather than a partial list.
            do
            {
                try
                {
                    // Emptied here so a retried attempt does not carry over exclusions from a
                    // failed one.
                    excludedFileList.Clear();
                    try
                    {
                        // A single byte with the value 60 opens the upload exchange. It is sent
                        // before the list.
                        byte[] buf = new byte[1];
                        buf[0] = 60;

                        SocketCommunication.GetInstance.Send(buf, 1, false);
                    }
                    catch (Exception)
                    {
                        throw;
                    }


                    // The list sender returns 0 only when a stop was pressed during listing and
                    // the -5 terminator went out. In that case no ack is read and no total size is
                    // sent, and the loop breaks straight away.
                    if (send_upload_list_info_to_hostForDragAndDrop() == 1)//Send Info to Host Returns one just to check if connection exception occured
                    {
                        get_upload_list_ack();
                        try
                        {
                            // The 8-byte total is sent in this machine's byte order, and only
                            // after the host's whole reply has been read.
                            byte[] buf_size = System.BitConverter.GetBytes(BInstance.TotalBackupSetSize);
                            SocketCommunication.GetInstance.Send(buf_size, 8, false);
                            RPCViewerDnDLog.WriteLogFile("Total Transffered set Size : [" + BInstance.TotalBackupSetSize.ToString() + "]");
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                    }
                    else
                    {
                        break;
                    }

                    // Success ends the loop and resets the retry count, so a later failure gets a
                    // fresh budget of 20 retries.
                    bRetry = false;
                    nRetryCount = 0;
                }
                catch (SocketException soe)
                {
                    // A dropped connection is marked on the window and then retried after a delay.
                    // ExecuteWithDelay returns true once the retry budget is spent, and that ends
                    // the loop with App.abortFT set.
                    BInstance.Connectionestablished = false;
                    SocketCommunication.GetInstance.CheckIfConnected();
                    RPCViewerDnDLog.WriteLogFile("@E DoUploadForDragAndDrop SocketException : " + soe.ToString());

                    if (ExecuteWithDelay(ref bRetry, ref nRetryCount))
                    {
                        RPCViewerDnDLog.WriteLogFile("Connection failed...Retried in DoUpload");
                        break;
                    }
                }

                catch (ObjectDisposedException ode)
                {
                    // Same handling as for SocketException, since a socket closed during a retry
                    // can surface as a disposed object.
                    BInstance.Connectionestablished = false;
                    SocketCommunication.GetInstance.CheckIfConnected();
                    RPCViewerDnDLog.WriteLogFile("@E DoUploadForDragAndDrop Exception : " + ode.ToString());

                    if (ExecuteWithDelay(ref bRetry, ref nRetryCount))
                    {
                        RPCViewerDnDLog.WriteLogFile("Connection failed...Retried in DoUpload");
                        break;
                    }
                }
                catch (Exception)
                {
                    // Any other failure is not retried. Setting abortFT makes the check below skip
                    // the data upload.
                    App.abortFT = true;
                    break;
                }
            } while (bRetry);

            // A failed connection or a stop while the list was sent leaves nothing to upload.
            if (!App.abortFT && !App.stopFT)
            {
                upload_dataForDragAndDrop(ref m_stopwatch);
            }
        }

        /// <summary>
        /// Decides whether a failed step is retried. Below 20 tries, it increments the count, sets
        /// Retry, closes the connection, sleeps 5 seconds and returns false. For example, a count
        /// of 0 becomes 1. The call that finds the count at 20 sets abortFT, closes the connection,
        /// shows an error and returns true. A caller whose count is not reset therefore retries at
        /// most 20 times, after about 100 seconds of sleeping.
        /// </summary>
        private bool ExecuteWithDelay(ref bool Retry, ref int nRetryCount)
        {
            if (nRetryCount < 20)
            {
                nRetryCount = nRetryCount + 1;
                Retry = true;

                if (m_sock != null)
                {
                    m_sock.Close();
                }
                if (m_WebSock != null)
                {
                    m_WebSock.CloseConnection();
                }

                Thread.Sleep(5000);
                return false;
            }
            else
            {
                App.abortFT = true;
                if (m_sock != null)
                {
                    m_sock.Close();
                }
                if (m_WebSock != null)
                {
                    m_WebSock.CloseConnection();
                }

                RPCViewerDnDLog.WriteLogFile("File transfer aborted due to network disconnection");
                BInstance.UpdateDnDnCnPErrorMessage("Unable to copy file.Try again.");
                return true;
            }
        }

        /// <summary>
        /// Sends the path list. The layout is a 4-byte length and the UTF-8 source parent path,
        /// then for each entry a 4-byte length and its UTF-8 path, optionally followed by size and
        /// timestamp fields, and finally a 4-byte terminator. For example, the path "C:\a" goes out
        /// as the length 4 and then its 4 bytes. It returns 1 normally and 0 when stopped.
        /// </summary>
        public int send_upload_list_info_to_hostForDragAndDrop()
        {
            int rc = 1;

            int msg_part_len = 0;
            // For a Linux host, trailing backslashes are removed from the parent, so "C:\Data\" is
            // sent as "C:\Data".
            if (App.IsHostLinux)
            {
                m_strSource_parent_path = m_strSource_parent_path.TrimEnd('\\');
            }
            byte[] source = Encoding.UTF8.GetBytes(m_strSource_parent_path);
            int source_len = source.Length;
            byte[] source_partlen = System.BitConverter.GetBytes(source_len);
            if (App.TestingLogEnable)
            {
                RPCViewerDnDLog.WriteLogFile("source len: " + source_len);
            }
            SocketCommunication.GetInstance.Send(source_partlen, 4, false);
            SocketCommunication.GetInstance.Send(source, source_len, false);
            if (App.TestingLogEnable)
            {
                RPCViewerDnDLog.WriteLogFile("source path: " + m_strSource_parent_path);
            }

            #region Sending Pacakged Files Loop
            foreach (var item in m_ftList)
            {
                string strPath = String.Empty;

                strPath = item;

                // The stop flag is checked before an entry is written, so the host never receives
                // half an entry. The -5 terminator then tells it the list was cut short.
                if (App.stopFT)
                {
                    break;
                }
                byte[] path = Encoding.UTF8.GetBytes(strPath);
                msg_part_len = path.Length;
                SocketCommunication.GetInstance.Send(System.BitConverter.GetBytes(msg_part_len), 4, false);
                SocketCommunication.GetInstance.Send(path, msg_part_len, false);
                // The size and timestamp fields are only present when
                // App.CheckForInsufficientSpace is set, so the layout of every entry depends on
                // this flag.
                if (App.CheckForInsufficientSpace)
                {
                    // Anything that is not an existing directory is treated as a file. If the file
                    // has vanished, FileInfo.Length throws, which DoUploadForDragAndDrop's general
                    // catch turns into an abort.
                    if (!Directory.Exists(item))
                    {
                        FileInfo fileInfo = new FileInfo(item);
                        long file_size = fileInfo.Length;
                        // Invariant culture keeps the same digits and separators on every machine.
                        // The host-side comparison in get_upload_list_ack relies on the same
                        // format string.
                        string file_lmd = fileInfo.LastWriteTime.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                        byte[] file_size_byte = System.BitConverter.GetBytes(file_size);
                        byte[] file_lmd_byte = Encoding.UTF8.GetBytes(file_lmd);
                        int file_lmd_byte_length = file_lmd_byte.Length;
                        byte[] file_lmd_byte_length_byte = System.BitConverter.GetBytes(file_lmd_byte_length);

                        SocketCommunication.GetInstance.Send(file_size_byte, 8, false);
                        SocketCommunication.GetInstance.Send(file_lmd_byte_length_byte, 4, false);
                        SocketCommunication.GetInstance.Send(file_lmd_byte, file_lmd_byte_length, false);
                    }
                    else
                    {
                        // Directories carry size 0 and the one-character timestamp "0", so the
                        // fields have the same shape as for files.
                        long file_size = 0;
                        string file_lmd = "0";
                        byte[] file_size_byte = System.BitConverter.GetBytes(file_size);
                        byte[] file_lmd_byte = Encoding.UTF8.GetBytes(file_lmd);
                        int file_lmd_byte_length = file_lmd_byte.Length;
                        byte[] file_lmd_byte_length_byte = System.BitConverter.GetBytes(file_lmd_byte_length);
                        SocketCommunication.GetInstance.Send(file_size_byte, 8, false);
                        SocketCommunication.GetInstance.Send(file_lmd_byte_length_byte, 4, false);
                        SocketCommunication.GetInstance.Send(file_lmd_byte, file_lmd_byte_length, false);
                    }
                }
            }
            #endregion
            // A 0 terminator means the list is complete. -5 means it was stopped, and rc becomes 0
            // so the caller skips the ack and size exchange.
            if (!App.stopFT)
            {
                msg_part_len = 0;
            }
            else
            {//if pressed stop abort loop and sending stop -5
                msg_part_len = -5;
                rc = 0;
            }

            SocketCommunication.GetInstance.Send(System.BitConverter.GetBytes(msg_part_len), 4, false);

            return rc;
        }

        /// <summary>
        /// Reads the host's reply to the path list. 4-byte message types are read until type 19
        /// arrives, and any type without a case is read and ignored. Type 18 carries the files the
        /// host already has, which are sorted into the skip or exclude map. The method returns 0
        /// when the host sends -5 inside that list, and 1 otherwise.
        /// </summary>
        public int get_upload_list_ack()
        {
            RPCViewerDnDLog.WriteLogFile("get_upload_list_ack - start");

            int rc = 1;
            int msg_type;

            do
            {
                msg_type = -1;

                byte[] type = new byte[4];
                SocketCommunication.GetInstance.Receive(ref type, 4, 0, false);
                msg_type = System.BitConverter.ToInt32(type, 0);
                RPCViewerDnDLog.WriteLogFile("Ack type : [" + msg_type.ToString() + "]");
                switch (msg_type)
                {
                    // Both maps are cleared at the start of each type-18 list, so only the most
                    // recent list the host sends counts.
                    case 18:
                        {
                            excludedFileList.Clear();
                            skipFileListV2H.Clear();
                            int pathLen = 0;
                            byte[] pathLenByte = new byte[4];
                            // Each record is a 4-byte path length, the UTF-8 path, an 8-byte size,
                            // a 4-byte timestamp length and the UTF-8 timestamp. A length of 0, or
                            // any negative value other than -5, ends the list.
                            do
                            {
                                SocketCommunication.GetInstance.Receive(ref pathLenByte, 4, 0, false);
                                pathLen = System.BitConverter.ToInt32(pathLenByte, 0);
                                // Returning here leaves the rest of the host's reply, including
                                // type 19 and any disk-space byte, unread.
                                if (pathLen == -5)
                                {//Upload or Download Stopped by Host
                                    App.H2VStop = true;
                                    rc = 0;
                                    return rc;
                                }
                                if (pathLen > 0)
                                {
                                    byte[] path = new byte[pathLen];
                                    SocketCommunication.GetInstance.Receive(ref path, pathLen, 0, false);
                                    string strExcludePath = Encoding.UTF8.GetString(path, 0, pathLen);
                                    // Converted to the local path form so the keys match the
                                    // m_ftList entries that upload_file looks up. Dictionary keys
                                    // compare exactly, so the case and separators must match too.
                                    strExcludePath = BInstance.WindowsPath(strExcludePath);

                                    byte[] filesize = new byte[8];
                                    SocketCommunication.GetInstance.Receive(ref filesize, 8, 0, false);
                                    long host_file_size = System.BitConverter.ToInt64(filesize, 0);

                                    byte[] file_lmd_byte_length = new byte[4];
                                    SocketCommunication.GetInstance.Receive(ref file_lmd_byte_length, 4, 0, false);
                                    int host_file_lmd_len = System.BitConverter.ToInt32(file_lmd_byte_length, 0);

                                    byte[] file_lmd_byte = new byte[host_file_lmd_len];
                                    SocketCommunication.GetInstance.Receive(ref file_lmd_byte, host_file_lmd_len, 0, false);
                                    string host_file_lmd = Encoding.UTF8.GetString(file_lmd_byte, 0, host_file_lmd_len);

                                    // Directory entries are read in full to keep the stream
                                    // aligned, but they are not compared or stored.
                                    if (!Directory.Exists(strExcludePath))
                                    {
                                        try
                                        {
                                            FileInfo fileInfo = new FileInfo(strExcludePath);
                                            long file_size = fileInfo.Length;
                                            string file_lmd = fileInfo.LastWriteTime.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                                            // Both size and timestamp must match. For example,
                                            // 1000 bytes on both sides with identical timestamp
                                            // strings means skip. A 1000-byte host copy against a
                                            // 1001-byte local file, or timestamps differing by one
                                            // second, go to the exclude map and lead to the
                                            // overwrite prompt.
                                            if (file_size == host_file_size && file_lmd.Trim() == host_file_lmd.Trim())
                                            {
                                                if (!skipFileListV2H.ContainsKey(strExcludePath))
                                                {
                                                    skipFileListV2H.Add(strExcludePath, true);
                                                }
                                            }
                                            else
                                            {
                                                if (!excludedFileList.ContainsKey(strExcludePath))
                                                {
                                                    excludedFileList.Add(strExcludePath, true);
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // If the local file cannot be read, the entry is
                                            // treated as different, so the user is asked rather
                                            // than the file being silently skipped.
                                            if (!excludedFileList.ContainsKey(strExcludePath))
                                            {
                                                excludedFileList.Add(strExcludePath, true);
                                            }
                                            RPCViewerDnDLog.WriteLogFile("exception comparing files: " + ex.ToString());
                                        }
                                    }
                                }
                            } while (pathLen > 0);
                            break;
                        }
                    case 48:
                        {
                            if (App.TestingLogEnable)
                            {
                                RPCViewerDnDLog.WriteLogFile("Received RPC_FT_CMD_SKIPITEM!!");
                            } 
                            break;
                        }
                    case 19:
                        {
                            RPCViewerDnDLog.WriteLogFile("Received RPC_FT_CMD_UPLOAD_ACK_END!!");
                            break;
                        }
                }
            } while (msg_type != 19);

            // The extra byte is read only in this flag combination. A 0 value sets
            // abortInsufficientSpace for the rest of the program to act on.
            if (App.CheckForInsufficientSpace && !App.V2HDestPerIssue)
            {
                byte[] is_disk_space_ok = new byte[1];
                SocketCommunication.GetInstance.Receive(ref is_disk_space_ok, 1, 0, false);
                if (is_disk_space_ok[0] == 0)
                {
                    App.abortInsufficientSpace = true;
                }
            }


            return rc;
        }

        /// <summary>
        /// Walks the list in its original order. Folders are created on the host and files go to
        /// upload_file, until the end of the list, a stop or an abort. It then waits for
        /// outstanding acknowledgements and hands the collected log records to a background thread.
        /// Finally it sends the loop-completed byte unless the session was aborted, and resets the
        /// socket-choice flags.
        /// </summary>
        public void upload_dataForDragAndDrop(ref Stopwatch stopwatch)
        {
            RPCViewerDnDLog.WriteLogFile("Starting fT for DnD");
            RPCViewerDnDLog.WriteLogFile("Count = " + m_ftList.Count.ToString());
            // Reversing and then counting down gives the original order. For example,
            // ["A","B","C"] becomes ["C","B","A"], and index 2 ("A") is handled first.
            m_ftList.Reverse();
            // These static flags choose which socket SocketCommunication uses. They start on UDP
            // or on the other socket depending on App.IsEnableUdpConnection, and upload_file may
            // later switch them to UDP.
            if (App.IsEnableUdpConnection)
            {
                App.IsUdpConnection = true;
                App.IsWebSocket1Free = true;
                App.IsUdpSocket1Free = false;
            }
            else
            {
                App.IsWebSocket1Free = false;
                App.IsUdpSocket1Free = true;
            }

            // Both values are fixed for the whole loop. The chunk size decides where files are
            // split, and the big-chunk mode decides how acknowledgements are awaited in the
            // transfer methods.
            bool bBigChuckTransfer = BInstance.VersionCheckForBigChunkTransfer();
            int _bufferSize = BInstance.GetBufferSize();

            // These counters are passed by reference through upload_file into both transfer
            // methods, so the acknowledgement window carries over from one file to the next.
            int AckCounter = 0;
            int AdvancePacketCount = 3;
            for (int item = m_ftList.Count - 1; item >= 0; item--)
            {
                if (!V2HFileDict.ContainsKey(m_ftList[item]))
                {
                    V2HFileDict.Add(m_ftList[item], item);
                }

                if (Directory.Exists(m_ftList[item]))//Directory
                {
                    if (bBigChuckTransfer)
                    {
                        int ACKCntLog = 0;
                        BInstance.WaitForV2HChuckEndACK(0, ref AckCounter, ref ACKCntLog); //Refreshing Ack Counter for Big Chunk Transfer
                    }
                    // Folders are created for every non-Mac host. For a Mac host they are created
                    // only when the version check passes or the host OS type is 7; otherwise they
                    // are logged and skipped.
                    if (!App.ISHostMAC || (App.ISHostMAC && (MainWindow.VersionCheckForAckFix() >= 0 || MainWindow.RPC_FT_H_OSTYPE == 7)))
                    {
                        // Creating Empty  / Access denied  folders on Host PC if machine OS is windows / Mac if host OS is Mac
                        bool bRetry = false;
                        int nRetryCount = 0;

                        do
                        {
                            try
                            {
                                // Builds the path relative to the source parent. For example, with
                                // the parent "C:\Data" and the item "C:\Data\Sub\X", the result
                                // "\Sub\X" is trimmed to "Sub\X". The item must start with the
                                // parent path, or Substring cuts the wrong part or throws.
                                string strTrimedItem = m_ftList[item].Substring(m_strSource_parent_path.Length);
                                string strTempITem = String.Empty;
                                RPCViewerDnDLog.WriteLogFile("strPartialName = " + strTrimedItem);
                                if (strTrimedItem.StartsWith("\\"))
                                {
                                    strTrimedItem = strTrimedItem.TrimStart('\\');
                                }
                                strTempITem = strTrimedItem;
                                RPCViewerDnDLog.WriteLogFile("TempITem = " + strTempITem);

                                // A refused folder is only logged, and the loop moves on to the
                                // next entry.
                                if (!RemoteNewFolderForAsyncForDragAndDrop(strTempITem))
                                {

                                    RPCViewerDnDLog.WriteLogFile("Creating folder at " + strTempITem + " failed");
                                }

                                bRetry = false;
                                nRetryCount = 0;
                            }
                            catch (System.Exception e)
                            {
                                // Any failure while creating a folder is treated as a connection
                                // loss, and the same folder is retried through ExecuteWithDelay.
                                BInstance.Connectionestablished = false;
                                bool isSocketConnected = SocketCommunication.GetInstance.CheckIfConnected();
                                RPCViewerDnDLog.WriteLogFile("@E upload_dataForDragAndDrop Exception : " + e.ToString());
                                RPCViewerDnDLog.WriteLogFile("suiteLaunch: " + App.suiteLaunch + " IsReconnecting: " + App.SuiteReconnect + " SocketConnected: " + isSocketConnected);
                                if (ExecuteWithDelay(ref bRetry, ref nRetryCount))
                                {
                                    break;
                                }
                            }
                        } while (bRetry);

                        // Stop and abort end the whole list. The code after the loop still runs,
                        // and it sends the completion byte only when the session was not aborted.
                        if (App.stopFT)
                        {
                            break;
                        }

                        if (App.abortFT)
                        {
                            break;
                        }
                    }
                    else
                    {
                        RPCViewerDnDLog.WriteLogFile("Connected MAC host machine : Ignoring Empty / Access denied folder creation");
                    }

                }
                else//File For Upload 
                {
                    if (App.TestingLogEnable)
                    {
                        RPCViewerDnDLog.WriteLogFile("File: " + m_ftList[item]);
                    }
                    
                    // The loop index is passed by reference. InitiateResumeBackupV2H receives it
                    // as indexNum and does not assign it, so the loop position is not changed.
                    upload_file(m_ftList[item], ref stopwatch, ref item, _bufferSize, bBigChuckTransfer, ref AckCounter, ref AdvancePacketCount);
                    if (App.stopFT || App.abortFT)
                        break;
                }
            }

            if (bBigChuckTransfer)
            {
                int ACKCntLog = 0;
                BInstance.WaitForV2HChuckEndACK(0, ref AckCounter, ref ACKCntLog); //Refreshing Ack Counter for Big Chunk Transfer
            }

            // Joins the collected records into one JSON array. For example, the entries {a} and
            // {b} become "[{a},{b}]". The list is copied first so the text is built from a fixed
            // set of entries.
            if (BInstance.VersionCheckFor_WEBAPI() && App.JsonArray.Count != 0)
            {
                List<string> SendingJsonList = new List<string>(App.JsonArray);
                ++BInstance.V2HAPILOgCount;
                RPCViewerDnDLog.WriteLogFile("API LOG Thread Count " + BInstance.V2HAPILOgCount.ToString());
                string strJson = "[";
                foreach (var item in SendingJsonList)
                {
                    strJson += item + ",";
                }
                strJson = strJson.TrimEnd(',') + "]";




                // The file name is appended to the INI value with no separator added. The random
                // four-character prefix keeps successive batches from overwriting each other.
                IniFile ini = new IniFile("Path.INI");
                string path = ini.Read("path", "Path");

                string strfileName = RPCConstants.RandomString(4) + "_ft.json";
                string strFilePath = path + strfileName;

                System.IO.File.WriteAllText(@strFilePath, strJson);

                string logapikey = "LOgAPI" + BInstance.V2HAPILOgCount.ToString();
                // The logging thread receives only the path of the written file. Each batch gets a
                // key built from the incremented counter, which keeps the dictionary keys
                // distinct.
                Thread postapiObj = new Thread(new ParameterizedThreadStart(BInstance.V2HStartFTLOgAPI));
                postapiObj.SetApartmentState(ApartmentState.STA);
                postapiObj.Start(strFilePath);
                // Cleared after the copy was written, so records added by later transfers go into
                // the next batch.
                App.JsonArray.Clear();
                BInstance.StartFTLOgAPIDict.Add(logapikey, postapiObj);
            }

            try
            {
                // Sent after a stop as well. It is not sent after an abort, when the connection is
                // assumed lost.
                if (!App.abortFT)
                {
                    byte[] buf = new byte[1];
                    buf[0] = RPCConstants.RPC_FT_CMD_UPLOAD_LOOP_COMPLETED;
                    SocketCommunication.GetInstance.Send(buf, 1, false);
                    RPCViewerDnDLog.WriteLogFile("protocol 53 Send ");
                }

            }
            catch (Exception)
            {
                RPCViewerDnDLog.WriteLogFile("Could not send Loop Complete to host");
            }
            
            // Restores the flags to the non-UDP starting state for the next operation.
            App.IsUdpSocket1Free = true;
            App.IsWebSocket1Free = false;
        }

        /// <summary>
        /// Handles one file. Missing paths are ignored. For an existing file, it works out whether
        /// to overwrite (prompting for changed files, honouring the remember-all flags, skipping
        /// identical files), applies a pending switch to UDP, and then uploads, retrying until the
        /// transfer finishes or the retry budget runs out. After a transport switch or exception, a
        /// retry resumes from the host's offset if the file is unchanged.
        /// </summary>
        public void upload_file(string strPath, ref Stopwatch stopwatch, ref int item, int _bufferSize, bool bBigChuckTransfer, ref int AckCounter, ref int AdvancePacketCount)
        {
            bool bOverride;

            if (System.IO.File.Exists(strPath))
            {
                bool boEcho = false;
                bOverride = true;
                // TryGetValue leaves boEcho false for paths the host did not report, so new files
                // are uploaded without a prompt.
                excludedFileList.TryGetValue(strPath, out boEcho);

                if (boEcho && !isRemAllChkdForSkip_VTH && !isRemAllChkdForOvrride_VTH)
                {
                    // Dispatcher.Invoke runs the dialog on the UI thread and blocks this transfer
                    // thread until it closes. The dialog can set either remember-all flag through
                    // its ref arguments.
                    BInstance.Dispatcher.Invoke(DispatcherPriority.Normal,
                         new WF.MethodInvoker(delegate ()
                         {
                             if (!CommonUtilityFunctions.ShowMsgBoxWithRemAll(null, strPath + " exists in Remote Computer. Do you want to overwrite the existing file?",
                                  ref isRemAllChkdForOvrride_VTH, ref isRemAllChkdForSkip_VTH, 3, "RemotePC"))
                             {
                                 bOverride = false;
                             }
                         }));
                }
                // Checked after the prompt as well, so ticking "skip all" in this very dialog also
                // skips the current file.
                if (isRemAllChkdForSkip_VTH)
                {
                    bOverride = false;
                }

                boEcho = false;
                skipFileListV2H.TryGetValue(strPath, out boEcho);
                // Identical files are not sent. Progress is updated by the full file length so the
                // overall total still reaches the end.
                if (boEcho)
                {
                    bOverride = false;
                    try
                    {
                        FileInfo fileInfo = new FileInfo(strPath);
                        long fileLength = fileInfo.Length;
                        BInstance.UpdateProgress(strPath, fileLength, fileLength, stopwatch.Elapsed);
                    }
                    catch (Exception ex)
                    {
                        RPCViewerDnDLog.WriteLogFile("Exception updating status for skipped file: " + ex.ToString());
                    }
                }

                #region Only Once Switch To Udp Logic
                // A switch requested elsewhere is applied once, before this file starts.
                // App.bSwitchToUdp is cleared here so later files do not repeat it.
                if (App.bSwitchToUdp)
                {
                    if (bBigChuckTransfer)
                    {
                        int cnt = 0;
                        BInstance.WaitForV2HChuckEndACK(0, ref AckCounter, ref cnt); //Refreshing Ack Counter for Big Chunk Transfer
                    }
                    App.bSwitchToUdp = false;
                    App.IsEnableUdpConnection = true;
                    App.IsUdpConnection = true;
                    App.IsUdpSocket1Free = false;
                    App.IsWebSocket1Free = true;
                    RPCViewerDnDLog.WriteLogFile("Switch to UDP upload file 1");
                }
                #endregion

                if (bOverride && !App.stopFT)
                {
                    bool bRetry = false;
                    int nRetryCount = 0;
                    if (!App.abortFT)
                    {
                        nRetryCount = 0;
                        // Each pass sends one command byte and then a full or resumed transfer.
                        // The loop repeats when the transfer returns false (transport switched) or
                        // throws and ExecuteWithDelay allows another try.
                        do
                        {
                            try
                            {
                                bool status = true;

                                if (bRetry)
                                {
                                    // A retry resumes only when a resume path was recorded and the
                                    // file still has the size and timestamp recorded by
                                    // StartFileTransfer. For example, a file edited between
                                    // attempts gets a new timestamp and is sent again from the
                                    // start.
                                    if (strResumeFilePath != String.Empty)
                                    {
                                        FileInfo fileInfo = new FileInfo(strResumeFilePath);
                                        long fsize = fileInfo.Length;
                                        string file_lmd = fileInfo.LastWriteTime.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);

                                        if (m_strLMD == file_lmd && m_Size == fsize)
                                        {
                                            byte[] buf = new byte[1];
                                            buf[0] = RPCConstants.RPC_FT_CMD_UPLOAD_FILE_RESUME;
                                            RPCViewerDnDLog.WriteLogFile("Sending 35 Protocol with resume ");
                                            SocketCommunication.GetInstance.Send(buf, 1, true);
                                            if (!stopwatch.IsRunning)
                                                stopwatch.Start();
                                            // After the resume byte, InitiateResumeBackupV2H reads
                                            // the host's seek position and sends the rest of the
                                            // file. The stopwatch was stopped by the exception
                                            // handler, so it is restarted here.
                                            status = InitiateResumeBackupV2H(ref stopwatch, ref item, _bufferSize, bBigChuckTransfer, ref AckCounter, ref AdvancePacketCount);
                                        }
                                        else
                                        {
                                            RPCViewerDnDLog.WriteLogFile(strResumeFilePath + " was changed at the Viewer.");
                                            byte[] buf = new byte[1];
                                            buf[0] = RPCConstants.RPC_FT_CMD_UPLOAD_FILE;
                                            RPCViewerDnDLog.WriteLogFile("Sending 17 Protocol with resume ");
                                            SocketCommunication.GetInstance.Send(buf, 1, true);
                                            strResumeFilePath = String.Empty;
                                            status = StartFileTransfer(strPath, ref stopwatch, _bufferSize, bBigChuckTransfer, ref AckCounter, ref AdvancePacketCount);
                                        }
                                    }
                                }
                                else
                                {
                                    if (App.TestingLogEnable)
                                    {
                                        RPCViewerDnDLog.WriteLogFile("Sending 17 Protocol");
                                    }


                                    byte[] buf = new byte[1];
                                    buf[0] = RPCConstants.RPC_FT_CMD_UPLOAD_FILE;
                                    SocketCommunication.GetInstance.Send(buf, 1, true);
                                    // The resume path is cleared before every fresh upload, so
                                    // only a later failure can set it again.
                                    strResumeFilePath = String.Empty;
                                    status = StartFileTransfer(strPath, ref stopwatch, _bufferSize, bBigChuckTransfer, ref AckCounter, ref AdvancePacketCount);
                                }

                                if (status)
                                {
                                    bRetry = false;
                                    nRetryCount = 0;
                                }
                                else
                                {
                                    // StartFileTransfer returns false only after sending -50 for a
                                    // switch to UDP. The flags move to UDP, the file is marked for
                                    // resume, and a byte with the value 172 is sent. The 4-byte
                                    // reply is awaited before the loop retries through the resume
                                    // branch.
                                    bRetry = true;
                                    App.IsEnableUdpConnection = true;
                                    App.IsUdpConnection = true;
                                    App.IsUdpSocket1Free = false;
                                    App.IsWebSocket1Free = true;
                                    strResumeFilePath = strPath;
                                    Thread.Sleep(100);
                                    RPCViewerDnDLog.WriteLogFile("Switch to UDP upload file con 0 2");
                                    byte[] buf = new byte[1];
                                    buf[0] = 172;
                                    SocketCommunication.GetInstance.Send(buf, 1, false);
                                    byte[] def = new byte[4];
                                    RPCViewerDnDLog.WriteLogFile("Waiting for ack from host (V2H) switch to udp");
                                    SocketCommunication.GetInstance.Receive(ref def, 4, -1, false);
                                    RPCViewerDnDLog.WriteLogFile("Received for ack from host (V2H) switch to udp");
                                }
                            }
                            catch (System.Threading.ThreadAbortException) { }
                            catch (Exception e)
                            {
                                // The resume path is recorded before the retry decision, so the
                                // next pass tries to resume this file instead of restarting it.
                                strResumeFilePath = strPath;
                                if (stopwatch.IsRunning)
                                    stopwatch.Stop();
                                BInstance.Connectionestablished = false;
                                if (ExecuteWithDelay(ref bRetry, ref nRetryCount))
                                {
                                    break;
                                }
                                else
                                {
                                    RPCViewerDnDLog.WriteLogFile("ResumeFile backup filepath " + strResumeFilePath);
                                    bool bconnected = SocketCommunication.GetInstance.CheckIfConnected();
                                    RPCViewerDnDLog.WriteLogFile("@E upload_file Exception : " + e.ToString());
                                    if (App.TestingLogEnable)
                                    {
                                        RPCViewerDnDLog.WriteLogFile("suiteLaunch: " + App.suiteLaunch + " IsReconnecting: " + App.SuiteReconnect + " SocketConnected: " + bconnected);
                                    }
                                }

                            }
                        } while (bRetry);
                    }
                }

                // Called for every existing file, whether it was uploaded, skipped or stopped.
                BInstance.V2H2KStartFTLOgAPI();
            }
        }


        /// <summary>
        /// Asks the host to create one folder, given as a path relative to the source parent. The
        /// request is a lead byte chosen by host version, a 4-byte length and the UTF-8 name. The
        /// method then reads a 4-byte reply and returns true only when the reply is 11; any other
        /// value is logged and returns false.
        /// </summary>
        private bool RemoteNewFolderForAsyncForDragAndDrop(string folderName)
        {
            byte[] buf = new byte[1];
            if (MainWindow.VersionCheckForAckFix() >= 0)
            {
                buf[0] = 1;
            }
            else
            {
                buf[0] = 62;
            }
            byte[] foldername = Encoding.UTF8.GetBytes(folderName);
            int folderName_length = foldername.Length;
            SocketCommunication.GetInstance.Send(buf, 1, true);
            SocketCommunication.GetInstance.Send(System.BitConverter.GetBytes(folderName_length), 4, true);
            SocketCommunication.GetInstance.Send(foldername, folderName_length, true);

            byte[] type = new byte[4];

            SocketCommunication.GetInstance.Receive(ref type, 4, 0, true);

            if (System.BitConverter.ToInt32(type, 0) == 11)
            {
                return true;
            }
            else
            {
                RPCViewerDnDLog.WriteLogFile("Folder creation faile...." + folderName);
                return false;
            }
        }
        /// <summary>
        /// Sends one file from the beginning. It returns true when the file was sent in full,
        /// stopped, empty or unreadable. It returns false after sending -50 for a switch to UDP.
        /// Other errors are rethrown to upload_file, after a failure record is added to the log
        /// list when the web API check passes.
        /// </summary>
        private bool StartFileTransfer(string strSourceFilePath, ref Stopwatch stopwatch, int _bufferSize, bool bBigChuckTransfer, ref int AckCounter, ref int AdvancePacketCount)
        {
            bool IsSucess = true;
            bool isSoExclude;
            int offset = 0;
            V2Htransfer_size = 0;
            int blockCount = 0;
            string strPath = string.Empty;
            // Outside drag-and-drop and copy/paste, the destination is rebuilt from the relative
            // part. For example, the source parent "C:\Src", the file "C:\Src\a\b.txt" and the
            // destination "D:\Dst" give "D:\Dst\a\b.txt". Otherwise the host receives the local
            // path unchanged.
            if (!App.dragAndDrop && !App.CopyAndPaste && !App.H2VCopyAndPaste)
            {
                string strPartialName = strSourceFilePath.Substring(m_strSource_parent_path.Length);
                if (strPartialName.StartsWith("\\"))
                {
                    strPartialName = strPartialName.TrimStart('\\');
                }
                if (m_strDest_parent_path.EndsWith("\\"))
                    strPath = m_strDest_parent_path + strPartialName;
                else
                    strPath = m_strDest_parent_path + "\\" + strPartialName;
            }
            else
            {
                if (App.TestingLogEnable)
                {
                    RPCViewerDnDLog.WriteLogFile("DnD path: " + strSourceFilePath);
                }
                strPath = strSourceFilePath;
            }
            if (App.TestingLogEnable)
            {
                RPCViewerDnDLog.WriteLogFile("path: " + strPath);
            }
            string strFileExtension = System.IO.Path.GetExtension(strSourceFilePath);
            // The list is matched on the extension followed by "|". For example, ".zip" is looked
            // up as ".zip|", so one extension cannot match inside a longer one. Files with a
            // listed extension are sent without compression.
            isSoExclude = RPCConstants.EXCLUDE_EXTN.Contains(strFileExtension + "|");
            if (App.TestingLogEnable)
            {
                RPCViewerDnDLog.WriteLogFile(" strSourceFilePath for FileInfo :  " + strSourceFilePath);
            }
            FileInfo fileInfo = new FileInfo(strSourceFilePath);
            // FileInfo is read before the try, so a file that vanished after File.Exists throws
            // directly to upload_file's retry handling. Setting m_Size and m_strLMD here records
            // the version that a later resume must match.
            long item = m_Size = fileInfo.Length;
            string file_lmd = m_strLMD = fileInfo.LastWriteTime.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            byte[] path_rf = Encoding.UTF8.GetBytes(strPath);
            int path_length = path_rf.Length;
            byte[] path_length_byte = System.BitConverter.GetBytes(path_length);
            if (App.TestingLogEnable)
            {
                RPCViewerDnDLog.WriteLogFile(" FilePath  [" + strPath + "]");
            }
            byte[] file_size_byte = System.BitConverter.GetBytes(item);
            byte[] file_lmd_byte = Encoding.UTF8.GetBytes(file_lmd);
            int file_lmd_byte_length = file_lmd_byte.Length;
            byte[] file_lmd_byte_length_byte = System.BitConverter.GetBytes(file_lmd_byte_length);
            FileStream fileStream = null;
            try
            {
                int allowstop = MainWindow.VersionCheckForAckFix();
                bool bAckCheck = BInstance.VersionCheckForAckAfter25Chunk();
                int ACKCounterLog = 1;
                Stopwatch sw25 = new Stopwatch();
                // FileShare.ReadWrite lets the file be opened even while another process has it
                // open for writing.
                fileStream = new FileStream(strSourceFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                // For a file shorter than the chunk size, the buffer is exactly the file's length.
                // An empty file gets a zero-length buffer, reads 0 bytes and takes the empty
                // branch below.
                long bufferSize = Math.Min(_bufferSize, fileStream.Length);
                byte[] fileContents = new byte[bufferSize];
                int bytesRead = 0;
                int nReadSize = (int)bufferSize;
                try
                {
                    bytesRead = fileStream.Read(fileContents, 0, nReadSize);
                }
                catch (Exception ex1)
                {
                    // A failed first read is treated like an empty file. Only the header and the
                    // zero terminator are sent.
                    bytesRead = 0;
                }

                #region filename info
                // Header: a 4-byte path length, the UTF-8 path and the 8-byte size. A Linux host
                // also receives the timestamp with its 4-byte length.
                SocketCommunication.GetInstance.Send(path_length_byte, 4, true);
                SocketCommunication.GetInstance.Send(path_rf, path_length, true);
                SocketCommunication.GetInstance.Send(file_size_byte, 8, true);
                if (App.IsHostLinux)
                {
                    SocketCommunication.GetInstance.Send(file_lmd_byte_length_byte, 4, true);
                    SocketCommunication.GetInstance.Send(file_lmd_byte, file_lmd_byte_length, true);
                }
                #endregion

                // The zero terminator marks the file as complete with no data chunks. The method
                // returns true, so upload_file does not retry.
                if (bytesRead == 0)
                {
                    SocketCommunication.GetInstance.Send(System.BitConverter.GetBytes(0), 4, true);
                    fileStream.Dispose();
                    return IsSucess;
                }

                stopwatch.Start();

                // Each pass sends the buffer, then decides whether it was the last chunk. For
                // example, with a 100-byte chunk and a 250-byte file: send 100, read 100, ack,
                // loop; send 100, read 50, copy to a 50-byte buffer, ack, send, ack, break. With a
                // 200-byte file, the third read returns 0, so after the ack the loop ends.
                while (bytesRead > 0)
                {
                    if (App.stopFT)
                    {
                        break;
                    }

                    // The switch check runs before each chunk. The -50 value is sent where a chunk
                    // would otherwise start, and false tells upload_file to resume this file over
                    // UDP.
                    if (MainWindow.SwichToUdpCheck())
                    {
                        if (bBigChuckTransfer)
                        {
                            BInstance.WaitForV2HChuckEndACK(blockCount, ref AckCounter, ref ACKCounterLog); //Refreshing Ack Counter for Big Chunk Transfer
                        }
                        byte[] byteToSendSwitch = System.BitConverter.GetBytes(-50);
                        SocketCommunication.GetInstance.Send(byteToSendSwitch, 4, true);
                        RPCViewerDnDLog.WriteLogFile("V2H StartFileTransfer -50 Len Sent");
                        fileStream.Dispose();
                        IsSucess = false;
                        RPCViewerDnDLog.WriteLogFile("Switching To UDP From TCP [ SwitchToUDP = True ]");
                        return false;
                    }
                    if (!isSoExclude)
                    {
                        // Both senders clear the array after sending. The full-buffer path can
                        // therefore reuse fileContents for the next read.
                        SendChunkForProcessingWithCompression(fileContents, fileContents.Length);
                    }
                    else
                    {
                        SendChunkForProcessingWithoutCompression(fileContents, fileContents.Length);
                    }

                    ++blockCount;
                    offset += bytesRead;
                    BInstance.UpdateProgress(strSourceFilePath, bytesRead, item, stopwatch.Elapsed);
                    V2Htransfer_size = offset;

                    if (bBigChuckTransfer)
                    {
                        ++AckCounter;
                        if (App.TestingLogEnable)
                        {
                            RPCViewerDnDLog.WriteLogFile("V2H Data Sent blockCount : " + blockCount + ", AckCounter : " + AckCounter);
                        }
                    }

                    // A chunk shorter than the chunk size can only be the last one. After its
                    // acknowledgement the loop ends without another read.
                    if (bytesRead < _bufferSize)
                    {
                        if (App.TestingLogEnable)
                        {
                            RPCViewerDnDLog.WriteLogFile("File less than 50KB");
                        }
                        if (bBigChuckTransfer)
                        {
                            BInstance.WaitForV2HChuckACK(blockCount, ref AdvancePacketCount, ref AckCounter, ref sw25, ref ACKCounterLog);
                        }
                        else
                        {
                            // A negative version result means no per-chunk acknowledgements are
                            // read at all.
                            if (allowstop < 0)
                            {
                                break;
                            }
                            // With the batched mode, one acknowledgement byte is read after every
                            // 25th block, for example at blocks 25 and 50. Otherwise one byte is
                            // read after every block.
                            if (bAckCheck)
                            {
                                if ((blockCount % 25) == 0)
                                {
                                    byte[] ackMsgType = new byte[1];
                                    SocketCommunication.GetInstance.Receive(ref ackMsgType, 1, 0, true);
                                    if (App.TestingLogEnable)
                                    {
                                        RPCViewerDnDLog.WriteLogFile("StartFileTransfer V2H 25 Ack Received");
                                    }
                                }
                            }
                            else
                            {
                                byte[] ackMsgType = new byte[1];
                                SocketCommunication.GetInstance.Receive(ref ackMsgType, 1, 0, true);
                            }
                        }
                        break;
                    }
                    try
                    {
                        bytesRead = fileStream.Read(fileContents, 0, _bufferSize);
                    }
                    catch (Exception ex1)
                    {
                        bytesRead = 0;
                    }
                    // A partial read is the final chunk. It is copied into an exactly sized array
                    // because the senders send the whole array they receive. The acknowledgement
                    // for the previous chunk is awaited before it is sent.
                    if (bytesRead < _bufferSize && bytesRead > 0)
                    {
                        byte[] tempBuf = new byte[bytesRead];
                        for (int i = 0; i < bytesRead; i++)
                        {
                            tempBuf[i] = fileContents[i];
                        }
                        if (bBigChuckTransfer)
                        {
                            BInstance.WaitForV2HChuckACK(blockCount, ref AdvancePacketCount, ref AckCounter, ref sw25, ref ACKCounterLog);
                        }
                        else
                        {
                            if (allowstop >= 0)
                            {
                                if (bAckCheck)
                                {
                                    if ((blockCount % 25) == 0)
                                    {
                                        byte[] ackMsgType = new byte[1];
                                        SocketCommunication.GetInstance.Receive(ref ackMsgType, 1, 0, true);
                                        if (App.TestingLogEnable)
                                        {
                                            RPCViewerDnDLog.WriteLogFile("StartFileTransfer V2H 25 Ack Received");
                                        }
                                    }
                                }
                                else
                                {
                                    byte[] ackMsgType = new byte[1];
                                    SocketCommunication.GetInstance.Receive(ref ackMsgType, 1, 0, true);
                                }
                            }
                        }
                        if (App.stopFT)
                        {
                            break;
                        }
                        if (!isSoExclude)
                        {
                            SendChunkForProcessingWithCompression(tempBuf, tempBuf.Length);
                        }
                        else
                        {
                            SendChunkForProcessingWithoutCompression(tempBuf, tempBuf.Length);
                        }
                        ++blockCount;
                        offset += bytesRead;
                        BInstance.UpdateProgress(strSourceFilePath, bytesRead, item, stopwatch.Elapsed);
                        V2Htransfer_size = offset;
                        if (bBigChuckTransfer)
                        {
                            ++AckCounter;
                            if (App.TestingLogEnable)
                            {
                                RPCViewerDnDLog.WriteLogFile("V2H Data Sent blockCount : " + blockCount + ", AckCounter : " + AckCounter);
                            }
                        }
                        if (bBigChuckTransfer)
                        {
                            BInstance.WaitForV2HChuckACK(blockCount, ref AdvancePacketCount, ref AckCounter, ref sw25, ref ACKCounterLog);
                        }
                        else
                        {
                            if (allowstop < 0)
                            {
                                break;
                            }
                            if (bAckCheck)
                            {
                                if ((blockCount % 25) == 0)
                                {
                                    byte[] ackMsgType = new byte[1];
                                    SocketCommunication.GetInstance.Receive(ref ackMsgType, 1, 0, true);
                                    if (App.TestingLogEnable)
                                    {
                                        RPCViewerDnDLog.WriteLogFile("StartFileTransfer V2H 25 Ack Received");
                                    }
                                }
                            }
                            else
                            {
                                byte[] ackMsgType = new byte[1];
                                SocketCommunication.GetInstance.Receive(ref ackMsgType, 1, 0, true);
                            }
                        }
                        break;
                    }
                    // Reached after a full read: the acknowledgement for the chunk just sent is
                    // awaited. Then the loop repeats, or it ends if that read returned 0.
                    if (bBigChuckTransfer)
                    {
                        BInstance.WaitForV2HChuckACK(blockCount, ref AdvancePacketCount, ref AckCounter, ref sw25, ref ACKCounterLog);
                    }
                    else
                    {
                        if (allowstop >= 0)
                        {
                            if (bAckCheck)
                            {
                                if ((blockCount % 25) == 0)
                                {
                                    byte[] ackMsgType = new byte[1];
                                    SocketCommunication.GetInstance.Receive(ref ackMsgType, 1, 0, true);
                                    if (App.TestingLogEnable)
                                    {
                                        RPCViewerDnDLog.WriteLogFile("StartFileTransfer V2H 25 Ack Received");
                                    }
                                }
                            }
                            else
                            {
                                byte[] ackMsgType = new byte[1];
                                SocketCommunication.GetInstance.Receive(ref ackMsgType, 1, 0, true);
                            }
                        }
                    }
                }
                stopwatch.Stop();
                fileStream.Dispose();

                bool bStop = App.stopFT;
                int uploadCode = 0;
                // A stop sends -5 instead of the 0 terminator, after the outstanding big-chunk
                // acknowledgements are collected.
                if (bStop)
                {
                    uploadCode = -5;
                    RPCViewerDnDLog.WriteLogFile("Upload Stopped by Host - StartFileTransfer() - Send [-5]");
                    if (bBigChuckTransfer)
                    {
                        BInstance.WaitForV2HChuckEndACK(blockCount, ref AckCounter, ref ACKCounterLog); //Refreshing Ack Counter for Big Chunk Transfer
                    }
                }
                byte[] byteToSend = System.BitConverter.GetBytes(uploadCode);
                SocketCommunication.GetInstance.Send(byteToSend, 4, true);
                try
                {
                    // Over UDP, a stop is followed by the byte 172 and a wait for the host's
                    // 4-byte reply. A failure in this exchange is only logged.
                    if (bStop && App.IsUdpConnection)
                    {
                        byte[] buf = new byte[1];
                        buf[0] = 172;
                        SocketCommunication.GetInstance.Send(buf, 1, true);
                        byte[] def = new byte[4];
                        RPCViewerDnDLog.WriteLogFile("Waiting for abort ack from host");
                        SocketCommunication.GetInstance.Receive(ref def, 4, 0, true);
                        int _int = System.BitConverter.ToInt32(def, 0);
                        RPCViewerDnDLog.WriteLogFile("got abort ack from host ack : " + _int);
                    }
                }
                catch (Exception ex) { RPCViewerDnDLog.WriteLogFile("Start Transfer Abort : " + ex.ToString()); }

                if (App.TestingLogEnable)
                {
                    RPCViewerDnDLog.WriteLogFile("Upload Finished");
                }
            }
            catch (UnauthorizedAccessException ex0)
            {
                // Read or access failures end the file with a zero terminator and return true, so
                // upload_file moves on instead of retrying. The finally block still writes a log
                // record, marked ABORTED unless the file was empty.
                App.V2HReadFailure = true;
                RPCViewerDnDLog.WriteLogFile("UnauthorizedAccessException - when trying to fetch file, error: " + ex0.ToString());
                byte[] byteToSend = System.BitConverter.GetBytes(0);
                SocketCommunication.GetInstance.Send(byteToSend, 4, true);
                return IsSucess;
            }
            catch (System.IO.IOException ex)
            {
                App.V2HReadFailure = true;
                RPCViewerDnDLog.WriteLogFile("System.IO.IOException - when trying to fetch file, error: " + ex.ToString());
                byte[] byteToSend = System.BitConverter.GetBytes(0);
                SocketCommunication.GetInstance.Send(byteToSend, 4, true);
                return IsSucess;
            }
            catch (Exception e)
            {
                RPCViewerDnDLog.WriteLogFile("File Aborted [ StartFileTransfer Catch ] - Adding To Web API LOG App.Json");
                // Clearing IsSucess stops the finally block from adding a second record, because
                // this branch has already added an ABORTED one.
                IsSucess = false;
                if (BInstance.VersionCheckFor_WEBAPI())
                {
                    RPCViewerDnDLog.WriteLogFile("Adding To Web API LOG App.Json");
                    FileDetails fileDetail = new FileDetails();
                    fileDetail.file_name = strSourceFilePath.Substring(strSourceFilePath.LastIndexOf('\\') + 1);
                    fileDetail.file_size = SizeConvertor(item.ToString());
                    fileDetail.transferred_size = SizeConvertor(offset.ToString());
                    fileDetail.transfer_type = "UPLOAD";
                    fileDetail.viewer_type = "1";
                    fileDetail.host_name = App.decodedhostdesc;
                    fileDetail.machine_id = App.MACID;
                    fileDetail.transfer_status = "ABORTED";
                    V2Htransfer_size = 0;
                    fileDetail.host_ip = App.HostPublicIP;
                    fileDetail.viewer_name = App.ViewerHostDec;
                    if (App.connType == 1 || App.connType == 3)
                    {
                        fileDetail.viewer_ip = App.ViewerLocalIP;
                    }
                    else
                    {
                        fileDetail.viewer_ip = App.ViewerPublicIP;
                    }
                    string Jsontbl = JsonConvert.SerializeObject(fileDetail);
                    if (!App.JsonArray.Contains(Jsontbl))
                    {
                        App.JsonArray.Add(Jsontbl);
                    }
                }

                RPCViewerDnDLog.WriteLogFile("@E Exception StartFileTransfer [" + strSourceFilePath + "][ " + e.Message.ToString() + "]");
                // The exception reaches upload_file, which records the resume path and retries
                // through ExecuteWithDelay.
                throw e;
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Dispose();
                }
                if (IsSucess)
                {
                    if (BInstance.VersionCheckFor_WEBAPI())
                    {
                        if (App.TestingLogEnable)
                        {
                            RPCViewerDnDLog.WriteLogFile("[ StartFileTransfer finally ] - Adding To Web API LOG App.Json - ");
                        }
                        FileDetails fileDetail = new FileDetails();
                        fileDetail.file_name = strSourceFilePath.Substring(strSourceFilePath.LastIndexOf('\\') + 1);
                        fileDetail.file_size = SizeConvertor(item.ToString());
                        fileDetail.transferred_size = SizeConvertor(offset.ToString());
                        fileDetail.transfer_type = "UPLOAD";
                        fileDetail.viewer_type = "1";
                        fileDetail.host_name = App.decodedhostdesc;
                        fileDetail.machine_id = App.MACID;
                        fileDetail.transfer_status = String.Empty;
                        V2Htransfer_size = 0;
                        fileDetail.host_ip = App.HostPublicIP;
                        fileDetail.viewer_name = App.ViewerHostDec;
                        // The transfer counts as SUCCESS only when every byte was sent. For
                        // example, 250 of 250 bytes is SUCCESS, while a stop after 100 bytes is
                        // ABORTED. An empty file gives 0 == 0, which counts as SUCCESS.
                        if (item == offset)
                        {
                            fileDetail.transfer_status = "SUCCESS";
                        }
                        else
                        {
                            fileDetail.transfer_status = "ABORTED";
                        }
                        if (App.connType == 1 || App.connType == 3)
                        {
                            fileDetail.viewer_ip = App.ViewerLocalIP;
                        }
                        else
                        {
                            fileDetail.viewer_ip = App.ViewerPublicIP;
                        }
                        string Jsontbl = JsonConvert.SerializeObject(fileDetail);
                        // An identical serialized record is added only once. A file that is sent
                        // again with the same outcome and sizes therefore appears once in the
                        // batch.
                        if (!App.JsonArray.Contains(Jsontbl))
                        {
                            App.JsonArray.Add(Jsontbl);
                        }
                    }

                }
            }

            return IsSucess;
        }


        /// <summary>
        /// Continues an interrupted upload of strResumeFilePath. The host first sends the relative
        /// path and an 8-byte seek position, and the file is streamed from there with the same
        /// chunking and acknowledgement rules as StartFileTransfer. It returns true on completion,
        /// stop, read failure or when the host sends no path, and false after sending -50 for a
        /// transport switch. Other exceptions are rethrown after an ABORTED record is added.
        /// </summary>
        private bool InitiateResumeBackupV2H(ref Stopwatch stopwatch, ref int indexNum, int _bufferSize, bool bBigChuckTransfer, ref  int AckCounter, ref int AdvancePacketCount)
        {
            bool IsSucess = true;
            long item = 0;
            int blockCount = 0;
            int offset = 0;

            if (V2Htransfer_size != 0)
            {
                offset = V2Htransfer_size;
            }

            FileInfo fileInfo = new FileInfo(strResumeFilePath);
            item = fileInfo.Length;
            string strFileExtension = System.IO.Path.GetExtension(strResumeFilePath);
            bool isSoExclude = false;
            isSoExclude = RPCConstants.EXCLUDE_EXTN.Contains(strFileExtension + "|");
            byte[] pathLen = new byte[4];
            SocketCommunication.GetInstance.Receive(ref pathLen, 4, 0, true);
            int filePathLength = System.BitConverter.ToInt32(pathLen, 0);
            // A path length below 1 ends the resume with nothing sent back. It counts as success,
            // and the finally block adds a record with offset 0.
            if (filePathLength < 1)
            {
                RPCViewerDnDLog.WriteLogFile("Resume Length < 1 received from host");
                return IsSucess;
            }
            byte[] path = new byte[filePathLength];
            SocketCommunication.GetInstance.Receive(ref path, filePathLength, 0, true);
            // The host's path is only converted and logged. The file that is read is always
            // strResumeFilePath.
            string strRelativeFilePath = Encoding.UTF8.GetString(path);
            strRelativeFilePath = BInstance.WindowsPath(strRelativeFilePath);
            RPCViewerDnDLog.WriteLogFile("InitiateResumeBackupV2H : " + strRelativeFilePath);


            byte[] seekPos = new byte[8];
            SocketCommunication.GetInstance.Receive(ref seekPos, 8, 0, true);
            long startPos = System.BitConverter.ToInt64(seekPos, 0);
            RPCViewerDnDLog.WriteLogFile("Seek pos : " + startPos);
            // The host already holds the bytes before its seek position; V2Htransfer_size is 0
            // again once the failed transfer was logged.
            offset = (int)startPos;

            FileStream fileStream = null;
            try
            {
                fileStream = new FileStream(strResumeFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                long bufferSize = Math.Min(_bufferSize, fileStream.Length);
                byte[] fileContents = new byte[bufferSize];
                // Reading starts at the host's position. For example, a 250-byte file with a seek
                // position of 100 has 150 bytes left to send.
                fileStream.Seek(startPos, SeekOrigin.Begin);
                int bytesRead = 0;
                try
                {
                    bytesRead = fileStream.Read(fileContents, 0, Convert.ToInt32(bufferSize));
                }
                catch (Exception ex)
                {
                    bytesRead = 0;
                }

                // Nothing is left after the seek position, for example when it equals the file
                // length, so only the zero terminator is sent.
                if (bytesRead == 0)
                {
                    fileStream.Dispose();
                    byte[] byteToSendEmpty = System.BitConverter.GetBytes(0);
                    SocketCommunication.GetInstance.Send(byteToSendEmpty, 4, true);
                    return IsSucess;
                }
                // Fewer bytes than the buffer may remain after the seek position, and the chunk
                // senders send the whole array.
                Array.Resize(ref fileContents, bytesRead);

                int allowstop = MainWindow.VersionCheckForAckFix();
                // Uses the resume-specific version check for the every-25-blocks acknowledgement
                // mode.
                bool bAckCheck = BInstance.VersionCheckForAckAfter25ChunkForResume();
                int ACKCounterLog = 1;
                Stopwatch sw25 = new Stopwatch();
                while (bytesRead > 0)
                {
                    if (App.stopFT)
                    {
                        break;
                    }

                    if (MainWindow.SwichToUdpCheck())
                    {
                        if (bBigChuckTransfer)
                        {
                            BInstance.WaitForV2HChuckEndACK(blockCount, ref AckCounter, ref ACKCounterLog); //Refreshing Ack Counter for Big Chunk Transfer
                        }
                        byte[] byteToSendSwitch = System.BitConverter.GetBytes(-50);
                        SocketCommunication.GetInstance.Send(byteToSendSwitch, 4, true);
                        RPCViewerDnDLog.WriteLogFile("V2H InitiateResumeBackupV2H -50 Len Sent");
                        fileStream.Dispose();
                        return false;
                    }
                    if (!isSoExclude)
                    {
                        SendChunkForProcessingWithCompression(fileContents, fileContents.Length);
                    }
                    else
                    {
                        SendChunkForProcessingWithoutCompression(fileContents, fileContents.Length);
                    }
                    ++blockCount;
                    offset += bytesRead;
                    BInstance.UpdateProgress(strResumeFilePath, bytesRead, item, stopwatch.Elapsed);
                    // Cleared again after sending, so a shorter read can never leave bytes from an
                    // earlier chunk in the buffer.
                    Array.Clear(fileContents, 0, fileContents.Length);

                    #region Big Chuck Ack Counter Increment
                    if (bBigChuckTransfer)
                    {
                        ++AckCounter;
                        if (App.TestingLogEnable)
                        {
                            RPCViewerDnDLog.WriteLogFile("V2H Data Sent blockCount : " + blockCount + ", AckCounter : " + AckCounter);
                        }
                    }
                    #endregion

                    // As in StartFileTransfer, a short chunk is the final one. After its
                    // acknowledgement the loop ends without another read.
                    if (bytesRead < _bufferSize)
                    {
                        RPCViewerDnDLog.WriteLogFile("File less than 50KB 1");
                        if (bBigChuckTransfer)
                        {
                            BInstance.WaitForV2HChuckACK(blockCount, ref AdvancePacketCount, ref AckCounter, ref sw25, ref ACKCounterLog);
                        }
                        else
                        {
                            if (allowstop < 0)
                            {
                                break;
                            }
                            byte[] ackMsgType = new byte[1];
                            if (bAckCheck)
                            {
                                if ((blockCount % 25) == 0)
                                {
                                    SocketCommunication.GetInstance.Receive(ref ackMsgType, 1, 0, true);
                                    RPCViewerDnDLog.WriteLogFile("InitiateResumeBackup V2H 25 Ack Received");
                                }
                            }
                            else
                            {
                                SocketCommunication.GetInstance.Receive(ref ackMsgType, 1, 0, true);
                            }
                        }
                        break;
                    }
                    try
                    {
                        bytesRead = fileStream.Read(fileContents, 0, _bufferSize);
                    }
                    catch (Exception ex)
                    {
                        bytesRead = 0;
                    }
                    // A partial read is copied into an exactly sized array so the chunk senders
                    // send only the bytes actually read.
                    if (bytesRead < _bufferSize && bytesRead > 0)
                    {
                        byte[] tempBuf = new byte[bytesRead];
                        for (int i = 0; i < bytesRead; i++)
                        {
                            tempBuf[i] = fileContents[i];
                        }
                        if (bBigChuckTransfer)
                        {
                            BInstance.WaitForV2HChuckACK(blockCount, ref AdvancePacketCount, ref AckCounter, ref sw25, ref ACKCounterLog);
                        }
                        else
                        {
                            if (allowstop >= 0)
                            {
                                byte[] ackMsgType = new byte[1];
                                if (bAckCheck)
                                {
                                    if ((blockCount % 25) == 0)
                                    {
                                        SocketCommunication.GetInstance.Receive(ref ackMsgType, 1, 0, true);
                                        RPCViewerDnDLog.WriteLogFile("InitiateResumeBackup V2H 25 Ack Received");
                                    }
                                }
                                else
                                {
                                    SocketCommunication.GetInstance.Receive(ref ackMsgType, 1, 0, true);
                                }
                            }
                        }
                        if (App.stopFT)
                        {
                            break;
                        }
                        if (!isSoExclude)
                        {
                            SendChunkForProcessingWithCompression(tempBuf, tempBuf.Length);
                        }
                        else
                        {
                            SendChunkForProcessingWithoutCompression(tempBuf, tempBuf.Length);
                        }
                        ++blockCount;
                        offset += bytesRead;
                        BInstance.UpdateProgress(strResumeFilePath, bytesRead, item, stopwatch.Elapsed);
                        if (bBigChuckTransfer)
                        {
                            ++AckCounter;
                            if (App.TestingLogEnable)
                            {
                                RPCViewerDnDLog.WriteLogFile("V2H Data Sent blockCount : " + blockCount + ", AckCounter : " + AckCounter);
                            }
                        }
                        if (bBigChuckTransfer)
                        {
                            BInstance.WaitForV2HChuckACK(blockCount, ref AdvancePacketCount, ref AckCounter, ref sw25, ref ACKCounterLog);
                        }
                        else
                        {
                            if (allowstop < 0)
                            {
                                break;
                            }
                            byte[] ackMsgType = new byte[1];
                            if (bAckCheck)
                            {
                                if ((blockCount % 25) == 0)
                                {
                                    SocketCommunication.GetInstance.Receive(ref ackMsgType, 1, 0, true);
                                    RPCViewerDnDLog.WriteLogFile("InitiateResumeBackup V2H 25 Ack Received");
                                }
                            }
                            else
                            {
                                SocketCommunication.GetInstance.Receive(ref ackMsgType, 1, 0, true);
                            }
                        }
                        break;
                    }
                    if (bBigChuckTransfer)
                    {
                        BInstance.WaitForV2HChuckACK(blockCount, ref AdvancePacketCount, ref AckCounter, ref sw25, ref ACKCounterLog);
                    }
                    else
                    {
                        if (allowstop >= 0)
                        {
                            byte[] ackMsgType = new byte[1];
                            if (bAckCheck)
                            {
                                if ((blockCount % 25) == 0)
                                {
                                    SocketCommunication.GetInstance.Receive(ref ackMsgType, 1, 0, true);
                                    RPCViewerDnDLog.WriteLogFile("InitiateResumeBackup V2H 25 Ack Received");
                                }
                            }
                            else
                            {
                                SocketCommunication.GetInstance.Receive(ref ackMsgType, 1, 0, true);
                            }
                        }
                    }
                }
                fileStream.Dispose();

                bool bStop = App.stopFT;
                int uploadCode = 0;
                // Sends -5 after a stop and 0 otherwise. On a stop, the big-chunk acknowledgements
                // are collected first, exactly as in StartFileTransfer.
                if (bStop)
                {
                    uploadCode = -5;
                    RPCViewerDnDLog.WriteLogFile("Upload Stopped by Host - InitiateResumeBackupV2H() - Send [-5]");
                    if (bBigChuckTransfer)
                    {
                        BInstance.WaitForV2HChuckEndACK(blockCount, ref AckCounter, ref ACKCounterLog); //Refreshing Ack Counter for Big Chunk Transfer
                    }
                }
                byte[] byteToSend = System.BitConverter.GetBytes(uploadCode);
                SocketCommunication.GetInstance.Send(byteToSend, 4, true);
                try
                {
                    if (bStop && App.IsUdpConnection)
                    {
                        byte[] buf = new byte[1];
                        buf[0] = 172;
                        SocketCommunication.GetInstance.Send(buf, 1, true);
                        byte[] def = new byte[4];
                        RPCViewerDnDLog.WriteLogFile("Waiting for abort ack from host");
                        SocketCommunication.GetInstance.Receive(ref def, 4, 0, true);
                        int _int = System.BitConverter.ToInt32(def, 0);
                        RPCViewerDnDLog.WriteLogFile("got abort ack from host ack : " + _int);
                    }
                }
                catch (Exception ex) { RPCViewerDnDLog.WriteLogFile("Initiate Resume Transfer Abort : " + ex.ToString()); }

                RPCViewerDnDLog.WriteLogFile("InitiateResumeBackupV2H End");
            }
            catch (UnauthorizedAccessException ex0)
            {
                App.V2HReadFailure = true;
                RPCViewerDnDLog.WriteLogFile("UnauthorizedAccessException - when trying to fetch file");
                byte[] byteToSend = System.BitConverter.GetBytes(0);
                SocketCommunication.GetInstance.Send(byteToSend, 4, true);
                return IsSucess;
            }
            catch (System.IO.IOException ex)
            {
                App.V2HReadFailure = true;
                RPCViewerDnDLog.WriteLogFile("System.IO.IOException - when trying to fetch file");
                byte[] byteToSend = System.BitConverter.GetBytes(0);
                SocketCommunication.GetInstance.Send(byteToSend, 4, true);
                return IsSucess;
            }
            catch (Exception e)
            {
                // Unlike StartFileTransfer, this failure record is added without the web API
                // version check. The rethrow then sends upload_file into its retry handling.
                RPCViewerDnDLog.WriteLogFile("File Aborted [ InitiateResumeBackup Catch ] - Adding To Web API LOG App.Json");
                IsSucess = false;
                FileDetails fileDetail = new FileDetails();
                fileDetail.file_name = strResumeFilePath.Substring(strResumeFilePath.LastIndexOf('\\') + 1);
                fileDetail.file_size = SizeConvertor(item.ToString());
                fileDetail.transferred_size = SizeConvertor(offset.ToString());
                fileDetail.transfer_type = "UPLOAD";
                fileDetail.viewer_type = "1";
                fileDetail.host_name = App.decodedhostdesc;
                fileDetail.machine_id = App.MACID;
                fileDetail.transfer_status = "ABORTED";
                V2Htransfer_size = 0;
                fileDetail.host_ip = App.HostPublicIP;
                fileDetail.viewer_name = App.ViewerHostDec;
                if (App.connType == 1 || App.connType == 3)
                {
                    fileDetail.viewer_ip = App.ViewerLocalIP;
                }
                else
                {
                    fileDetail.viewer_ip = App.ViewerPublicIP;
                }
                string Jsontbl = JsonConvert.SerializeObject(fileDetail);
                if (!App.JsonArray.Contains(Jsontbl))
                {
                    App.JsonArray.Add(Jsontbl);
                }
                RPCViewerDnDLog.WriteLogFile("@E Exception StartFileTransfer [" + strResumeFilePath + "] Exception : [" + e.Message.ToString() + "]");
                throw;
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Dispose();
                }
                if (IsSucess)
                {
                    RPCViewerDnDLog.WriteLogFile("Finally-InitiateResumeBackup Adding file to App.Json");
                    FileDetails fileDetails1 = new FileDetails();
                    fileDetails1.file_name = strResumeFilePath.Substring(strResumeFilePath.LastIndexOf('\\') + 1);
                    fileDetails1.file_size = SizeConvertor(item.ToString());
                    fileDetails1.transferred_size = SizeConvertor(offset.ToString());
                    fileDetails1.transfer_type = "UPLOAD";
                    fileDetails1.viewer_type = "1";
                    fileDetails1.host_name = App.decodedhostdesc;
                    fileDetails1.machine_id = App.MACID;
                    fileDetails1.host_ip = App.HostPublicIP;
                    fileDetails1.viewer_name = App.ViewerHostDec;
                    // Because offset starts at the seek position, a resumed file that reaches its
                    // end counts as SUCCESS. For example, starting at 100 and sending 150 of 250
                    // bytes gives offset 250.
                    if (item == offset)
                    {
                        fileDetails1.transfer_status = "SUCCESS";
                    }
                    else
                    {
                        fileDetails1.transfer_status = "ABORTED";
                    }
                    if (App.connType == 1 || App.connType == 3)
                    {
                        fileDetails1.viewer_ip = App.ViewerLocalIP;
                    }
                    else
                    {
                        fileDetails1.viewer_ip = App.ViewerPublicIP;
                    }
                    string Jsontbl = JsonConvert.SerializeObject(fileDetails1);
                    if (!App.JsonArray.Contains(Jsontbl))
                    {
                        App.JsonArray.Add(Jsontbl);
                    }
                }
            }
            // Reset on every normal exit, so the next file's StartFileTransfer starts counting
            // from zero.
            V2Htransfer_size = 0;
            return IsSucess;
        }

        /// <summary>
        /// Compares the Mac host's version with the version literal below and returns CompareTo's
        /// result. For example, a host at "7.7.20" gives a positive value and "7.7.16" gives 0.
        /// Non-Mac hosts always get -1. new Version throws if App.hostVersion is not a valid
        /// version string.
        /// </summary>
        public static int VersionCheckForRemoveEncryption() //for mac
        {
            if (App.ISHostMAC)
            {
                Version hostVersion = new Version(App.hostVersion);
                Version FixVersion = new Version("7.7.16");
                var result = hostVersion.CompareTo(FixVersion);
                return result;
            }
            return -1;
        }


        /// <summary>
        /// Wire layout of an uncompressed chunk: the 4-byte raw length, a 4-byte zero, and then
        /// either the raw bytes or a 4-byte encrypted length followed by the encrypted bytes. The
        /// zero sits in the field where a compressed chunk carries its compressed length. The
        /// caller's array is zeroed afterwards.
        /// </summary>
        public void SendChunkForProcessingWithoutCompression(byte[] fileContents, long dataLength)
        {
            byte[] byteSendLenData = System.BitConverter.GetBytes(fileContents.Length);
            SocketCommunication.GetInstance.Send(byteSendLenData, 4, true);

            byte[] byteToSend = System.BitConverter.GetBytes(0);
            SocketCommunication.GetInstance.Send(byteToSend, 4, true);

            // Encryption is skipped for connection types 2 and 4, and for OS type "2" hosts whose
            // version check returns 0 or more. In every other case the chunk is encrypted.
            if (App.connType == 2 || App.connType == 4 || (App.host_OSType == "2" && VersionCheckForRemoveEncryption() >= 0))
            {
                SocketCommunication.GetInstance.Send(fileContents, fileContents.Length, true);
            }
            else
            {
                byte[] encryptedData = encryptTool.EncryptData(fileContents);
                byte[] byteSizeSend = System.BitConverter.GetBytes(encryptedData.Length);
                SocketCommunication.GetInstance.Send(byteSizeSend, 4, true);
                SocketCommunication.GetInstance.Send(encryptedData, encryptedData.Length, true);
                Array.Clear(encryptedData, 0, encryptedData.Length);
            }
            Array.Clear(fileContents, 0, fileContents.Length);
        }

        /// <summary>
        /// Wire layout of a compressed chunk: the 4-byte raw length, the 4-byte compressed length,
        /// and then either the compressed bytes or a 4-byte encrypted length followed by the
        /// encrypted bytes. For example, a 100-byte chunk that compresses to 40 bytes is sent plain
        /// as 100, 40 and 40 bytes.
        /// </summary>
        public void SendChunkForProcessingWithCompression(byte[] fileContents, long dataLength)
        {
            byte[] byteSendLenData = System.BitConverter.GetBytes(fileContents.Length);
            SocketCommunication.GetInstance.Send(byteSendLenData, 4, true);

            byte[] compressedData = compressTool.CompressData(fileContents);
            int compressedLen = compressedData.Length;

            if (App.connType == 2 || App.connType == 4 || (App.host_OSType == "2" && VersionCheckForRemoveEncryption() >= 0))
            {
                byte[] byteSizeSend = System.BitConverter.GetBytes(compressedLen);
                SocketCommunication.GetInstance.Send(byteSizeSend, 4, true);
                SocketCommunication.GetInstance.Send(compressedData, compressedLen, true);
            }
            else
            {
                byte[] byteSizeSend = System.BitConverter.GetBytes(compressedLen);
                SocketCommunication.GetInstance.Send(byteSizeSend, 4, true);
                byte[] encryptedData = encryptTool.EncryptData(compressedData);
                int encryptLen = encryptedData.Length;
                byte[] byteSizeSend1 = System.BitConverter.GetBytes(encryptLen);

                SocketCommunication.GetInstance.Send(byteSizeSend1, 4, true);
                SocketCommunication.GetInstance.Send(encryptedData, encryptLen, true);
                Array.Clear(encryptedData, 0, encryptedData.Length);
            }
            // Both the caller's buffer and the compressed copy are zeroed after sending. Callers
            // must not expect the chunk data to survive the call.
            Array.Clear(fileContents, 0, fileContents.Length);
            Array.Clear(compressedData, 0, compressedData.Length);
        }

        /// <summary>
        /// Formats a byte count for the log records. It returns an empty string for null or empty
        /// input and "0 KB" for zero, and below 1024 it returns bytes. For example, "500" becomes
        /// "500 bytes" and "1536" becomes "1.5 KB". Note that MB is used from 1023 KB and GB from
        /// 1023 MB. Convert.ToDecimal throws on text that is not a number.
        /// </summary>
        public static string SizeConvertor(string value)
        {
            string strResult = string.Empty;
            if (value != null && !string.IsNullOrEmpty(value))
            {
                decimal d = Convert.ToDecimal(value);
                if (d == decimal.Zero)
                {
                    strResult = "0 KB";
                }
                else if (d < 1024)
                {
                    strResult = Math.Round(d, 2).ToString() + " bytes";
                }
                else if (d / 1024 < 1023)
                {
                    strResult = Math.Round(d / 1024, 2).ToString() + " KB";
                }
                else if (d / (1024 * 1024) < 1023)
                {
                    strResult = Math.Round(d / 1024 / 1024, 2).ToString() + " MB";
                }
                else
                {
                    strResult = Math.Round(d / (1024 * 1024 * 1024), 2).ToString() + " GB";
                }
            }
            return strResult;
        }
    }
    #region JsonArray
    /// <summary>
    /// One transfer record, serialized with JsonConvert into App.JsonArray. The property names
    /// become the JSON keys, and the size fields hold SizeConvertor text rather than numbers.
    /// </summary>
    public class FileDetails
    {
        public string file_name { get; set; }
        public string file_size { get; set; }
        public string transferred_size { get; set; }
        public string transfer_type { get; set; }
        public string host_name { get; set; }
        public string machine_id { get; set; }
        public string transfer_status { get; set; }
        public string viewer_type { get; set; }
        public string host_ip { get; set; }
        public string viewer_ip { get; set; }
        public string viewer_name { get; set; }
    }
    #endregion
}
