/*
 * Uploads a drag-and-drop or copy-paste selection in batches and then exchanges a completion
 * acknowledgement with the host. DoUploadForDragAndDrop works out the common parent folder of the
 * dropped paths. It fills in the totals through calculate_total_progress_info, then pulls file
 * batches from a FileListEnumerator and hands each batch to an FTSubSet running on its own STA
 * thread. Batches run one after another because each thread is joined before the next batch is
 * fetched. The App stop and abort flags are checked between batches, and the engine ends by
 * sending a byte to the host, reading its failure count and running the main window's
 * end-of-transfer handling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;

namespace RPCViewerDnDUtility.CommonClasses
{
    public class FileTransferEngine : FTBase
    {
        /// <summary>
        /// Replaced by the caller's list on each upload; both enumerators read from it.
        /// </summary>
        private CArchiveList m_InputList;
        private FileListEnumerator m_file_lst_enum;
        private ProgressInfo m_progress_info;
        private MainWindow MInstance;

        /// <summary>
        /// Only one of these is set per call, and the socket is preferred; a field left unset keeps
        /// the value from an earlier call.
        /// </summary>
        private System.Net.Sockets.Socket rpcSock;
        private RPCNinjaWebSocketClient rpcWebSock;
        private FTSubSet mainSet;
        private Thread mainThrd;
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="BrowserInstance">Main window instance.</param>
        public FileTransferEngine(MainWindow BrowserInstance)
        {
            RPCViewerDnDLog.WriteLogFile("File transfer started...");
            MInstance = BrowserInstance;
            m_InputList = new CArchiveList();
            m_file_lst_enum = new FileListEnumerator();
            m_progress_info = new ProgressInfo();
        }

        /// <summary>
        /// To get the source parent path
        /// </summary>
        /// <param name="paths">sorce files path</param>
        /// <returns>parent path as string</returns>
        private string getParentPath(string paths)
        {
            RPCViewerDnDLog.WriteLogFile("total path: " + paths);
            string parentPath = string.Empty;
            try
            {
                string[] path = paths.Split('|');
                if(path.Length != 0)
                {
                    // Takes the first path's folder by cutting after its last backslash, ignoring
                    // a trailing one, so a folder path yields its parent.
                    parentPath = path[0].Substring(0, path[0].TrimEnd('\\').LastIndexOf('\\') + 1);
                    foreach (var item in path)
                    {
                        parentPath = returnCommonString(parentPath, item);
                        // Once the prefix has shrunk to nothing, no later path can restore it, so
                        // the scan stops.
                        if(string.IsNullOrEmpty(parentPath.Trim()))
                        {
                            break;
                        }
                    }                    
                }

            }catch(Exception)
            {
                // NONE: intentionally blank to return string empty when no parent path found for source dir
            }
            RPCViewerDnDLog.WriteLogFile("Parent path: " + parentPath);
            return parentPath;
        }

        /// <summary>
        /// To return common string between 2 strings
        /// </summary>
        /// <param name="string1"> string 1 to be compared with current parent dir</param>
        /// <param name="string2">string 2 to be compared with current parent dir</param>
        /// <returns>common string as string</returns>
        private string returnCommonString(string string1, string string2)
        {
            string commonString = string.Empty;
            if(!string.IsNullOrEmpty(string1.Trim()) && !string.IsNullOrEmpty(string2.Trim()))
            {
                if(!string2.Contains(string1.Trim()))
                {
                    string1 = string1.Substring(0, string1.TrimEnd('\\').LastIndexOf('\\') + 1);
                    commonString = returnCommonString(string1, string2);
                }
                else
                {
                    commonString = string1.Trim();
                }
            }
            return commonString;
        }

        /// <summary>
        /// Run upload process
        /// </summary>
        /// <param name="m_SendInputList">List of files to upload</param>
        /// <param name="sock">socket for file transfer</param>
        /// <returns>-1 for error, 0 to complete ,1 to proceed with next set</returns>
        public int DoUploadForDragAndDrop(CArchiveList m_SendInputList, System.Net.Sockets.Socket sock = null,RPCNinjaWebSocketClient m_WebSock = null, bool bIsViewerToHostBackup = true)
        {
            m_InputList = m_SendInputList;

            if (sock != null)
            {
                rpcSock = sock;
            }
            else if (m_WebSock != null)
            {
                rpcWebSock = m_WebSock;
            }
            int rc = 1;

            // For viewer-to-host transfers the common parent is the source root; for the other
            // direction it becomes the destination root instead.
            if (bIsViewerToHostBackup)
            {
                m_strSource_parent_path = getParentPath(App.dragDropPath);
                m_strDest_parent_path = "";
            }
            else
            {
                m_strSource_parent_path = "";
                m_strDest_parent_path = getParentPath(App.dragDropPath);
            }
            RPCViewerDnDLog.WriteLogFile("File transfer Drag SourcePath :  " + m_strSource_parent_path);
            RPCViewerDnDLog.WriteLogFile("File transfer Drop DestinationPath :  " + m_strDest_parent_path);

            m_nCommandType = ft_type.ft_upload;

            // Must come after m_InputList is replaced so that both the batch enumerator and the
            // totals see the new list.
            m_file_lst_enum.Init_input_list(ref m_InputList);
            calculate_total_progress_info();
            List<string> strFileList = new List<string>();
            long totalItems = 0;
            // A fresh dictionary per upload discards thread entries from earlier transfers.
            MInstance.StartFTLOgAPIDict = new Dictionary<string, Thread>();
            rc = m_file_lst_enum.GetNextSet(ref strFileList, 100);
            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
            sw.Start();
            while (rc > 0)
            {
                // The stopwatch is passed by reference, so one timer spans every batch.
                mainSet = new FTSubSet(MInstance, ref sw, m_strSource_parent_path, m_strDest_parent_path, m_nCommandType, ref strFileList, rpcSock, rpcWebSock);
                // Each batch gets a new STA thread, and Join blocks this method until that batch
                // finishes.
                mainThrd = new Thread(mainSet.DoUploadForDragAndDrop);
                mainThrd.SetApartmentState(ApartmentState.STA);
                mainThrd.Start();
                Thread.Sleep(1);
                mainThrd.Join();
                // Counted before Clear, because the same list object is refilled by the next
                // GetNextSet call.
                totalItems = totalItems + strFileList.Count();
                strFileList.Clear();
                // Checked only after a batch completes, so a stop request takes effect at a batch
                // boundary.
                if(App.stopFT)
                {
                    RPCViewerDnDLog.WriteLogFile("File transfer aborted due to Stop Operation");
                    //stopped by user
                    break;
                }
                if (App.abortFT)
                {
                    RPCViewerDnDLog.WriteLogFile("File transfer aborted due to network disconnection");
                    MInstance.UpdateDnDnCnPErrorMessage("Unable to copy file.Try again.");
                    break;
                }
                if(App.H2VStop)
                {
                    RPCViewerDnDLog.WriteLogFile("File transfer aborted due to Stop Operation during acknowledgement");
                    MInstance.UpdateDnDnCnPErrorMessage("File copy aborted.");
                    break;
                }
                rc = m_file_lst_enum.GetNextSet(ref strFileList, 100);
            }
            if (sw.IsRunning)
            {
                sw.Stop();
            }
            // After all batches, this single byte asks the host to acknowledge the transfer.
            byte[] bData = { 41 };
            RPCViewerDnDLog.WriteLogFile("Send 41 - To get the Ack");
            try
            {
                SocketCommunication.GetInstance.Send(bData, 1, true);
                //For newer hosts, receive the open failure count from host as acknowledgement
                if (Convert.ToInt32(App.hostVersion.Replace(".", "").Trim()) > 731 || MainWindow.RPC_FT_H_OSTYPE == 7)
                {
                    byte[] rcvBuffer = new byte[4];
                    RPCViewerDnDLog.WriteLogFile("Waiting for ack from host (V2H)");
                    SocketCommunication.GetInstance.Receive(ref rcvBuffer, 4, -1, true);
                    // The host replies with a 4-byte failure count, read with the machine's byte
                    // order; zero means the host wrote everything.
                    int value = BitConverter.ToInt32(rcvBuffer, 0);
                    RPCViewerDnDLog.WriteLogFile("got ack from host (V2H) : " + value);
                    //receives host's fail count
                    if (value == 0)
                    {
                        if (App.V2HReadFailure)
                        {
                            RPCViewerDnDLog.WriteLogFile("Viewer read issue: One or more file(s) didn't transfer successfully");
                        }
                        App.V2HPartialTransferFailure = false;
                    }
                    else
                    {
                        App.V2HPartialTransferFailure = true;
                        RPCViewerDnDLog.WriteLogFile("Host write issue: One or more file(s) didn't transfer successfully");
                    }

                }
            }
            catch(Exception )
            {
                    // Any failure while sending or receiving the acknowledgement ends the whole
                    // process rather than returning an error code.
                    try
                    {
                        Environment.Exit(1);
                        Application.Current.Shutdown();
                        System.Diagnostics.Process.GetCurrentProcess().Kill();
                    }
                    catch(System.Exception)
                    {
                    }
            }
            if(MInstance.VersionCheckFor_LAN2Conn())
            {
                MInstance.Send47();
            }
            RPCViewerDnDLog.WriteLogFile("Total item count : "+ totalItems.ToString());

            // Cleared on every exit path from the loop, including stop and abort.
            MainWindow.ViewerToHost = false;
            if (App.dragAndDrop || App.CopyAndPaste)
            {
                try
                {
                    // Runs the main window's end-of-transfer handling on its own thread and waits
                    // for it before the log counter is reset.
                    Thread ErrorViewUpdateThread = new Thread(MInstance.EndOfDragAndDrop);
                    ErrorViewUpdateThread.Start();
                    ErrorViewUpdateThread.Join();
                    MInstance.V2HAPILOgCount = 0;
                }
                catch(Exception ex)
                {
                    RPCViewerDnDLog.WriteLogFile("Exception closing After drag drop: " + ex.Message);
                }
            }
            return rc;
        }

        /// <summary>
        /// Goes thru file list to calculate totals
        /// </summary>
        public void calculate_total_progress_info()
        {
            FileListEnumerator local_file_list_enumerator = new FileListEnumerator(ref m_InputList);
            long file_size = 0;
            long nitems = 0;

            int rc = local_file_list_enumerator.GetNextSetInfo(ref nitems, ref file_size, 1000);
            while (rc > 0)
            {
                m_progress_info.inc_total_files(nitems);
                m_progress_info.add_to_total_size(file_size);
                rc = local_file_list_enumerator.GetNextSetInfo(ref nitems, ref file_size, 1000);
            }
            MInstance.TotalBackupSetSize =  m_progress_info.get_total_size();
            MInstance.TotalBackupFileCount = m_progress_info.get_total_files();
            RPCViewerDnDLog.WriteLogFile("Total item(s) count = " + MInstance.TotalBackupFileCount);
            RPCViewerDnDLog.WriteLogFile("Total Backup set size = " + MInstance.TotalBackupSetSize);
        }
    }
}
