/*
 * Runs one drag-and-drop or copy-paste file transfer between this viewer and a remote host, shown
 * in a small progress window. The constructor starts a connection watchdog and a connection
 * thread. That thread tries a LAN listener when the host version allows it and otherwise a
 * websocket, then runs a fixed handshake before branching to an upload handed to
 * FileTransferEngine or a download driven here. Downloads go from host enumeration through
 * per-file host commands to StartRestoreEngine, which writes a temp file and renames it onto the
 * target. Static App flags, RPCConstants paths, RPCSettings.ini values and App.JsonArray log
 * records are shared across all these threads, and the completion and cancel paths end the
 * process.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Collections;
using Newtonsoft.Json;
using System.Globalization;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Web;
using System.Windows.Threading;
using MethodInvoker = System.Windows.Forms.MethodInvoker;
using Microsoft.Win32;
using RPCViewerDnDUtility.CommonClasses;
using RPCViewerDnDUtility;
using RPCViewerDnDUtility.Properties;
using System.Runtime.InteropServices;

namespace RPCViewerDnDUtility
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    /// 

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Windows API import used by UserCloseForDragAndDrop to broadcast WM_SETTINGCHANGE to all
        /// top-level windows. SMTO_ABORTIFHUNG with a 100 ms timeout keeps a hung window from
        /// stalling the close. The return value and result pointer are ignored, so a failed
        /// broadcast has no effect on shutdown.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr SendMessageTimeout(
IntPtr hWnd,
 int Msg,
 IntPtr wParam,
 string lParam,
 uint fuFlags,
 uint uTimeout,
 IntPtr lpdwResult
 );

        /// <summary>
        /// Set to true by OnClose and UserCloseForDragAndDrop just before the sockets are closed.
        /// It is public and static, so code outside this window can see that a close has begun.
        /// </summary>
        public static bool bCloseFT = false;
        public static bool HostToViewer = false;
        public static bool ViewerToHost = false;
        /// <summary>
        /// Arguments for SendMessageTimeout: the broadcast handle addresses every top-level window,
        /// and the two constants are the WM_SETTINGCHANGE message and the SMTO_ABORTIFHUNG flag
        /// their names give.
        /// </summary>
        private static readonly IntPtr HWND_BROADCAST = new IntPtr(0xFFFF);
        const int WM_SETTINGCHANGE = 0x001A;
        const int SMTO_ABORTIFHUNG = 0x0002;
        /// <summary>
        /// StartConnection aborts this thread, if it is still alive, before closing the old handler
        /// socket. This keeps a reconnect attempt from running alongside a new connection.
        /// </summary>
        public Thread SuiteReconnectionThread;
        /// <summary>
        /// Host OS type byte read in SendAndReceiveOSType. WindowsPath returns paths unchanged when
        /// it is 1 and skips drive-letter insertion when it is 7. SendFTLogSessionID skips its byte
        /// swap for 7, and several version checks accept 7 outright. It stays 0 until the handshake
        /// runs, so any path conversion before that takes the non-1 branch.
        /// </summary>
        public static int RPC_FT_H_OSTYPE = 0;
        /// <summary>
        /// Host version with its dots removed, so "7.6.37" becomes 7637. SendViewerVer_GetHostVer
        /// compares it with 7622 or 7616 to decide whether the host takes part in the
        /// feature-version exchange.
        /// </summary>
        private int iRPCVersionNo;

        /// <summary>
        /// Closed when reconnecting, retrying or closing, and handed to FileTransferEngine for
        /// uploads. The transfer methods here send and receive through
        /// SocketCommunication.GetInstance, not through this field.
        /// </summary>
        public Socket handler = null;
        /// <summary>
        /// Listening socket for the LAN path. InitializeSocketForLan binds it and accepts the data
        /// connection, and SecondLanConn later accepts the second control connection on the same
        /// socket. StartConnection closes it when no LAN connection arrives within about two
        /// seconds.
        /// </summary>
        public Socket sListener = null;
        public Socket listener = null;
        public Socket LanSecondSock = null;
        /// <summary>
        /// Background log-upload threads, keyed "LOgAPI" plus a counter. OnClose and
        /// EndOfDragAndDrop join every live thread here before the process exits, so queued log
        /// posts get to finish. Dictionary.Add throws if a key is reused.
        /// </summary>
        public Dictionary<String, Thread> StartFTLOgAPIDict = new Dictionary<String, Thread>();

        /// <summary>
        /// Websocket used when no LAN connection is made. It is replaced when null or disconnected
        /// and registered with SocketCommunication once connected. It is also used directly for
        /// JSON control messages and for the stop and close strings.
        /// </summary>
        private RPCNinjaWebSocketClient webSock = null;

        /// <summary>
        /// UDP socket created by SendUDPLocalPairInfo. StartUDPConnection hands it the host's pair
        /// info, and WaitForUdpConnection connects it and, on success, makes it the active
        /// SocketCommunication socket.
        /// </summary>
        private RPCUDPSocket udpsocket = null;
        /// <summary>
        /// Written by the connection threads and polled by StartConnection. IsLanConnSuccess is set
        /// after the LAN accept, IsWSConnSuccess after the websocket connects in time, and WSFailed
        /// by a missing proxy or by the 30 second timeout.
        /// </summary>
        public bool IsLanConnSuccess = false;
        public bool IsWSConnSuccess = false;
        public bool LANFailed = false;
        public bool WSFailed = false;
        /// <summary>
        /// Threads for the connection channels: ThreadConnForLan runs the LAN listener and
        /// SecondConnForLan runs ReceiveForSecondConn. Each is aborted before it is replaced.
        /// </summary>
        Thread SecondConnForLan, ThreadConnForLan;
        /// <summary>
        /// Worker threads for UDP pairing, the UDP connect, and the websocket and UDP keepalive
        /// loops. Each start site aborts a live predecessor first.
        /// </summary>
        private Thread SendUDPLocalPairInfoThread, ConnectUDPThread, UDPDummyThread, WebSockDummyThread;


        /// <summary>
        /// Locks that keep at most one websocket string receive and one string send in progress at
        /// a time. ReceiveForSecondConn holds the receive lock; the UDP pair-info and UDP-connected
        /// messages hold the send lock.
        /// </summary>
        private static readonly Object _lockWebsockStringRecieveObject = new Object();
        private static readonly Object _lockWebsockStringSendObject = new Object();
        /// <summary>
        /// Second LAN socket accepted by SecondLanConn. It carries one-byte stop and close signals,
        /// read by ReceiveForSecondConn and written by ShowFileCopyRate and Send47.
        /// </summary>
        private Socket LANSecondSocket = null;
        private Thread SecondLanconnThread = null;
        public bool Connectionestablished = false;
        private Thread ViewerTohostThread;
        /// <summary>
        /// Paths of the current job. For an upload these are local paths. For a download they are
        /// host paths converted by WindowsPath, which HostBackupList sends back to the host.
        /// </summary>
        private CArchiveList m_InputList;
        /// <summary>
        /// Owner token read in StartConnection, either from the web-launch section or from the AT
        /// section under the stored username. It decides whether the websocket URL carries
        /// token_owner, and it is sent with every log upload.
        /// </summary>
        string OwnerTopicID = string.Empty;



        /// <summary>
        /// Progress totals for the job. For downloads, TotalBackupSetSize is the host's reported
        /// total minus the bytes of files skipped as identical. UpdateProgress adds each block to
        /// CurrentBackedUpSize and shows CurrentBackedUpSize*100/TotalBackupSetSize percent.
        /// </summary>
        public long TotalBackupSetSize = 0, TotalBackupFileCount = 0, CurrentBackedUpSize = 0;
        public bool waitBeforeClose = false;
        /// <summary>
        /// Sum of local file sizes skipped because both size and timestamp matched the host's copy.
        /// Each enumeration rebuilds it from zero.
        /// </summary>
        public long TotalSizeToSkipH2V = 0;
        /// <summary>
        /// Counters that only name log-upload threads and log lines; each batch increments one of
        /// them before building its key.
        /// </summary>
        public int H2VAPILOgCount = 0, V2HAPILOgCount = 0;
        /// <summary>
        /// Host paths still to download, filled during enumeration. StartH2VBackup reverses the
        /// list and walks it from the last index down, which visits the items in the order the host
        /// sent them.
        /// </summary>
        List<string> H2VBackupList = new List<string>();
        List<string> ExistingItemList = new List<string>();
        /// <summary>
        /// Bytes written so far for the file inside StartRestoreEngine. A UDP switch leaves it set,
        /// so the resumed attempt continues counting from it. It is reset to 0 once the file's log
        /// record is built.
        /// </summary>
        public int H2Vtransfer_size = 0;
        /// <summary>
        /// Parent folders of the requested host items, for example C:\Data\ for C:\Data\a.txt.
        /// Enumeration and RestoreFromHost strip the first matching prefix to get the path below
        /// the local destination.
        /// </summary>
        public List<string> RemoteItemsParentPathList = new List<string>();
        /// <summary>
        /// Host path of the item being resumed. It is set only on the resume branch of
        /// StartH2VBackup, and StartFTH2V uses it to build the local path and look up the
        /// timestamp.
        /// </summary>
        public string strH2VResumeFilePath = string.Empty;
        /// <summary>
        /// Size and last-modified string of the file being received; StartFTH2V and RestoreFromHost
        /// store them after reading the file header.
        /// </summary>
        public long m_Size = 0;
        public string m_strLMD = string.Empty;
        /// <summary>
        /// Per-file data from enumeration, keyed by host path: the expected size, the last-modified
        /// string in MM/dd/yyyy HH:mm:ss form, and whether a local file with different content
        /// already exists. That last flag triggers the overwrite prompt.
        /// </summary>
        Dictionary<string, long> FileSizeArray = new Dictionary<string, long>();
        Dictionary<string, string> H2VFileLMDArray = new Dictionary<string, string>();
        Dictionary<string, bool> ExistingItemDictionary = new Dictionary<string, bool>();
        /// <summary>
        /// Shared helpers that decrypt and decompress the received blocks in StartRestoreEngine.
        /// </summary>
        public AESEncryptionTool encryptTool = new AESEncryptionTool();
        public CompressionHelper compressTool = new CompressionHelper();
        public String prevbackupPath = string.Empty;
        NativeProgressDialog pd = new NativeProgressDialog();
        FileTransferEngine ft = null;
        public bool bProgressDailog = false;
        /// <summary>
        /// Remember-all answers from the overwrite prompt, passed by reference to
        /// ShowMsgBoxWithRemAll. Once either one is set, StartH2VBackup stops asking and overwrites
        /// or skips every later conflict.
        /// </summary>
        public bool isRemAllChkdForOvrride_HTV = false;
        public bool isRemAllChkdForSkip_HTV = false;


        public MainWindow()
        {
            InitializeComponent();
            // Watchdog thread. ConnectionCheck loops forever on a 30 second interval and ends the
            // process once the shared connection reports it is down.
            Thread th = new Thread(new ThreadStart(ConnectionCheck));
            th.SetApartmentState(ApartmentState.STA);
            th.Start();
            
            // Enables TLS 1.0, 1.1 and 1.2 on ServicePointManager, which governs the
            // HttpWebRequest posts made by the log upload methods.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            base.Title = "CalvaBex";
            // Fixed small size of 300 by 70, placed at the bottom-right corner of the work area,
            // which excludes the taskbar: Left is the work area's right edge minus the width, and
            // Top is its bottom edge minus the height.
            this.MinHeight = 70;
            this.Height = 70;
            this.Width = 300;
            this.MinWidth = 300;
            System.Windows.Rect workingArea = System.Windows.SystemParameters.WorkArea;
            this.Left = workingArea.Right - this.Width;
            this.Top = workingArea.Bottom - this.Height;

            // Swaps the logo image for one product name.
            if (App.strProductname == "Helpdesk")
            {
                InitiatingLogo.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Images/Helpdesk-logo.png", UriKind.Relative));
            }
            IniFile ini_RPCSett = new IniFile("RPCSettings.ini");
            // App.hostVersion must hold only digits and dots, because Int32.Parse runs on it with
            // the dots removed. Any other text throws out of the constructor.
            iRPCVersionNo = Int32.Parse(App.hostVersion.Replace(".", string.Empty));
            RPCViewerDnDLog.WriteLogFile("DND-Initiator : Host CalvaBex Version No : " + iRPCVersionNo);
            // The connection runs on its own STA thread. This keeps the UI thread free to process
            // the Dispatcher.Invoke calls that the connection code makes to update the window.
            Thread t = new Thread(() =>  {
                StartConnection(false);
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
           
        }

        void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        #region Internal
        /// <summary>
        /// Watchdog loop. Every 30 seconds it asks SocketCommunication whether the connection is
        /// up. On the first false it flushes pending transfer log records to the web API, then
        /// exits the process.
        /// </summary>
        void ConnectionCheck()
        {
            while (true)
            {
                Thread.Sleep(30000);
                if (!SocketCommunication.GetInstance.CheckIfConnected())
                {
                    RPCViewerDnDLog.WriteLogFile("ConnectionCheck : " + SocketCommunication.GetInstance.CheckIfConnected());
                    try
                    {
                        RPCViewerDnDLog.WriteLogFile("Connection Check Aborted");
                        Thread thrd = null;
                        // Pending records are flushed only when the host supports the log API,
                        // which depends on RPCConstants.m_iFTHostVersion from the handshake.
                        if (VersionCheckFor_WEBAPI() && App.JsonArray.Count != 0)
                        {
                            var List_Json = new List<string>(App.JsonArray);
                            V2HAPILOgCount++;
                            RPCViewerDnDLog.WriteLogFile("API LOG Thread Count ( Aborting ) " + V2HAPILOgCount);
                            // Each record is already a JSON object, so the array is joined by
                            // hand. Records "{a}" and "{b}" become "[{a},{b}," and then
                            // "[{a},{b}]" after the trailing comma is trimmed.
                            var JSon_Data = "[";
                            foreach (String JArray_STR in List_Json)
                            {
                                JSon_Data = JSon_Data + JArray_STR + ",";
                            }
                            JSon_Data = JSon_Data.TrimEnd(',') + "]";
                            IniFile inipath = new IniFile("Path.INI");
                            // The JSON goes to a randomly named file in the temp folder listed in
                            // Path.INI. The upload thread reads that file by path and deletes it
                            // after posting.
                            string TempPath = inipath.Read("path", "Path");
                            string v2hjson = RPCConstants.RandomString(4) + "_ft.json";
                            string hdeskZipPath = TempPath + v2hjson;
                            System.IO.File.WriteAllText(hdeskZipPath, JSon_Data);
                            thrd = new Thread(new ParameterizedThreadStart(V2HStartFTLOgAPI));
                            thrd.SetApartmentState(ApartmentState.STA);
                            thrd.Start(hdeskZipPath);
                            App.JsonArray.Clear();
                        }
                        // Joins the upload thread so the post finishes before Environment.Exit
                        // ends the process.
                        if (thrd != null && thrd.IsAlive)
                        {
                            thrd.Join();
                        }
                        Environment.Exit(0);
                        Application.Current.Shutdown();
                        Close();
                        Process.GetCurrentProcess().Kill();
                    }
                    catch (Exception Ex)
                    {
                        // If anything in the flush fails, the catch forces shutdown and kills the
                        // process through the window's dispatcher.
                        RPCViewerDnDLog.WriteLogFile("Exception while closing application @ConnectionCheck. [" + Ex.ToString() + "]");
                        
                            this.Dispatcher.Invoke(DispatcherPriority.DataBind, (MethodInvoker)delegate ()
                            {
                                Application.Current.Shutdown();
                                Process.GetCurrentProcess().Kill();
                            });
                        
                    }
                    
                }
                
            }
            
        }

        /// <summary>
        /// Chooses the machine identifier for the websocket URL, reads the owner token, and starts
        /// the progress dialog for downloads. It then tries LAN and falls back to the websocket. On
        /// the websocket path the whole transfer runs on this thread; on the LAN path it runs on
        /// the listener thread.
        /// </summary>
        public void StartConnection(bool isReconnection = false)
        {
            try
            {
                RPCViewerDnDLog.WriteLogFile("App host App.strProductname :*** " + App.strProductname);
                IniFile init = new IniFile("RPCSettings.ini");
                // HostOS value "2" marks a Mac host and "6" a Linux host. The version checks just
                // below read these flags, so they must be set first.
                string realmacid = init.Read("HostOS", App.hostdesc);
                string ShowMy = init.Read("Attended", App.hostdesc);
                if (realmacid == "2")
                {
                    App.ISHostMAC = true;
                }
                if (realmacid == "6")
                {
                    App.IsHostLinux = true;
                }
                // Identifier sent as machine_id. Hosts new enough for many-to-one connections get
                // App.MACID, an underscore and App.hostMacID. For the product-name branch with
                // unicode support, the Attended flag "1" picks the host description and anything
                // else picks the host MAC. All remaining hosts get the description.
                if (VersionCheckForManyToOne() >= 0)//Add MAC ID + Host Desc
                {
                    App.connFromMacIdOrHostdesc = App.MACID + "_" + App.hostMacID;
                }
                else if (App.strProductname == "RPC" && VersionCheckForUnicodeSupport() >= 0)//Add unicode support
                {
                    if (ShowMy == "1")
                    {
                        App.connFromMacIdOrHostdesc = App.hostdesc;
                    }
                    else
                    {
                        App.connFromMacIdOrHostdesc = App.hostMacID;
                    }
                }
                else
                {
                    App.connFromMacIdOrHostdesc = App.hostdesc;
                }


                // Stops a leftover reconnection thread and closes the old handler socket before
                // connecting again. Shutdown can throw on an unconnected socket; that exception is
                // ignored so Close still runs.
                if (SuiteReconnectionThread != null && SuiteReconnectionThread.IsAlive)
                {
                    SuiteReconnectionThread.Abort();
                }

                if (handler != null)
                {
                    try
                    {
                        handler.Shutdown(SocketShutdown.Both);
                    }
                    catch (Exception)
                    {
                    }
                    handler.Close();
                }
                // The launch section is found by trying HelpDeskLauncher first and falling back to
                // RPCAppLauncher when LaunchedFromWeb is empty there.
                string sectionName = "HelpDeskLauncher";
                String launchedFromWeb = init.Read("LaunchedFromWeb", sectionName);
                if (string.IsNullOrEmpty(launchedFromWeb))
                {
                    sectionName = "RPCAppLauncher";
                    launchedFromWeb = init.Read("LaunchedFromWeb", sectionName);
                }
                // A web launch takes the owner token from that section and writes LaunchedFromWeb
                // back to FALSE. The next launch from the desktop icon therefore reads the owner
                // from the AT section under the stored username.
                if (launchedFromWeb.Equals("TRUE"))
                {
                    OwnerTopicID = init.Read("TokenOwner", sectionName);
                    init.Write("LaunchedFromWeb", "FALSE", sectionName);
                }
                else
                {
                    string userName;
                    userName = init.Read("Username", "DesktopIconClick");
                    OwnerTopicID = init.Read(userName, "AT");
                }
                // Resets this instance's transfer percentage in the INI to 0, because
                // ShowFileCopyRate polls that value and ends its loop once it reaches 100.
                init.Write("DroppedFileTransferRate" + App.multipleCount, "0", "General Settings");
                
                // Downloads get the progress dialog loop on a separate thread; this method does
                // not start it for uploads.
                if (App.H2VCopyAndPaste || App.H2VdragAndDrop)
                {
                    Thread t3 = new Thread(() =>
                    {
                        ShowFileCopyRate("Calcute the Time");
                    });
                    t3.Start();
                }
                // Local IPv4 address, later reported as viewer_ip in log records for the LAN
                // connection types.
                App.ViewerLocalIP = this.GetLocalIPAddress();
                bool bLANFailed = true;
                bool bLanConnected = false;
                // At most one LAN attempt is made, because each pass either breaks on success or
                // clears bLANFailed. VersionCheckForLAN allows it only for connType 1 with new
                // enough Windows or Mac hosts.
                while (bLANFailed && VersionCheckForLAN())
                {
                    ThreadConnForLan = new Thread(new ThreadStart(InitializeSocketForLan));
                    ThreadConnForLan.SetApartmentState(ApartmentState.STA);
                    ThreadConnForLan.Start();

                    // Waits up to 20 × 100 ms = 2 seconds for the listener thread to accept a
                    // connection. If the host connects later than that, the listener is closed and
                    // the websocket is tried instead.
                    for (int LanCheck = 0; LanCheck < 20; LanCheck++)
                    {
                        if (IsLanConnSuccess)
                        {
                            break;
                        }

                        Thread.Sleep(100);
                    }

                    if (!IsLanConnSuccess)
                    {
                        if (sListener != null)
                        {
                            sListener.Close();
                        }
                        RPCViewerDnDLog.WriteLogFile("Initiator Connection Failed by LAN");
                        Thread.Sleep(500);
                        RPCViewerDnDLog.WriteLogFile("FT-Initiator : Connection trying through TCP.");
                        bLANFailed = false;
                    }
                    else
                    {
                        bLanConnected = true;
                        break;
                    }
                }

                // Websocket fallback. InitializeClientSocketForWebSocket blocks until it connects
                // or fails, and on success the transfer runs on this thread.
                if (!bLanConnected)
                {
                    InitializeClientSocketForWebSocket();

                    if (IsWSConnSuccess)
                    {
                        StartTransferPostConnection();
                    }
                }

                // Both channels failed. In any of the four transfer modes the failure text is
                // shown for 2 seconds before the process exits; otherwise only the cursor is
                // reset.
                if (!IsLanConnSuccess && !IsWSConnSuccess)
                {
                    RPCViewerDnDLog.WriteLogFile("TCP/LAN Connection Failed");
                    if (App.H2VdragAndDrop || App.dragAndDrop || App.CopyAndPaste || App.H2VCopyAndPaste)
                    {
                        this.Dispatcher.Invoke(DispatcherPriority.DataBind, (MethodInvoker)delegate ()
                        {
                            DnDCenterProgress.Text = strings.TextBlock_DnDCenterProgress_1;
                            DnDProgress.Text = strings.TextBlock_DnDCenterProgress_1;
                            DnDFile.Text = "";
                        });
                        Thread.Sleep(2000);
                        Environment.Exit(0);
                    }
                    this.Dispatcher.Invoke(DispatcherPriority.Normal, (MethodInvoker)delegate ()
                    {
                        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
                    });
                }
            }
            catch (Exception e)
            {
                RPCViewerDnDLog.WriteLogFile("Exception @ StartConnection: " + e.ToString());
                if (App.connType == 1)
                {
                    App.connType = 2;
                    StartConnection();
                }
            }


        }

        /// <summary>
        /// Runs the handshake in the fixed order the host reads it: authentication, OS type,
        /// feature version, then the log session ID. VersionCheckFor_WEBAPI reads the host feature
        /// version set by SendViewerVer_GetHostVer, so it must come after that call. A failed
        /// authentication returns without starting any transfer.
        /// </summary>
        private void StartTransferPostConnection()
        {
            if (AuthenticationForViewerLaunch())
            {
                SendAndReceiveOSType();
                SendViewerVer_GetHostVer();
                if (VersionCheckFor_WEBAPI())
                {
                    SendFTLogSessionID();//Ask Session ID From Host
                }
            }
            else
            {
                return;
            }

           
            // On websocket types 2 and 4 a keepalive thread starts, and UDP pairing begins when
            // the host supports it. Both replace older threads that are still alive.
            if (App.connType == 2 || App.connType == 4)
            {
                if (WebSockDummyThread != null && WebSockDummyThread.IsAlive)
                {
                    WebSockDummyThread.Abort();
                }
                WebSockDummyThread = new Thread(new ThreadStart(() =>
                {
                    DummyThreadForWebsocket1();
                }));
                WebSockDummyThread.SetApartmentState(ApartmentState.STA);
                WebSockDummyThread.Start();

                if (VersionCheckForUdpSupport())
                {
                    if (SendUDPLocalPairInfoThread != null && SendUDPLocalPairInfoThread.IsAlive)
                    {
                        SendUDPLocalPairInfoThread.Abort();
                    }
                    SendUDPLocalPairInfoThread = new Thread(new ThreadStart(() =>
                    {
                        SendUDPLocalPairInfo();
                    }));
                    SendUDPLocalPairInfoThread.SetApartmentState(ApartmentState.STA);
                    SendUDPLocalPairInfoThread.Start();
                }
            }
            // The four mode flags are checked in order and only the first set one runs. Both
            // upload modes share StartV2HDrop, and both download modes share StartH2VDrop.
            if (App.dragAndDrop)
            {
                RPCViewerDnDLog.WriteLogFile("Drag and Drop 2");
                StartV2HDrop();
            }
            else if (App.CopyAndPaste)
            {
                RPCViewerDnDLog.WriteLogFile("Started StartCopyAndPaste ws");
                StartV2HDrop();
            }
            else if (App.H2VCopyAndPaste)
            {
                RPCViewerDnDLog.WriteLogFile("Start H2V Copy");
                StartH2VDrop();
            }
            else if (App.H2VdragAndDrop)
            {
                RPCViewerDnDLog.WriteLogFile("Start H2V DragNDrop");
                StartH2VDrop();
            }
        }
        #endregion

        #region V2H
        /// <summary>
        /// Splits the '|'-separated App.dragDropPath into trimmed local paths and stores them in
        /// m_InputList. It then starts the upload on a new thread, aborting an earlier one.
        /// </summary>
        private void StartV2HDrop()
        {
            try
            {
                String[] dragDropPathlist;
                dragDropPathlist = App.dragDropPath.Split('|');
                try
                {
                    for (int i = 0; i < dragDropPathlist.Count(); i++)
                    {
                        dragDropPathlist[i] = dragDropPathlist[i].Trim();
                    }
                }
                catch (Exception Ex)
                {
                    RPCViewerDnDLog.WriteLogFile("E @ StartV2HDrop 1 : " + Ex.ToString());
                }
                // String.Split always returns at least one element. An empty App.dragDropPath
                // therefore gives one empty entry, and the upload thread still starts.
                if (dragDropPathlist.Length > 0)
                {
                    m_InputList = new CArchiveList();
                    foreach (string strItem in dragDropPathlist)
                    {
                        m_InputList.add(strItem);
                    }

                    if (ViewerTohostThread != null && ViewerTohostThread.IsAlive)
                    {
                        ViewerTohostThread.Abort();
                    }
                    ViewerTohostThread = new Thread(this.StartViewerUtilityForV2HDragAndDrop);
                    ViewerTohostThread.Start();
                }
            }
            catch (Exception e)
            {
                RPCViewerDnDLog.WriteLogFile("Exception @ StartV2HDrop  [" + e.ToString() + "]");
            }
        }

        /// <summary>
        /// Upload thread body. Clearing IsWebSocket1Free keeps the websocket keepalive from sending
        /// while FileTransferEngine uses the channel. Both flags are released afterwards, including
        /// after a failure.
        /// </summary>
        private void StartViewerUtilityForV2HDragAndDrop()
        {
            App.IsWebSocket1Free = false;
            App.IsUdpSocket1Free = true;
            // UDP carries this upload only if pairing already enabled it.
            if (App.IsEnableUdpConnection)//"File Copy-Paste/Drag n drop via UDP"
            {
                App.IsUdpConnection = true;
            }
            try
            {
                ft = new FileTransferEngine(this);
                ft.DoUploadForDragAndDrop(m_InputList, handler, webSock, true);
            }
            catch (Exception e)
            {
                // A failed upload closes the window in these three modes. H2VdragAndDrop is not in
                // this list, so in that mode the flags are just released.
                if (App.dragAndDrop || App.CopyAndPaste || App.H2VCopyAndPaste)
                {
                    CloseAfterDragAndDrop();
                }
            }
            App.IsWebSocket1Free = true;
            App.IsUdpSocket1Free = true;
        }

        private void TimerCloseAfterDragAndDrop(object state)
        {

            CloseAfterDragAndDrop();
        }

        /// <summary>
        /// Final step of an upload. It shows the done text, waits for every log-upload thread to
        /// finish, then exits. The join loop blocks this thread, so the progress text stays visible
        /// until all log posts return.
        /// </summary>
        public void EndOfDragAndDrop()
        {
            this.Dispatcher.Invoke(DispatcherPriority.DataBind, (MethodInvoker)delegate ()
            {
                CenterDropStatus.Visibility = Visibility.Visible;
            });

            ConvertSize(TotalBackupSetSize, TotalBackupSetSize);
            string DisplayString1 = string.Empty;
            DisplayString1 = strings.String_DisplayString1;
            foreach (KeyValuePair<String, Thread> _LogAPIDetails in StartFTLOgAPIDict)
            {
                if (_LogAPIDetails.Value != null && (_LogAPIDetails.Value.IsAlive))
                {
                    _LogAPIDetails.Value.Join();
                }
                RPCViewerDnDLog.WriteLogFile("WEB API V2H LOG Thread Completed : " + _LogAPIDetails.Key);
            }
            RPCViewerDnDLog.WriteLogFile("DND V2H File(s) Transferred Finished");
            try
            {
                if (!string.IsNullOrEmpty(DisplayString1))
                {
                    this.Dispatcher.Invoke(DispatcherPriority.DataBind, (MethodInvoker)delegate ()
                    {
                        DnDCenterProgress.Text = DisplayString1;
                        DnDProgress.Text = DisplayString1;
                    });
                }
            }
            catch (Exception e)
            {

            }
            // One-shot timer that would call CloseAfterDragAndDrop after 5000 ms.
            Timer timer = new Timer(TimerCloseAfterDragAndDrop, null, 5000, Timeout.Infinite);
            try
            {

                Environment.Exit(0);

            }
            catch (Exception e)
            {
                RPCViewerDnDLog.WriteLogFile("Exception while closing the application : " + e.Message);
            }
        }

        /// <summary>
        /// Builds "&lt;current&gt; &lt;unit out-of text&gt; &lt;total&gt; &lt;unit&gt;." by
        /// dividing by 1024 up to three times with two-decimal rounding. Example: 1536 and 3145728
        /// give 1.5 with the KB text, then 3145728/1024 = 3072 and /1024 = 3 with "MB.". A zero
        /// size, or a current size above the original, returns the fallback String_strFormatted.
        /// </summary>
        static string ConvertSize(long currentSize, long originalSize)
        {
            string strFormatted = string.Empty;
            System.Text.StringBuilder stVal = new System.Text.StringBuilder();
            if (currentSize != 0 && originalSize != 0 && ((currentSize <= originalSize)))
            {

                long size = currentSize;
                if (size < 1024)
                {
                    stVal.Append(size.ToString() + " "  + strings.String_Boutof + " ");
                }
                else
                {
                    decimal value = Convert.ToDecimal(size);
                    value = Math.Round((value / 1024), 2);
                    if (value < 1024)
                    {
                        stVal.Append(value.ToString() + " "  + strings.String_KBoutof + " ");
                    }
                    else
                    {
                        value = Math.Round((value / 1024), 2);
                        if (value < 1024)
                        {
                            stVal.Append(value.ToString() + " " + strings.String_MBoutof + " ");
                        }
                        else
                        {
                            // Anything past 1024 MB is shown in GB, with no larger unit, so 5 TB
                            // shows as 5120 GB.
                            value = Math.Round((value / 1024), 2);
                            stVal.Append(value.ToString() + " "  + strings.String_GBoutof + " ");
                        }
                    }
                }
                size = originalSize;
                if (size < 1024)
                {
                    stVal.Append(size.ToString() + " B.");
                }
                else
                {
                    decimal value = Convert.ToDecimal(size);
                    value = Math.Round((value / 1024), 2);
                    if (value < 1024)
                    {
                        stVal.Append(value.ToString() + " KB.");
                    }
                    else
                    {
                        value = Math.Round((value / 1024), 2);
                        if (value < 1024)
                        {
                            stVal.Append(value.ToString() + " MB.");
                        }
                        else
                        {
                            value = Math.Round((value / 1024), 2);
                            stVal.Append(value.ToString() + " GB.");
                        }
                    }
                }
            }
            strFormatted = stVal.ToString();
            if (strFormatted == string.Empty)
            {
                strFormatted = strings.String_strFormatted;
            }
            return strFormatted;
        }

        /// <summary>
        /// Tries the normal close. If that throws, it shuts down through the dispatcher and kills
        /// the process.
        /// </summary>
        private void CloseAfterDragAndDrop()
        {
            try
            {
                UserCloseForDragAndDrop();
            }
            catch (Exception e)
            {
                this.Dispatcher.Invoke(DispatcherPriority.DataBind, (MethodInvoker)delegate ()
                    {
                        Application.Current.Shutdown();
                        Process.GetCurrentProcess().Kill();
                    });

            }

        }

        /// <summary>
        /// Tells the host the viewer is closing by sending byte 41, then broadcasts a settings
        /// change. It then sets bCloseFT, closes both channels and aborts the upload thread before
        /// shutting down on the UI thread. Each stage swallows its own exceptions, so later stages
        /// still run.
        /// </summary>
        public void UserCloseForDragAndDrop()
        {
            Byte[] bSend = new byte[1];
            RPCViewerDnDLog.WriteLogFile("UserCloseForDragAndDrop Sent-41");
            bSend[0] = 41;
            try
            {
                SocketCommunication.GetInstance.Send(bSend, 1);
                SendMessageTimeout(HWND_BROADCAST, WM_SETTINGCHANGE, IntPtr.Zero, null, SMTO_ABORTIFHUNG, 100, IntPtr.Zero);
            }
            catch (Exception e)
            {
                ;
            }
            try
            {
                bCloseFT = true;
                if (handler != null)
                {
                    handler.Close();
                }
                if (webSock != null)
                {
                    webSock.CloseConnection();
                }
                if (ViewerTohostThread != null && ViewerTohostThread.IsAlive)
                {
                    ViewerTohostThread.Abort();
                }
            }
            catch (Exception e)
            {
                ;
            }
            this.Dispatcher.Invoke(DispatcherPriority.Normal, (MethodInvoker)delegate ()
                {
                Application.Current.Shutdown();

                Process.GetCurrentProcess().Kill();
            });
        }
        #endregion

        #region H2V
        /// <summary>
        /// Starts a download. It gets the host paths, sets RightSourcePath (the host-side parent)
        /// and LeftSourcePath (the local destination), fills m_InputList with converted paths, and
        /// runs H2VRestoreThread on a new STA thread.
        /// </summary>
        private void StartH2VDrop()
        {
            try
            {
                var readPathList = App.readPathList;
                String[] readPath;
                IniFile channel = new IniFile("RPCSettings.ini");
                // Hosts at 7.6.37 or later (7.6.27 for Mac) are asked for the dragged paths with
                // 0xE6. They reply with a 4-byte length and that many UTF-8 bytes, which replace
                // App.readPathList. Older hosts rely on the list passed at launch.
                if (VersionCheck("7.6.37", "7.6.27") >= 0)
                {
                    Byte[] bSend = new Byte[1];
                    bSend[0] = 0xE6;
                    SocketCommunication.GetInstance.Send(bSend, 1);
                    RPCViewerDnDLog.WriteLogFile("Protocol sent to get Dragged path");
                    Byte[] temp = new Byte[4];
                    SocketCommunication.GetInstance.Receive(ref temp, 4);
                    int nLen = BitConverter.ToInt32(temp, 0);
                    byte[] btFilePath = new byte[nLen];
                    SocketCommunication.GetInstance.Receive(ref btFilePath, nLen);
                    readPathList = App.readPathList = System.Text.Encoding.UTF8.GetString(btFilePath, 0, nLen);

                }
                readPath = readPathList.Split('|');
                RPCViewerDnDLog.WriteLogFile("Dragged/Copied files path received from host: " + readPathList);
                try
                {
                    for (int i = 0; i < readPath.Count(); i++)
                    {
                        readPath[i] = readPath[i].Trim();
                    }
                }
                catch (Exception e)
                {
                    RPCViewerDnDLog.WriteLogFile("E @ StartH2VDrop 1 : " + e.ToString());
                }
                RPCViewerDnDLog.WriteLogFile("H2V Drop file list: " + readPath[0]);
                RPCViewerDnDLog.WriteLogFile("readPath count: " + readPath.Count().ToString());
                RPCViewerDnDLog.WriteLogFile("H2V Drag-1 file list: " + readPath[0]);
                // RightSourcePath is the parent folder of the first item, keeping its trailing
                // backslash. C:\Data\Docs\ trims to C:\Data\Docs, whose last backslash is at index
                // 7, so Substring(0, 8) gives C:\Data\. Only the first item decides it.
                var p_path = WindowsPath(readPath[0]);
                RPCConstants.RightSourcePath = p_path.Substring(0, p_path.TrimEnd('\\').LastIndexOf("\\") + 1);
                System.Threading.Thread.Sleep(1000);
                // Destination fallback chain: the drop path from launch, then the saved
                // H2VCopiedDestinationPath for older hosts, then the desktop directory, and
                // finally the Desktop special folder if the value is still empty or reads "<not a
                // directory>".
                RPCConstants.LeftSourcePath = App.dropPath;
                if (VersionCheck("7.6.37", "7.6.27") < 0 && string.IsNullOrEmpty(RPCConstants.LeftSourcePath))
                {
                    RPCConstants.LeftSourcePath = channel.Read("H2VCopiedDestinationPath", "General Settings");
                }
                if (string.IsNullOrEmpty(RPCConstants.LeftSourcePath))
                {
                    RPCConstants.LeftSourcePath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                }
                if (string.IsNullOrEmpty(RPCConstants.LeftSourcePath) || RPCConstants.LeftSourcePath == "<not a directory>")
                {
                    RPCConstants.LeftSourcePath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                }
                RPCViewerDnDLog.WriteLogFile("RPCConstants.LeftSourcePath1: " + RPCConstants.LeftSourcePath);
                RPCViewerDnDLog.WriteLogFile("RPCConstants.RightSourcePath: " + RPCConstants.RightSourcePath);
                if (readPath.Length > 0)
                {
                    m_InputList = new CArchiveList();
                    foreach (string strItem in readPath)
                    {
                        // Each entry goes through WindowsPath, so host-style paths become
                        // drive-letter paths before HostBackupList sends them back to the host.
                        m_InputList.add(WindowsPath(strItem.ToString()));
                    }
                    if (ViewerTohostThread != null && ViewerTohostThread.IsAlive)
                    {
                        ViewerTohostThread.Abort();
                    }
                    ViewerTohostThread = new Thread(new ParameterizedThreadStart(this.H2VRestoreThread));
                    ViewerTohostThread.SetApartmentState(ApartmentState.STA);
                    ViewerTohostThread.Start();
                }
            }
            catch (Exception e)
            {
                RPCViewerDnDLog.WriteLogFile("Exception during drag drop: " + e.Message);
            }
        }

        /// <summary>
        /// Sends the requested host paths, each as a 4-byte length in BitConverter order followed
        /// by its UTF-8 bytes. The list ends with 0, or with -5 when App.H2VStop is set. For
        /// C:\A\b.txt it sends 10 and then the 10 bytes. Returns false only in the -5 case.
        /// </summary>
        bool HostBackupList(CArchiveList list)
        {
            RemoteItemsParentPathList.Clear();
            bool Host_restore_result = true;
            int len = 0, H2VitemIncrementCount = 0;
            foreach (string item in list.m_strList)
            {
                // For downloads, every distinct parent folder is recorded. Enumerated items can
                // then be mapped relative to the folder they were dropped from, not only relative
                // to the first item's parent.
                if (App.H2VdragAndDrop || App.H2VCopyAndPaste)
                {
                    String itemparentPath = item.Substring(0, item.TrimEnd('\\').LastIndexOf("\\") + 1);
                    if (!RemoteItemsParentPathList.Contains(itemparentPath))
                    {
                        RemoteItemsParentPathList.Add(itemparentPath);
                    }
                }
                // While stopping, items are still walked and their parents recorded, but nothing
                // more is sent, and the terminator becomes -5.
                if (!App.H2VStop)
                {
                    Byte[] btSendItem = System.Text.Encoding.UTF8.GetBytes(item);
                    len = btSendItem.Length;
                    SocketCommunication.GetInstance.Send(BitConverter.GetBytes(len), 4);
                    SocketCommunication.GetInstance.Send(btSendItem, len);
                }
                H2VitemIncrementCount++;
            }
            if (!App.H2VStop)
            {
                len = 0;
            }
            else
            {
                len = -5;
                Host_restore_result = false;
            }

            SocketCommunication.GetInstance.Send(BitConverter.GetBytes(len), 4);


            return Host_restore_result;
        }

        /// <summary>
        /// Reads the host's enumeration of every file and folder under the requested items. Each
        /// entry is a 4-byte length, that many UTF-8 path bytes, an 8-byte size, then a 4-byte
        /// length and a last-modified string. A length of 0 or below ends the list, and -5 means
        /// the host stopped. Identical files are dropped from H2VBackupList, conflicts are flagged,
        /// and folders and empty files are created locally.
        /// </summary>
        bool ReceiveEnumeratedItemListFromHost()
        {
            FileSizeArray.Clear();
            H2VFileLMDArray.Clear();
            bool res = true;
            ExistingItemDictionary.Clear();
            // All per-run state is cleared first, so each call starts a fresh comparison.
            TotalSizeToSkipH2V = 0;
            Boolean isFirst = true;
            Byte[] temp = new Byte[4];
            SocketCommunication.GetInstance.Receive(ref temp, 4, -1);
            int len = BitConverter.ToInt32(temp, 0);


            // An empty list (first length 0) is a success with nothing to do. A first length of -5
            // returns false, which makes InitiateBackupFromHost fail.
            if (len <= 0)
            {
                if (len == -5)
                {
                    if (App.TestingLogEnable)
                    {
                        RPCViewerDnDLog.WriteLogFile("ReceiveEnumeratedItemListFromHost stopped , recieved -5");
                    }
                    return false;
                }
                return true;
            }
            while (true)
            {
                // The first entry's length was read above the loop; every later entry starts with
                // its own length.
                if (!isFirst)
                {
                    Byte[] tet_len = new Byte[4];
                    SocketCommunication.GetInstance.Receive(ref tet_len, 4);
                    len = BitConverter.ToInt32(tet_len, 0);
                    if (len <= 0)
                    {
                        if (len == -5)
                        {
                            if (App.TestingLogEnable)
                            {
                                RPCViewerDnDLog.WriteLogFile("ReceiveEnumeratedItemListFromHost stopped 1 , recieved -5");
                            }
                            res = false;
                            break;
                        }
                        else
                        {
                            return true;
                        }
                    }
                }
                isFirst = false;
                Byte[] itembuffer = new Byte[len];
                SocketCommunication.GetInstance.Receive(ref itembuffer, len);
                string item = System.Text.Encoding.UTF8.GetString(itembuffer, 0, len);
                item = WindowsPath(item);
                // Every item is added up front. The branches below remove it again if it falls
                // outside the destination or is identical to the local copy.
                H2VBackupList.Add(item);
                Byte[] fileSize = new Byte[8];
                SocketCommunication.GetInstance.Receive(ref fileSize, 8);
                if (fileSize == null)
                {
                    RPCViewerDnDLog.WriteLogFile("size of file is null");
                }
                long FileLength = BitConverter.ToInt64(fileSize, 0);


                Byte[] lmdFileArrLenArr = new Byte[4];
                SocketCommunication.GetInstance.Receive(ref lmdFileArrLenArr, 4);
                if (lmdFileArrLenArr == null)
                {
                    RPCViewerDnDLog.WriteLogFile("lmdFileArrLenArr is null");
                }
                int lmdFileArrLen = BitConverter.ToInt32(lmdFileArrLenArr, 0);


                Byte[] lmdFileArr = new Byte[lmdFileArrLen];
                SocketCommunication.GetInstance.Receive(ref lmdFileArr, lmdFileArrLen);

                if (lmdFileArr == null)
                {
                    RPCViewerDnDLog.WriteLogFile("lmdFileArr is null");
                }

                string lmdFile = System.Text.Encoding.UTF8.GetString(lmdFileArr, 0, lmdFileArrLen);
                string relativeParentPath = string.Empty;
                // The relative path is the item minus the first recorded parent it contains, or
                // minus RightSourcePath when no parents were recorded. C:\Data\Docs\a.txt with
                // parent C:\Data\ gives Docs\a.txt, and destination D:\Drop then gives
                // D:\Drop\Docs\a.txt. If no parent matches, the relative path stays empty and the
                // item maps to the destination root.
                if (App.H2VdragAndDrop || App.H2VCopyAndPaste)
                {
                    if (RemoteItemsParentPathList.Count > 0)
                    {
                        foreach (String itemParentPath in RemoteItemsParentPathList)
                        {
                            if (item.Contains(itemParentPath))
                            {
                                relativeParentPath = item.Substring(itemParentPath.Length);
                                if (App.TestingLogEnable)
                                {
                                    RPCViewerDnDLog.WriteLogFile("H2V: Enumerated List RestoreFromHost : Item Parent Path  " + itemParentPath.ToString());
                                }
                                break;
                            }
                        }
                    }
                    else
                    {
                        relativeParentPath = item.Substring(RPCConstants.RightSourcePath.Length);
                    }
                }
                else
                {
                    relativeParentPath = item.Substring(RPCConstants.RightSourcePath.Length);
                }
                string leftPath = string.Empty;
                // A leading backslash is dropped so that joining with the destination does not
                // produce a double separator.
                if (relativeParentPath.StartsWith("\\"))
                {
                    relativeParentPath = relativeParentPath.TrimStart('\\');
                }
                if (RPCConstants.LeftSourcePath.EndsWith("\\"))
                {
                    leftPath = RPCConstants.LeftSourcePath + relativeParentPath;
                }
                else
                {
                    leftPath = RPCConstants.LeftSourcePath + "\\" + relativeParentPath;
                }
                // Items whose resolved path falls outside LeftSourcePath, for example through ".."
                // segments, are logged and removed from the download list. The item just added is
                // the last entry, so RemoveAt(Count - 1) removes exactly that item.
                if (!IsWithinLeftSourcePath(leftPath))
                {
                    RPCViewerDnDLog.WriteLogFile("Skipped item outside destination folder : [" + item + "]");
                    H2VBackupList.RemoveAt(H2VBackupList.Count - 1);
                    continue;
                }
                if (App.TestingLogEnable)
                {
                    RPCViewerDnDLog.WriteLogFile("Checking File " + leftPath);
                }
                // Paths ending in a backslash are folders; everything else is treated as a file.
                if (leftPath.EndsWith("\\") == false)
                {
                    if (File.Exists(leftPath))
                    {

                        FileInfo fi = new FileInfo(leftPath);
                        long lengthExisting = fi.Length;
                        // The local timestamp is formatted as MM/dd/yyyy HH:mm:ss with the
                        // invariant culture, so it can be compared as text with the host's string.
                        // A file with the same size and the same text is skipped, and its size is
                        // added to TotalSizeToSkipH2V.
                        string existingfileLMD = fi.LastWriteTime.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                        if ((lengthExisting == FileLength) && (lmdFile.Trim() == existingfileLMD.Trim()))
                        {
                            if (H2VBackupList.Contains(item))
                            {
                                H2VBackupList.Remove(item);
                            }
                            TotalSizeToSkipH2V = TotalSizeToSkipH2V + lengthExisting;
                            RPCViewerDnDLog.WriteLogFile("Skipped file Path : [" + leftPath + "]");
                        }
                        else
                        {
                            // A local file with a different size or time becomes a conflict that
                            // will be prompted. ExistingItemDictionary.Add throws
                            // ArgumentException if the host lists the same path twice, which ends
                            // the enumeration through InitiateBackupFromHost's catch.
                            ExistingItemDictionary.Add(item, true);
                            if (!(FileSizeArray.ContainsKey(item)))
                            {
                                FileSizeArray.Add(item, FileLength);
                                H2VFileLMDArray.Add(item, lmdFile.Trim());
                            }
                        }

                    }
                    else
                    {
                        // A new file only records its size and timestamp; the ContainsKey test
                        // keeps a repeated path from throwing here.
                        if (!(FileSizeArray.ContainsKey(item)))
                        {
                            FileSizeArray.Add(item, FileLength);
                            H2VFileLMDArray.Add(item, lmdFile.Trim());
                        }
                    }
                }

                else
                {
                    // Missing folders are created now, so that empty folders exist locally even
                    // though no data follows for them.
                    if (!Directory.Exists(leftPath))
                    {
                        string desktop_Path = System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                        int length = desktop_Path.Length;
                        if (App.TestingLogEnable)
                        {
                            RPCViewerDnDLog.WriteLogFile("desktop_Path path 1: " + desktop_Path);
                        }
                        if ((leftPath.Contains(desktop_Path)) && (leftPath.Length > length))
                        {
                            int index = leftPath.IndexOf(@"\", length + 1);
                            if (App.TestingLogEnable)
                            {
                                RPCViewerDnDLog.WriteLogFile(" index : " + index);
                            }
                            if (index != -1 && !Directory.Exists(leftPath.Substring(0, index + 1)))
                            {
                                RPCViewerDnDLog.WriteLogFile("Calling -MoveDEsktopFolder" + leftPath);
                                Directory.CreateDirectory(leftPath);
                                string name = leftPath.Substring(length + 1, (index - (length + 1)));
                                RPCViewerDnDLog.WriteLogFile("Name : " + name);
                                DesktopFolderMove.MoveDEsktopFolder(name, desktop_Path);
                            }
                            else
                            {
                                Directory.CreateDirectory(leftPath);
                            }
                        }
                        else
                        {
                            Directory.CreateDirectory(leftPath);
                        }
                    }
                }
                // Zero-byte files are created here with the host's timestamp, since no content
                // transfer is needed for them. An existing local file is left as it is.
                if (FileLength == 0)
                {
                    if (item.EndsWith(@"\") == false)
                    {
                        try
                        {
                            if (App.TestingLogEnable)
                            {
                                RPCViewerDnDLog.WriteLogFile("empty file path: " + leftPath);
                            }
                            if (!File.Exists(leftPath))
                            {
                                FileInfo fi = new FileInfo(leftPath);
                                if (App.TestingLogEnable)
                                {
                                    RPCViewerDnDLog.WriteLogFile("empty Folder path: " + fi.Directory.FullName);
                                }
                                try
                                {

                                    if (!fi.Exists)
                                    {
                                        Directory.CreateDirectory(fi.Directory.FullName);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    RPCViewerDnDLog.WriteLogFile("Exception @: empty CreateDirectory [" + ex.ToString() + "]");
                                    Directory.CreateDirectory(fi.Directory.FullName);
                                }
                                using (File.Create(leftPath))
                                {
                                    if (App.TestingLogEnable)
                                    {
                                        RPCViewerDnDLog.WriteLogFile("empty file created for path: " + leftPath);
                                    }
                                }
                                try
                                {
                                    // The timestamp text MM/dd/yyyy HH:mm:ss is split on '/' into
                                    // month, day and "yyyy HH:mm:ss". That last part is split on
                                    // whitespace into year and time, and the time on ':' into
                                    // hour, minute and second. Any other shape throws, and the
                                    // catch falls back to Convert.ToDateTime with the current
                                    // culture.
                                    String[] DateAndTime = lmdFile.Split('/');
                                    String[] YearAndTime = DateAndTime[2].Split((char[])null);
                                    String[] TimeInformation = YearAndTime[1].Split(':');
                                    DateTime modifiedDate = new DateTime(Convert.ToInt32(YearAndTime[0]), Convert.ToInt32(DateAndTime[0]), Convert.ToInt32(DateAndTime[1]),
                                                                     Convert.ToInt32(TimeInformation[0]), Convert.ToInt32(TimeInformation[1]), Convert.ToInt32(TimeInformation[2]));
                                    File.SetLastWriteTime(leftPath, modifiedDate);
                                }
                                catch (Exception e)
                                {
                                    File.SetLastWriteTime(leftPath, Convert.ToDateTime(lmdFile));
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            RPCViewerDnDLog.WriteLogFile("failed to create empty file for path: " + leftPath + ", exception: " + e.ToString());
                            // If the empty file cannot be created in any transfer mode, the
                            // process exits.
                            if (App.H2VdragAndDrop || App.dragAndDrop || App.CopyAndPaste || App.H2VCopyAndPaste)
                            {
                                Environment.Exit(0);
                            }
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Download setup. It sends 0x15, the requested list, then reads the enumeration and an
        /// 8-byte total size. The result is false when the list send or the enumeration reports a
        /// stop, or when any exception is thrown, and H2VRestoreThread then skips the transfer.
        /// </summary>
        bool InitiateBackupFromHost(CArchiveList list)
        {
            bool res = true;
            bool retry = false;
            do
            {
                try
                {
                    ExistingItemList.Clear();
                    Byte[] test = new byte[1];
                    test[0] = 0x15; // backup
                    SocketCommunication.GetInstance.Send(test, 1);

                    if (HostBackupList(list))
                    {
                        if (ReceiveEnumeratedItemListFromHost())
                        {
                            Byte[] fileCountInBackupSet = new Byte[8];
                            SocketCommunication.GetInstance.Receive(ref fileCountInBackupSet, 8);
                            if (fileCountInBackupSet != null)
                            {
                                TotalBackupSetSize = BitConverter.ToInt64(fileCountInBackupSet, 0);
                                // Skipped identical files are subtracted, so the percentage covers
                                // only bytes that will actually arrive. A 10000-byte total with
                                // 4000 skipped drives progress against 6000.
                                TotalBackupSetSize = TotalBackupSetSize - TotalSizeToSkipH2V;
                                if (App.TestingLogEnable)
                                {
                                    RPCViewerDnDLog.WriteLogFile("Total size recieved from host: " + TotalBackupSetSize + "Skipped: " + TotalSizeToSkipH2V);
                                }
                            }
                        }
                        else
                        {
                            res = false;
                        }
                    }
                    else
                    {
                        res = false;
                    }
                    retry = false;
                }
                catch (Exception e)
                {
                    RPCViewerDnDLog.WriteLogFile(" @E InitiateBackupFromHost Exception : " + e.ToString());
                    res = false;
                }
            } while (retry);

            return res;
        }

        /// <summary>
        /// Retry helper. For the first 20 calls it closes both channels, waits 5 seconds and
        /// returns false with Retry set, about 100 seconds in all. On the 21st call it clears
        /// Retry, sets App.abortFT, shows the network failure, shuts down and returns true.
        /// </summary>
        bool ExecuteWithDelay(ref bool Retry, ref int nRetryCount)
        {
            if (nRetryCount < 20)
            {
                nRetryCount = nRetryCount + 1;
                Retry = true;
                if (handler != null)
                {
                    handler.Close();
                }
                if (webSock != null)
                {
                    webSock.CloseConnection();
                }
                Thread.Sleep(5000);
                return false;
            }
            else
            {
                Retry = false;
                App.abortFT = true;
                if (handler != null)
                {
                    handler.Close();
                }
                if (webSock != null)
                {
                    webSock.CloseConnection();

                }
                RPCViewerDnDLog.WriteLogFile("File transfer aborted due to network disconnection");
                this.Dispatcher.Invoke(DispatcherPriority.DataBind, (MethodInvoker)delegate ()
                {
                    DnDCenterProgress.Text = strings.TextBlock_DnDCenterProgress_2;
                    DnDProgress.Text = string.Empty;
                    DnDFile.Text = string.Empty;
                });
                this.Dispatcher.Invoke(DispatcherPriority.Normal, (MethodInvoker)delegate ()
                {
                    Application.Current.Shutdown();

                    Process.GetCurrentProcess().Kill();
                });
                System.Windows.Threading.DispatcherTimer dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
                dispatcherTimer.Interval = TimeSpan.FromSeconds(10);
                dispatcherTimer.Tick += new EventHandler(timer_Tick);
                dispatcherTimer.Start();
                return true;
            }
        }

        /// <summary>
        /// Downloads each enumerated item in order. For each item it may ask about overwriting,
        /// checks free space, and sends a start (0x2A) or resume (0x2B) request with the path;
        /// ReceiveCommandFromHost then handles the host's reply. A false reply switches to UDP and
        /// resumes the same item. Afterwards it sends 0x34 and, for newer hosts, reads the host's
        /// result.
        /// </summary>
        void StartH2VBackup()
        {
            if (H2VBackupList != null)
            {
                // Reversing and then iterating from the last index visits items in their original
                // order: [a, b, c] becomes [c, b, a], and indexes 2, 1, 0 give a, b, c.
                H2VBackupList.Reverse();
            }
            RPCViewerDnDLog.WriteLogFile("Total H2V DND Files Count : " + H2VBackupList.Count());
            Stopwatch stopwatch = new Stopwatch();
            bool DriveFreeSpace = false;
            string disk = string.Empty;
            try
            {
                if (H2VBackupList.Count > 0)
                {
                    // The drive is the first segment of the destination, so D:\Drop gives D:. When
                    // the whole remaining set fits, per-file checks are skipped. If the first
                    // segment is not a drive, DriveInfo throws, the catch logs it, and
                    // DriveFreeSpace stays false.
                    disk = RPCConstants.LeftSourcePath.Replace('/', '\\').TrimStart('\\').Split('\\')[0];
                    if (new DriveInfo(disk).AvailableFreeSpace > TotalBackupSetSize)
                    {
                        DriveFreeSpace = true;
                    }
                }
                else if (H2VBackupList.Count == 0)
                {
                    // Nothing to download: the done text is shown for 3 seconds and the loop below
                    // does not run.
                    if (App.H2VdragAndDrop || App.dragAndDrop || App.CopyAndPaste || App.H2VCopyAndPaste)
                    {
                        this.Dispatcher.Invoke(DispatcherPriority.DataBind, (MethodInvoker)delegate ()
                           {
                               DnDProgress.Text = strings.String_DisplayString2;
                               DnDFile.Text = "";

                           });
                        System.Threading.Thread.Sleep(3000);
                    }

                }
            }
            catch (Exception e)
            {
                RPCViewerDnDLog.WriteLogFile("Exception getting Initial drive data " + e.Message);
            }
            
            // Marks which channel is busy so the matching keepalive pauses. With UDP enabled the
            // UDP channel carries the data; otherwise the websocket does.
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


            for (int item = H2VBackupList.Count - 1; item >= 0; item--)
            {
                bool ifoverwrite = true;
                bool bExistingItem = false;
                bool retry = false;
                bool bSkipRec = true;
                // A UDP switch requested since the last item (App.bSwitchToUdp) is consumed here,
                // moving the channel flags to UDP before the next request.
                if (App.bSwitchToUdp)
                {
                    App.bSwitchToUdp = false;
                    App.IsEnableUdpConnection = true;
                    App.IsUdpConnection = true;
                    App.IsUdpSocket1Free = false;
                    App.IsWebSocket1Free = true;
                    RPCViewerDnDLog.WriteLogFile("Switch to UDP starth2vbackup 1");
                }
                do
                {
                    try
                    {
                        if (!App.H2VStop)
                        {
                            if (!retry)
                            {

                                // Conflicts are prompted only on an item's first attempt; a resume
                                // goes straight to the 0x2B request.
                                ExistingItemDictionary.TryGetValue(H2VBackupList[item], out bExistingItem);
                                if (bExistingItem)
                                {
                                    if (!isRemAllChkdForOvrride_HTV && !isRemAllChkdForSkip_HTV)
                                    {
                                        try
                                        {
                                            System.Windows.Window ExistingFileWindow = null;
                                            // The prompt gets this window as its owner only
                                            // outside the four transfer modes; otherwise it has no
                                            // owner.
                                            if (!App.dragAndDrop && !App.CopyAndPaste && !App.H2VCopyAndPaste && !App.H2VdragAndDrop)
                                            {
                                                ExistingFileWindow = this;
                                            }
                                            // ShowMsgBoxWithRemAll returns false for skip and may
                                            // set one of the remember-all flags by reference. If
                                            // it throws, a plain ShowMsgBox asks instead.
                                            if (!RPCViewerDnDUtility.CommonClasses.CommonUtilityFunctions.ShowMsgBoxWithRemAll(ExistingFileWindow, strings.String_AlreadyFile + " [" + H2VBackupList[item] + "] "  + strings.String_Overrideit, ref isRemAllChkdForOvrride_HTV, ref isRemAllChkdForSkip_HTV, 3, "CalvaBex"))
                                            {
                                                ifoverwrite = false;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            if (!RPCViewerDnDUtility.CommonClasses.CommonUtilityFunctions.ShowMsgBox(null, strings.String_AlreadyFile + " [" + H2VBackupList[item] + "] "  + strings.String_Overrideit, 3, "CalvaBex"))
                                            {
                                                ifoverwrite = false;
                                            }
                                        }
                                    }
                                    // A remembered skip-all overrides any overwrite answer.
                                    if (isRemAllChkdForSkip_HTV)
                                    {
                                        ifoverwrite = false;
                                    }
                                }
                                if (ifoverwrite)
                                {
                                    // Per-file space check, used when the whole set did not fit.
                                    // If the drive has less free space than this file, a message
                                    // is shown and the process exits on the UI thread.
                                    if (!DriveFreeSpace)
                                    {
                                        if (App.TestingLogEnable)
                                        {
                                            RPCViewerDnDLog.WriteLogFile("DRIVE " + disk);
                                        }
                                        try
                                        {  
                                            long fileSize = 0;
                                            if (FileSizeArray.TryGetValue(H2VBackupList[item], out fileSize))
                                            {
                                                if (new DriveInfo(disk).AvailableFreeSpace < fileSize)
                                                {
                                                    try
                                                    {
                                                        this.Dispatcher.Invoke(DispatcherPriority.Normal, (MethodInvoker)delegate ()
                                                       {
                                                           System.Windows.Window ExistingFileWindow = null;
                                                           if(!App.dragAndDrop){
                                                              ExistingFileWindow = this;  
                                                           }
                                                           
                                                           if (!App.CopyAndPaste)
                                                           {
                                                               ExistingFileWindow = this;
                                                           }
                                                            RPCViewerDnDUtility.CommonClasses.CommonUtilityFunctions.ShowMsgBox(ExistingFileWindow, strings.String_FreeUpSpace, 1, "CalvaBex");
                                                           Environment.Exit(0);
                                                           System.Windows.Application.Current.Shutdown();
                                                           Close();
                                                       });
                                                        if (stopwatch.IsRunning)
                                                        {
                                                            stopwatch.Stop();
                                                        }
                                                    }
                                                    catch (Exception e)
                                                    {
                                                        RPCViewerDnDLog.WriteLogFile("Exception getting drive data " + e.Message);
                                                    }
                                                    return;
                                                }
                                            }

                                        }
                                        catch (Exception Ex)
                                        {
                                            RPCViewerDnDLog.WriteLogFile("Exception getting drive data " + Ex.Message);
                                        }
                                    }
                                    if (App.TestingLogEnable)
                                    {
                                        RPCViewerDnDLog.WriteLogFile("Starting Download for " + H2VBackupList[item].ToString());
                                    }
                                    if (!string.IsNullOrEmpty(H2VBackupList[item]))
                                    {
                                        // Start request: byte 0x2A, then the path's UTF-8 length
                                        // as 4 bytes, then the path bytes.
                                        Byte[] transferMode = new Byte[1];
                                        transferMode[0] = 0x2A;//start
                                        SocketCommunication.GetInstance.Send(transferMode, 1, true);

                                        Byte[] bSend = System.Text.Encoding.UTF8.GetBytes(H2VBackupList[item]);
                                        int len = bSend.Length;
                                        Byte[] size = BitConverter.GetBytes(len);
                                        SocketCommunication.GetInstance.Send(size, 4, true);
                                        SocketCommunication.GetInstance.Send(bSend, len, true);

                                    }
                                    else
                                    {
                                        RPCViewerDnDLog.WriteLogFile("H2VBackupList[item] [" + H2VBackupList[item]   + "]");
                                    }
                                }
                            }
                            else
                            {
                                // Resume after a UDP switch. The path is remembered for
                                // StartFTH2V, which finds the temp file and tells the host how
                                // many bytes it already has.
                                strH2VResumeFilePath = H2VBackupList[item];
                                RPCViewerDnDLog.WriteLogFile("Resuming Download for " + H2VBackupList[item].ToString());
                                Byte[] transferMode = new Byte[1];
                                transferMode[0] = 0x2B;//resume
                                SocketCommunication.GetInstance.Send(transferMode, 1, true);

                                Byte[] bSend = System.Text.Encoding.UTF8.GetBytes(H2VBackupList[item]);
                                int len = bSend.Length;
                                Byte[] size = BitConverter.GetBytes(len);
                                SocketCommunication.GetInstance.Send(size, 4, true);
                                SocketCommunication.GetInstance.Send(bSend, len, true);
                            }
                            // A declined overwrite sends nothing and reads nothing, so bSkipRec
                            // stays true and the item is skipped without involving the host.
                            if (ifoverwrite)
                            {
                                bSkipRec = ReceiveCommandFromHost(ref stopwatch, H2VBackupList[item]);
                            }
                            if (bSkipRec)
                            {

                                // Stop or abort flags set during the item end this do/while here,
                                // and the outer for loop below.
                                if (App.stopFT || App.abortFT || App.H2VStop)
                                {
                                    if (App.TestingLogEnable)
                                    {
                                        RPCViewerDnDLog.WriteLogFile("While loop break...");

                                    }
                                    break;
                                }

                                retry = false;
                            }
                            else
                            {
                                // ReceiveCommandFromHost returned false, which happens only when
                                // StartRestoreEngine stopped for a switch to UDP. The flags move
                                // to UDP, 0xAC is sent, and a 4-byte acknowledgement is awaited;
                                // retry then repeats this item with the resume request.
                                retry = true;
                                App.IsEnableUdpConnection = true;
                                App.IsUdpConnection = true;
                                App.IsUdpSocket1Free = false;
                                App.IsWebSocket1Free = true;
                                RPCViewerDnDLog.WriteLogFile("Switch to UDP starth2vbackup 2"); 
                                Byte[] bSend = new Byte[1];
                                bSend[0] = 0xAC;
                                SocketCommunication.GetInstance.Send(bSend, 1);

                                Byte[] temp = new Byte[4];
                                RPCViewerDnDLog.WriteLogFile("Waiting for ack from host (H2V) switch to udp");
                                SocketCommunication.GetInstance.Receive(ref temp, 4, -1);
                                RPCViewerDnDLog.WriteLogFile("Received for ack from host (H2V) switch to udp");
                            }
                        }
                        else
                        {
                            if (App.TestingLogEnable)
                            {
                                RPCViewerDnDLog.WriteLogFile("H2V Stop Break...");
                            }
                            break;
                        }
                    }

                    catch (UnauthorizedAccessException ex)
                    {
                        RPCViewerDnDLog.WriteLogFile("UnauthorizedAccessException in StartH2VBackup ------" + ex.Message);
                        try
                        {
                            if (webSock != null)
                            {
                                webSock.CloseConnection();
                            }
                        }
                        catch (Exception e)
                        {
                            ;
                        }
                        if (ex.Message.ToString().Contains("denied"))
                        {
                            MessageBox.Show(strings.String_Access_Denied, strings.String_Error_Copy, MessageBoxButton.OK, MessageBoxImage.Hand,
      MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);

                        }

                        this.Dispatcher.Invoke(DispatcherPriority.DataBind, (MethodInvoker)delegate ()
                        {
                            Application.Current.Shutdown();
                            Process.GetCurrentProcess().Kill();
                        });
                        
                    }

                    catch (SocketException ex)
                    {
                        RPCViewerDnDLog.WriteLogFile("Connection Error " + ex.ToString());
                    }
                    catch (ObjectDisposedException ex)
                    {
                        RPCViewerDnDLog.WriteLogFile("Connection Error " + ex.ToString());
                    }
                    catch (IOException ex)
                    {
                        RPCViewerDnDLog.WriteLogFile("Exception @ StartH2VBackup" + ex.Message.ToString());
                        MessageBox.Show(strings.String_Access_Denied, strings.String_Error_Copy, MessageBoxButton.OK, MessageBoxImage.Hand,
      MessageBoxResult.OK,MessageBoxOptions.DefaultDesktopOnly);
                        this.Dispatcher.Invoke(DispatcherPriority.DataBind, (MethodInvoker)delegate ()
                        {
                            Application.Current.Shutdown();
                            Process.GetCurrentProcess().Kill();
                        });
                    }

                    catch (Exception e)
                    {
                        RPCViewerDnDLog.WriteLogFile("Unknown exeption at h2v backup " + e.ToString());
                        retry = false;
                        if (App.H2VdragAndDrop || App.dragAndDrop || App.CopyAndPaste || App.H2VCopyAndPaste)
                        {
                            Environment.Exit(0);
                        }
                    }
                } while (retry);
                if (App.stopFT || App.abortFT || App.H2VStop)
                {
                    if (App.TestingLogEnable)
                    {
                        RPCViewerDnDLog.WriteLogFile("For Loop Break...");
                    }
                    break;
                }

            }
            // The data phase is over: the UDP keepalive may resume, while the websocket stays
            // marked busy for the closing exchange.
            App.IsUdpSocket1Free = true;
            App.IsWebSocket1Free = false;
            // On a normal end, 0x34 tells the host the list is done. Hosts whose dot-stripped
            // version exceeds 731 ("7.3.2" gives 732), or whose OS type is 7, then return a 4-byte
            // result where 0 means the host saw no failure. The progress dialog is marked complete
            // in either case.
            if (!App.stopFT && !App.abortFT && !App.H2VStop)
            {
                Byte[] end = new Byte[1];
                end[0] = 0x34;
                SocketCommunication.GetInstance.Send(end, 1, true);

                if (Convert.ToInt32(App.hostVersion.Replace(".", "").Trim()) > 731 || RPC_FT_H_OSTYPE == 7)
                {
                    Byte[] result = new byte[4];
                    RPCViewerDnDLog.WriteLogFile("Waiting for ack from host");
                    SocketCommunication.GetInstance.Receive(ref result, 4, -1, true);
                    int res = BitConverter.ToInt32(result, 0);
                    RPCViewerDnDLog.WriteLogFile("got ack from host : " + res);

                    RPCViewerDnDLog.WriteLogFile("Closing the Progress Bar");
                    if (pd != null)
                    {
                        pd.IsTransferCompleted = true;
                    }
                    if (res == 0)
                    {
                        // With result 0, the text shown depends on App.H2VPartialTransferFailure,
                        // which StartRestoreEngine sets when a local write failed.
                        if (!App.H2VPartialTransferFailure)
                        {
                            if (App.H2VdragAndDrop || App.dragAndDrop || App.CopyAndPaste || App.H2VCopyAndPaste)
                            {
                                this.Dispatcher.Invoke(DispatcherPriority.DataBind, (MethodInvoker)delegate ()
                                 {
                                     DnDProgress.Text = strings.String_DisplayString2;
                                     DnDFile.Text = "";
                                 });
                            }
                        }
                        else
                        {
                            if (App.H2VdragAndDrop || App.dragAndDrop || App.CopyAndPaste || App.H2VCopyAndPaste)
                            {
                                this.Dispatcher.Invoke(DispatcherPriority.DataBind, (MethodInvoker)delegate ()
                                {

                                    DnDCenterProgress.Text = strings.TextBlock_DnDCenterProgress_3;
                                    DnDProgress.Text = strings.TextBlock_DnDCenterProgress_3;
                                    DnDFile.Text = "";
                                });
                            }
                            RPCViewerDnDLog.WriteLogFile( " Viewer issue: One or more file(s) didn't transfer successfully");
                        }
                    }
                    else
                    {
                        RPCViewerDnDLog.WriteLogFile( "Host Issue: One or more file(s) didn't transfer successfully");
                    }

                }
            }
            else
            {
                // After a stop, hosts with the second control channel get the close signal from
                // Send47 instead of 0x34.
                if (VersionCheckFor_LAN2Conn())
                {
                    Send47();
                }
            }

            if (stopwatch.IsRunning)
            {
                stopwatch.Stop();
            }
        }

        /// <summary>
        /// Sends the 0x34 end byte and shuts down. A failed send shuts down at once on the UI
        /// thread.
        /// </summary>
        public void CloseCopyAndPaste()
        {
            Byte[] end = new Byte[1];
            end[0] = 0x34;
            try
            {
                SocketCommunication.GetInstance.Send(end, 1);
            }
            catch (Exception e)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Normal, (MethodInvoker)delegate ()
                {
                    Application.Current.Shutdown();
                    Process.GetCurrentProcess().Kill();
                });
            }

            this.Dispatcher.Invoke(DispatcherPriority.Normal, (MethodInvoker)delegate ()
            {
                Application.Current.Shutdown();
                Process.GetCurrentProcess().Kill();
            });
        }

        /// <summary>
        /// Reads one 4-byte command from the host for the current item and acts on it. 0x16
        /// receives the file, 0x22 asks the user and answers 0x1F or 0x20, 0x1A creates a folder,
        /// 0x24 continues a resumed file, and 0x2E logs a skip. 0x1D and 0x46 do nothing, and any
        /// other value sets App.abortFT. Returns false only when a receive stopped for a UDP
        /// switch, which the caller treats as a retry signal.
        /// </summary>
        bool ReceiveCommandFromHost(ref Stopwatch stopwatch, String cfilename)
        {
            bool bMsgResult, bRestoreSucceeded = true;
            int nResult = 0;
            if (App.TestingLogEnable)
            {
                RPCViewerDnDLog.WriteLogFile("Waiting for command");
            }
            Byte[] recdNResult = new byte[4];
            SocketCommunication.GetInstance.Receive(ref recdNResult, 4, 0, true);
            if (recdNResult != null)
                nResult = BitConverter.ToInt32(recdNResult, 0);
            if (App.TestingLogEnable)
            {
                RPCViewerDnDLog.WriteLogFile("Received command " + nResult);
            }
            switch (nResult)
            {
                case 0x16:
                    {
                        if (!stopwatch.IsRunning)
                        {
                            stopwatch.Start();
                        }
                        bRestoreSucceeded = RestoreFromHost(ref stopwatch, cfilename);
                        if (!bRestoreSucceeded)
                        {
                            return false;
                        }

                        break;
                    }
                // The answer goes back as a 4-byte int. A failed send is retried once, and a
                // second failure is rethrown to StartH2VBackup.
                case 0x22://ask if overwrite
                    {
                        bMsgResult = false;
                        // The prompt runs on the UI thread through Dispatcher.Invoke, which blocks
                        // this thread until the user answers.
                        this.Dispatcher.Invoke(DispatcherPriority.Normal, (MethodInvoker)delegate ()
                        {
                            System.Windows.Window ExistingFileWindow = null;
                            if (!App.dragAndDrop && !App.CopyAndPaste && !App.H2VCopyAndPaste)
                            {
                                ExistingFileWindow = this;
                            }
                            bMsgResult = RPCViewerDnDUtility.CommonClasses.CommonUtilityFunctions.ShowMsgBox(ExistingFileWindow, strings.Srting_bMsgResult, 4, "CalvaBex");
                        });
                        if (bMsgResult)
                        {
                            bool retry = false;
                            do
                            {
                                try
                                {
                                    SocketCommunication.GetInstance.Send(BitConverter.GetBytes(0x1F), 4, true);
                                    retry = false;
                                }
                                catch (Exception ex)
                                {
                                    if (retry)
                                    {
                                        throw;
                                    }
                                    retry = true;
                                }
                            } while (retry);
                            if (!stopwatch.IsRunning)
                            {
                                stopwatch.Start();
                            }
                            bRestoreSucceeded = RestoreFromHost(ref stopwatch, cfilename  );
                            if (!bRestoreSucceeded)
                            {
                                return false;
                            }
                        }
                        else
                        {
                            bool retry = false;
                            do
                            {
                                try
                                {
                                    SocketCommunication.GetInstance.Send(BitConverter.GetBytes(0x20), 4, true);
                                    retry = false;
                                }
                                catch (Exception ex)
                                {
                                    if (retry)
                                    {
                                        throw;
                                    }
                                    retry = true;
                                }
                            } while (retry);
                        }

                        break;
                    }
                case 0x1A:
                    {
                        // A failed folder creation aborts the whole transfer;
                        // CreateNewRemoteFolder has already answered the host by then.
                        if (!CreateNewRemoteFolder())
                        {
                            App.abortFT = true;
                        }
                        break;
                    }
                case 0x24:
                    {
                        if (!stopwatch.IsRunning)
                        {
                            stopwatch.Start();
                        }
                        bRestoreSucceeded = this.StartFTH2V(ref stopwatch);
                        if (!bRestoreSucceeded)
                        {
                            return false;
                        }
                        break;
                    }
                case 0x2E:
                    {
                        if (cfilename != string.Empty)
                        {
                            RPCViewerDnDLog.WriteLogFile(cfilename + " skipped.");
                        }
                        else
                        {
                            RPCViewerDnDLog.WriteLogFile("a file was skipped.");
                        }
                        break;
                    }
                case 0x1D:
                    {
                        break;
                    }
                case 0x46:
                    {
                        break;
                    }
                default:
                    {
                        App.abortFT = true;

                        RPCViewerDnDLog.WriteLogFile("Unknown Msg Received at ReceiveCommandFromHost: " + nResult);
                        break;
                    }
            }
            return bRestoreSucceeded;
        }

        /// <summary>
        /// Continues a file after a resume request. It reads the size (and a timestamp for Linux
        /// hosts) and maps strH2VResumeFilePath to a local path that must stay inside the
        /// destination. It then reports the temp file's current length as the resume offset and
        /// hands off to StartRestoreEngine.
        /// </summary>
        private bool StartFTH2V(ref Stopwatch stopwatch)
        {
            bool res = true;

            Byte[] fileSize = new Byte[8];
            SocketCommunication.GetInstance.Receive(ref fileSize, 8, 0, true);
            long FileLength = m_Size = BitConverter.ToInt64(fileSize, 0);
            // A size below 1 returns success without reading anything more.
            if (FileLength < 1)
            {
                if (App.TestingLogEnable)
                {
                    RPCViewerDnDLog.WriteLogFile("fileLen : " + FileLength);
                }
                return res;
            }
            string lmdFile = string.Empty;
            // Linux hosts also send a timestamp. It must be read to keep the stream in step,
            // though the value used afterwards is the one stored during enumeration.
            if (App.IsHostLinux)
            {
                Byte[] lmdFileArrLenArr = new Byte[4];
                SocketCommunication.GetInstance.Receive(ref lmdFileArrLenArr, 4, 0, true);
                int lmdFileArrLen = BitConverter.ToInt32(lmdFileArrLenArr, 0);
                Byte[] lmdFileArr = new Byte[lmdFileArrLen];
                SocketCommunication.GetInstance.Receive(ref lmdFileArr, lmdFileArrLen, 0, true);
                lmdFile = m_strLMD = System.Text.Encoding.UTF8.GetString(lmdFileArr, 0, lmdFileArrLen);
            }
            m_strLMD = string.Empty;
            H2VFileLMDArray.TryGetValue(strH2VResumeFilePath, out lmdFile);
            m_strLMD = lmdFile;
            // This mapping always strips RightSourcePath, whereas RestoreFromHost tries the
            // recorded parent folders first.
            string relativeParentPath = strH2VResumeFilePath.Substring(RPCConstants.RightSourcePath.Length);
            string leftPath = string.Empty;
            if (relativeParentPath.StartsWith("\\"))
            {
                relativeParentPath = relativeParentPath.TrimStart('\\');
            }
            if (RPCConstants.LeftSourcePath.EndsWith("\\"))
            {
                leftPath = RPCConstants.LeftSourcePath + relativeParentPath;
            }
            else
            {
                leftPath = RPCConstants.LeftSourcePath + "\\" + relativeParentPath;
            }
            // The path is checked before any directory is created, and again after character
            // stripping, since removing characters can change where it resolves.
            if (!IsWithinLeftSourcePath(leftPath))
            {
                throw new UnauthorizedAccessException("Access to the path '" + leftPath + "' is denied.");
            }
            FileInfo fi = new FileInfo(leftPath);

            if (!fi.Exists)
            {
                Directory.CreateDirectory(fi.Directory.FullName);
            }
            long FileLengthTemp = 0;
            string filePath = string.Empty;
            filePath = leftPath;
            // Characters invalid in Windows file names, control characters and forward slashes are
            // removed; backslashes and colons stay. Example: D:\Drop\a?b.txt becomes
            // D:\Drop\ab.txt.
            if (filePath.Contains('\a') || filePath.Contains('\b') || filePath.Contains('\f') || filePath.Contains('\n') || filePath.Contains('\r') || filePath.Contains('\t')
                        || filePath.Contains('\v') || filePath.Contains('\0') || filePath.Contains('/') || filePath.Contains('*') || filePath.Contains('?') || filePath.Contains('\"')
                        || filePath.Contains('<') || filePath.Contains('>') || filePath.Contains('|'))
            {
                filePath = filePath.Replace("\a", "")
                            .Replace("\b", "")
                            .Replace("\f", "")
                            .Replace("\n", "")
                            .Replace("\r", "")
                            .Replace("\t", "")
                            .Replace("\v", "")
                            .Replace("\0", "")
                            .Replace("*", "")
                            .Replace("?", "")
                            .Replace("\"", "")
                            .Replace("<", "")
                            .Replace(">", "")
                            .Replace("|", "").Replace("/", "");
            }
            leftPath = filePath;
            if (!IsWithinLeftSourcePath(leftPath))
            {
                throw new UnauthorizedAccessException("Access to the path '" + leftPath + "' is denied.");
            }
            // Data goes to leftPath + ".rpctemp" + App.multipleCount, for example
            // D:\Drop\a.txt.rpctemp2, so a partial file never replaces the target.
            string TempFilepath = leftPath + ".rpctemp" + App.multipleCount;
            // An existing temp file's length is the resume offset. If it cannot be read, a
            // randomly named temp file is used and the offset is 0.
            if (File.Exists(TempFilepath))
            {
                try
                {
                    FileInfo t = new FileInfo(TempFilepath);
                    FileLengthTemp = t.Length;
                }
                catch (Exception ex)
                {
                    RPCViewerDnDLog.WriteLogFile("Exception while deleting tempfile [" + ex.ToString() + "]");
                    TempFilepath = leftPath + "." + this.RandomString();
                    FileLengthTemp = 0;
                }
            }
            else
            {
                FileLengthTemp = 0;
            }
          
            byte[] temp = BitConverter.GetBytes(FileLengthTemp);
            // The 8-byte offset tells the host where to continue; 0 restarts the file.
            SocketCommunication.GetInstance.Send(temp, 8, true);

            stopwatch.Start();
            res = StartRestoreEngine(leftPath, FileLength, lmdFile, TempFilepath, ref stopwatch);
            if (!res)
            {
                return res;
            }
            stopwatch.Stop();
            // After a completed file, the log records are flushed if 2000 or more have built up.
            H2V2kStartFTLOgAPI();
            return res;
        }

        /// <summary>
        /// Receives one file's blocks into the temp file and, when done, renames it onto the target
        /// and restores its timestamp. Each block has a header length, an optional acknowledgement,
        /// a compressed length, and data that may also be encrypted. Returns false when stopped for
        /// a UDP switch, leaving the temp file for the resume. Exceptions add an ABORTED log record
        /// and are rethrown.
        /// </summary>
        private bool StartRestoreEngine(string filePath, long originalSize, string lmdFile, string TempFilepath, ref Stopwatch stopwatch)
        {
            if (App.TestingLogEnable)
            {
                RPCViewerDnDLog.WriteLogFile("StartRestoreEngine");
            }
            bool res = true;
            string oPath = filePath;
            bool filesent = false;
            int transfer_size = 0;
            // Counting starts from a count kept across a UDP switch, so the final SUCCESS check
            // covers the whole file. Example: 3000 bytes before the switch and 2000 after give
            // 5000 for a 5000-byte file.
            if (H2Vtransfer_size != 0)
            {
                transfer_size = H2Vtransfer_size;
            }
            int AccessDeniedcount = 0;
            FileStream outputFile = null;
           
            // Opens the temp file for appending, so a resumed file continues at its end. Up to
            // four attempts are made with no pause between them, and the fourth failure is
            // rethrown.
            while (true)
            {
                try
                {
                    AccessDeniedcount++;
                    outputFile = new FileStream(TempFilepath, FileMode.Append, FileAccess.Write);
                }
                catch (Exception e)
                {
                    RPCViewerDnDLog.WriteLogFile("@E StartRestoreEngine() OutPutFile : " + e.ToString());
                    if (AccessDeniedcount < 4)
                    {
                        continue;
                    }
                    else
                    {
                        throw e;
                    }
                }
                break;
            }
            try
            {
                // The acknowledgement rules are fixed per file from the host version. Big-chunk
                // hosts get one reply per block. Otherwise, hosts at or past the ack-fix version
                // get one reply per block or one per 25 blocks, and older hosts get none.
                int AcknowledgeCheck = VersionCheckForAckFix();
                bool bAckAfter25Chunk = VersionCheckForAckAfter25Chunk();             
                bool bBigChunkTransfer = VersionCheckForBigChunkTransfer();

                bool bUDPSwitchAckSent = false;
                int blockCount = 0;
                do
                {
                    if (App.H2VFTClose)
                        break;
                    Byte[] temp = new Byte[4];
                    SocketCommunication.GetInstance.Receive(ref temp, 4, 0, true);
                    int initialLen = BitConverter.ToInt32(temp, 0);
                    // A header below 1 ends the file. -5 is a host stop and sets the stop flags,
                    // -50 asks for the switch to UDP and returns false, and any other value is a
                    // normal end.
                    if (initialLen < 1)
                    {
                        if (App.TestingLogEnable)
                        {
                            RPCViewerDnDLog.WriteLogFile("Received initialLen < 1 :" + initialLen);
                        }
                        if (initialLen == -5)
                        {
                            App.stopFT = true;
                            App.H2VFTClose = true;
                            RPCViewerDnDLog.WriteLogFile("Stop/Abort DND-FT : Restore Engine");
                            break;
                        }
                        else if (initialLen == -50)
                        {
                            res = false;
                            RPCViewerDnDLog.WriteLogFile("H2V StartRestoreEngine Recieved -50 from Host to Switch to UDP so return");
                            return false;
                        }
                        else
                        {
                            break;
                        }
                    }
                    #region "Ackonowledge every chuck of file"
                    blockCount++;
                    if (bBigChunkTransfer)
                    {
                        if (App.TestingLogEnable)
                        {
                            RPCViewerDnDLog.WriteLogFile("H2V Data Received : " + blockCount);
                        }    
                        SendH2VChuckACK(blockCount, ref bUDPSwitchAckSent);
                    }
                    else
                    {
                        if (AcknowledgeCheck >= 0)
                        {
                            bool acknowledge = false;
                            if (bAckAfter25Chunk)
                            {
                                // In 25-block mode, blocks 25, 50, 75 and so on are acknowledged.
                                if (blockCount % 25 == 0)
                                {
                                    acknowledge = true;
                                    if (App.TestingLogEnable)
                                    {
                                        RPCViewerDnDLog.WriteLogFile("H2V StartRestoreEngine 25 Ack");
                                    }
                                }
                            }
                            else
                            {
                                acknowledge = true;
                            }
                            if (acknowledge)
                            {
                                // A pending switch is answered with byte 50 instead of the usual
                                // 68, and res is cleared. This block is still read and written,
                                // but the loop then ends and the method returns false.
                                if (SwichToUdpCheck())
                                {
                                    RPCViewerDnDLog.WriteLogFile("H2V StartRestoreEngine Switch TCP to UDP");
                                    res = false;
                                    Byte[] end = new Byte[1];
                                    end[0] = Convert.ToByte(50);
                                    SocketCommunication.GetInstance.Send(end, 1, true);
                                    RPCViewerDnDLog.WriteLogFile("H2V StartRestoreEngine 50 Ack Sent");
                                    
                                }
                                else
                                {
                                    Byte[] end = new Byte[1];
                                    end[0] = Convert.ToByte(68);
                                    SocketCommunication.GetInstance.Send(end, 1, true);
                                }
                               
                            }

                        }
                        

                    }
                    #endregion


                    Byte[] tempCompressedSize = new Byte[4];

                    SocketCommunication.GetInstance.Receive(ref tempCompressedSize, 4, 0, true);

                    int compressedDataLen = BitConverter.ToInt32(tempCompressedSize, 0);
                    // A compressed length of 0 means the block arrives uncompressed, with
                    // initialLen as its raw size.
                    if (compressedDataLen == 0)
                    {
                        filesent = true;
                    }
                    // There is no encryption layer on websocket types 2 and 4, or for Mac hosts at
                    // 7.7.16 or later. Otherwise an extra 4-byte encrypted length follows, and the
                    // data is decrypted before it is decompressed.
                    if (App.connType == 2 || App.connType == 4 || (App.ISHostMAC && VersionCheckForRemoveEncryption() >= 0))
                    {
                        if (!filesent)
                        {

                            byte[] compressedBytes = new byte[compressedDataLen];

                            SocketCommunication.GetInstance.Receive(ref compressedBytes, compressedDataLen, 0, true);
                            byte[] uncompressedBytes = compressTool.UncompressData(compressedBytes);
                            if (uncompressedBytes == null)
                            {
                                RPCViewerDnDLog.WriteLogFile("uncompressedBytes is null");
                            }
                            if (uncompressedBytes.Length != 0)
                            {
                                try
                                {

                                    outputFile.Write(uncompressedBytes, 0, uncompressedBytes.Length);

                                    // transfer_size counts bytes written after decompression, and
                                    // H2Vtransfer_size mirrors it for a resume.
                                    transfer_size += uncompressedBytes.Length;

                                    H2Vtransfer_size = transfer_size;
                                }
                                catch (Exception Ex)
                                {
                                    // A failed write is recorded in App.H2VPartialTransferFailure,
                                    // and the loop keeps reading so the stream stays in step with
                                    // the host.
                                    App.H2VPartialTransferFailure = true;
                                    RPCViewerDnDLog.WriteLogFile("Couldnot write the file at " + filePath + "\n e: " + Ex.Message.ToString());
                                }

                            }
                            // Buffers are zeroed after use.
                            Array.Clear(compressedBytes, 0, compressedBytes.Length);
                            Array.Clear(uncompressedBytes, 0, uncompressedBytes.Length);
                        }
                        else
                        {
                            byte[] origFile = new byte[initialLen];
                            SocketCommunication.GetInstance.Receive(ref origFile, initialLen, 0, true);
                            if (origFile.Length != 0)
                            {
                                try
                                {

                                    outputFile.Write(origFile, 0, origFile.Length);

                                    transfer_size += origFile.Length;

                                    H2Vtransfer_size = transfer_size;
                                }
                                catch (Exception Ex)
                                {
                                    App.H2VPartialTransferFailure = true;
                                    RPCViewerDnDLog.WriteLogFile("Couldnot write the file at " + filePath + "\n e: " + Ex.Message.ToString());
                                }
                            }
                            Array.Clear(origFile, 0, origFile.Length);
                        }
                    }
                    else
                    {
                        Byte[] tempEncryptedSize = new Byte[4];

                        SocketCommunication.GetInstance.Receive(ref tempEncryptedSize, 4, 0, true);

                        int encryptedDataLen = BitConverter.ToInt32(tempEncryptedSize, 0);
                        if (!filesent)
                        {
                            byte[] encryptedBytes = new byte[encryptedDataLen];
                            SocketCommunication.GetInstance.Receive(ref encryptedBytes, encryptedDataLen, 0, true);

                            byte[] compressedBytes = encryptTool.DecryptData(encryptedBytes);
                            byte[] uncompressedBytes = compressTool.UncompressData(compressedBytes);
                            if (uncompressedBytes.Length != 0)
                            {
                                try
                                {

                                    outputFile.Write(uncompressedBytes, 0, uncompressedBytes.Length);

                                    transfer_size += uncompressedBytes.Length;

                                    H2Vtransfer_size = transfer_size;
                                }
                                catch (Exception Ex)
                                {
                                    App.H2VPartialTransferFailure = true;
                                    RPCViewerDnDLog.WriteLogFile("Couldnot write the file at " + filePath + "\n e: " + Ex.Message.ToString());
                                }
                            }
                        }
                        else
                        {
                            byte[] encryptedBytes = new byte[encryptedDataLen];
                            SocketCommunication.GetInstance.Receive(ref encryptedBytes, encryptedDataLen, 0, true);
                            byte[] origFile = encryptTool.DecryptData(encryptedBytes);
                            if (origFile.Length != 0)
                            {
                                try
                                {

                                    outputFile.Write(origFile, 0, origFile.Length);

                                    transfer_size += origFile.Length;

                                    H2Vtransfer_size = transfer_size;
                                }
                                catch (Exception Ex)
                                {
                                    App.H2VPartialTransferFailure = true;
                                    RPCViewerDnDLog.WriteLogFile("Couldnot write the file at " + filePath + "\n e: " + Ex.Message.ToString());
                                }
                            }
                        }
                    }
                    // Progress advances by initialLen, the block's header length, rather than by
                    // the bytes written.
                    UpdateProgress(oPath, initialLen, originalSize, stopwatch.Elapsed, true);
                } while (res);
                if (!res)
                {
                    RPCViewerDnDLog.WriteLogFile("H2V StartRestoreEngine return for udp switch");
                    return false;
                }
            }
            catch (Exception e)
            {

                // On any exception, the temp file is flushed and closed, an ABORTED record is
                // added to App.JsonArray, and H2Vtransfer_size is reset. The exception is then
                // rethrown.
                if (outputFile != null)
                {
                    outputFile.Flush(true);
                    outputFile.Close();
                    outputFile = null;
                    FileDetails fdet = new FileDetails();
                    fdet.file_name = filePath.Substring(filePath.LastIndexOf('\\') + 1);
                    fdet.file_size = SizeConvertor((originalSize.ToString()));
                    fdet.transferred_size = SizeConvertor((transfer_size.ToString()));
                    fdet.transfer_type = "DOWNLOAD";
                    fdet.viewer_type = "1";
                    fdet.host_name = App.decodedhostdesc;
                    fdet.machine_id = App.MACID;
                    fdet.transfer_status = "ABORTED";
                    H2Vtransfer_size = 0;
                    fdet.host_ip = App.HostPublicIP;
                    fdet.viewer_name = App.ViewerHostDec;
                    // Connection types 1 and 3 report the local IP; all other types report the
                    // public IP.
                    if (App.connType == 1 || App.connType == 3)
                    {
                        fdet.viewer_ip = App.ViewerLocalIP;
                    }
                    else
                    {
                        fdet.viewer_ip = App.ViewerPublicIP;
                    }
                    String json_data = JsonConvert.SerializeObject(fdet);
                    // Identical records are not added twice.
                    if (!App.JsonArray.Contains(json_data))
                    {
                        App.JsonArray.Add(json_data);
                    }
                }
                RPCViewerDnDLog.WriteLogFile("Exception in RestoreitemForDragAndDrop [" + filePath + "][ " + e.Message.ToString() + "]");
               throw e;
            }
            finally
            {
                // On a normal end, the record says SUCCESS only when the counted bytes equal the
                // host's size, and ABORTED otherwise. After a UDP switch the file is only disposed
                // and no record is made.
                if (res)
                {
                    if (outputFile != null)
                    {
                        outputFile.Dispose();
                        outputFile.Close();
                        outputFile = null;
                        FileDetails fdet = new FileDetails();
                        fdet.file_name = filePath.Substring(filePath.LastIndexOf('\\') + 1);
                        fdet.file_size = SizeConvertor((originalSize.ToString()));
                        fdet.transferred_size = SizeConvertor((transfer_size.ToString()));
                        fdet.transfer_type = "DOWNLOAD";
                        fdet.viewer_type = "1";
                        fdet.host_name = App.decodedhostdesc;
                        fdet.machine_id = App.MACID;
                        H2Vtransfer_size = 0;
                        fdet.host_ip = App.HostPublicIP;
                        fdet.viewer_name = App.ViewerHostDec;
                        if (originalSize == transfer_size)
                        {
                            fdet.transfer_status = "SUCCESS";
                        }
                        else
                        {
                            fdet.transfer_status = "ABORTED";
                        }
                        if (App.connType == 1 || App.connType == 3)
                        {
                            fdet.viewer_ip = App.ViewerLocalIP;
                        }
                        else
                        {
                            fdet.viewer_ip = App.ViewerPublicIP;
                        }
                        String json_data = JsonConvert.SerializeObject(fdet);
                        if (!App.JsonArray.Contains(json_data))
                        {
                            App.JsonArray.Add(json_data);
                        }
                    }
                }
                else
                {
                    if (outputFile != null)
                    {
                        outputFile.Dispose();
                        outputFile = null;
                    }
                }
            }
            if (App.TestingLogEnable)
            {
                RPCViewerDnDLog.WriteLogFile("[ StartRestoreEngine() Finally Executed ]");
            }
            if (!res)
            {
                RPCViewerDnDLog.WriteLogFile("StartRestoreEngine Return");
                return false;
            }
            // Unless a stop or close arrived, the temp file replaces the target. An existing
            // target gets normal attributes and is deleted first. If that fails, the data is saved
            // beside it with an "RPC" prefix, so D:\Drop\a.txt becomes D:\Drop\RPCa.txt.
            if (!App.stopFT && !App.H2VFTClose)
            {
                if (File.Exists(filePath))
                {
                    try
                    {
                        RPCViewerDnDLog.WriteLogFile("Overwriting Existing file at " + filePath);
                        new FileInfo(filePath) { Attributes = FileAttributes.Normal };
                        File.Delete(filePath);
                        // Directory.Move also moves files, and it fails when the destination
                        // exists, so the target has to be deleted first.
                        Directory.Move(TempFilepath, filePath);
                    }
                    catch (Exception e)
                    {
                        RPCViewerDnDLog.WriteLogFile("File deletion failed [" + filePath + "]" + e.ToString());
                        int LastSlash = filePath.LastIndexOf(@"\");
                        string filename = filePath.Substring(LastSlash + 1);
                        string filePathReplace = filePath.Substring(0, LastSlash) + @"\RPC" + filename;
                        RPCViewerDnDLog.WriteLogFile("NewFilePath [" + filePathReplace + "]");
                        Directory.Move(TempFilepath, filePathReplace);
                    }
                }
                else
                {
                    Directory.Move(TempFilepath, filePath);
                }
                try
                {
                    try
                    {
                        // Same timestamp parse as for empty files, with the same culture-dependent
                        // fallback. If both fail, the error is only logged.
                        String[] DateAndTime = lmdFile.Split('/');
                        String[] YearAndTime = DateAndTime[2].Split((char[])null);
                        String[] TimeInformation = YearAndTime[1].Split(':');
                        DateTime modifiedDate = new DateTime(Convert.ToInt32(YearAndTime[0]), Convert.ToInt32(DateAndTime[0]), Convert.ToInt32(DateAndTime[1]),
                                                         Convert.ToInt32(TimeInformation[0]), Convert.ToInt32(TimeInformation[1]), Convert.ToInt32(TimeInformation[2]));
                        File.SetLastWriteTime(filePath, modifiedDate);
                    }
                    catch(Exception e)
                {
                        File.SetLastWriteTime(filePath, Convert.ToDateTime(lmdFile));
                    }
                }
                catch (Exception e)
                {
                    RPCViewerDnDLog.WriteLogFile("last write for " + filePath + " couldnot be updated updated. Exception: " + e.Message);
                }
            }
            else
            {
                // After a stop, the partial temp file is deleted.
                try
                {
                    if (File.Exists(TempFilepath))
                    {
                        new FileInfo(TempFilepath) { Attributes = FileAttributes.Normal };
                        File.Delete(TempFilepath);
                        RPCViewerDnDLog.WriteLogFile("Temp File deleted successfully H2V");
                    }
                }
                catch (Exception e)
                {
                    RPCViewerDnDLog.WriteLogFile("Couldn't delete " + TempFilepath + ". Exception: " + e.Message);
                }
            }
            try
            {
               
                String desktop_Path = System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                int length = desktop_Path.Length;
                if (App.TestingLogEnable)
                {
                    RPCViewerDnDLog.WriteLogFile("Desktop path 2 file: " + desktop_Path + "file path : " + filePath);
                }
                // A file saved directly on the desktop, with no further backslash after the
                // desktop folder, is passed to DesktopFolderMove.MoveDEsktopFolder by its name
                // without extension.
                if ((filePath.Contains(desktop_Path)) && (filePath.Length > length) && (filePath.IndexOf(@"\", length + 1) == -1))
                {
                    string name = Path.GetFileNameWithoutExtension(filePath);
                    RPCViewerDnDLog.WriteLogFile("Name : " + name);
                    DesktopFolderMove.MoveDEsktopFolder(name, desktop_Path);
                }
            }
            catch (Exception Ex)
            {
                RPCViewerDnDLog.WriteLogFile(" Exception while checking move is required on not : " + Ex.ToString());
            }
            return res;
        }

        /// <summary>
        /// Formats a byte count given as text for log records. "0" gives "0 KB", "500" gives "500
        /// bytes", and "1536" gives "1.5 KB". The KB band ends at 1023, so 1048000 bytes (1023.4
        /// KB) falls into the MB band and shows as "1.00 MB". null returns an empty string, and
        /// text that is not a number throws from Convert.ToDecimal.
        /// </summary>
        public static string SizeConvertor(string value)
        {
            string str = string.Empty;
            if (value != null || !string.IsNullOrEmpty(value))
            {
                decimal v = Convert.ToDecimal(value);
                if (v == 0)
                {
                    str = "0 KB";
                    return str;
                }
                else if (v < 1024)
                {
                    str = Math.Round(v, 2) + " bytes";
                    return str;
                }
                else if (v / 1024 < 1023)
                {
                    str = Math.Round(v / 1024, 2) + " KB";
                    return str;
                }
                else if (v / 1048576 < 1023)
                {
                    str = Math.Round(v / 1024 / 1024, 2) + " MB";
                    return str;
                }
                else
                    str = Math.Round(v / 1073741824, 2) + " GB";
            }
            return str;
        }
        #region LOGAPI

        /// <summary>
        /// Posts a batch of transfer log records, read from the JSON file whose path is passed in,
        /// to the file transfer log endpoint as a DOWNLOAD batch. The session ID, tokens and
        /// product version come from RPCSettings.ini, and GetProxyCredentials supplies the proxy
        /// credentials. The file is deleted once a response arrives, and the response or error
        /// status is only logged. Nothing happens for one product name.
        /// </summary>
        public void H2VStartFTLOgAPI(object obj)
        {
            RPCViewerDnDLog.WriteLogFile("[ Start of DOWNLOAD FTLOgAPI ]");
            if (App.strProductname != "Helpdesk")
            {
                String fileName = obj.ToString();
                RPCViewerDnDLog.WriteLogFile("Json Filename - [" + fileName + "]");
                IniFile inihdesksession = new IniFile("RPCSettings.ini");
                string session_id = inihdesksession.Read("FTSessionID", App.hostMacID);
                string username = inihdesksession.Read("Username", "DesktopIconClick");
                string viewer_pt = inihdesksession.Read(username, "AT");
                string Viewer_AT = inihdesksession.Read("ViewerAT", "AT");
                string ver_num = inihdesksession.Read("ProductVersion", "General Settings");
                // Identifiers travel URL-encoded in the query string, while the records themselves
                // go in the JSON body.
                String str = HttpUtility.UrlEncode("session_id") + "=" + HttpUtility.UrlEncode(session_id) +
                "&" +
            HttpUtility.UrlEncode("token") + "=" + HttpUtility.UrlEncode(Viewer_AT) +
                "&" +
HttpUtility.UrlEncode("token_owner") + "=" + HttpUtility.UrlEncode(OwnerTopicID) +
                "&" +
            HttpUtility.UrlEncode("viewer_pt") + "=" + HttpUtility.UrlEncode(viewer_pt) +
                "&" +
            HttpUtility.UrlEncode("transfer_type") + "=" + HttpUtility.UrlEncode("DOWNLOAD") + "&" +
            HttpUtility.UrlEncode("Trasnfer_status") + "=" + HttpUtility.UrlEncode("SUCCESS");
                try
                {
                    System.Net.HttpWebRequest httpWReq = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("https://web1.example/rpcnew/api/v2/filetransfer/logs?" + str);
                    // A 12 second timeout; a timeout surfaces as a WebException that is handled
                    // below.
                    httpWReq.Timeout = 12000;
                    httpWReq.Method = "POST";
                    IWebProxy webProxy_req = httpWReq.Proxy;
                    string ProxyName = string.Empty;
                    string ProxyPwd = string.Empty;
                    GetProxyCredentials(ref ProxyName, ref ProxyPwd);
                    webProxy_req.Credentials = new NetworkCredential(ProxyName, ProxyPwd);
                    httpWReq.Proxy = webProxy_req;
                    string json_data = System.IO.File.ReadAllText(fileName);
                    byte[] bytesipdata = System.Text.Encoding.UTF8.GetBytes(json_data);
                    httpWReq.ContentType = "application/json";
                    httpWReq.ContentLength = bytesipdata.Length;
                    httpWReq.UserAgent = "CalvaBex Windows:" + ver_num;
                    System.IO.Stream postData = httpWReq.GetRequestStream();
                    postData.Write(bytesipdata, 0, bytesipdata.Length);
                    postData.Close();
                    System.Net.HttpWebResponse hresponse = (System.Net.HttpWebResponse)httpWReq.GetResponse();
                    if (null == hresponse || hresponse.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        if(hresponse != null)
                            RPCViewerDnDLog.WriteLogFile("NO INTERNET: UploadFTLog - " + hresponse.StatusCode);
                        else
                            RPCViewerDnDLog.WriteLogFile("NO INTERNET: UploadFTLog : response null");
                    }
                    // Once a response object is obtained, the file is deleted regardless of its
                    // status code.
                    try
                    {
                        System.IO.File.Delete(fileName);
                    }
                    catch (Exception e)
                    {
                        RPCViewerDnDLog.WriteLogFile("Exception while deleting json file [" + e.ToString() + "]");
                    }
                    string stsResponse = new System.IO.StreamReader(hresponse.GetResponseStream()).ReadToEnd();
                    hresponse.Close();
                    RPCViewerDnDLog.WriteLogFile("UploadFTLog - authResult - [" + stsResponse + "]");
                    JavaScriptSerializer jsSerializerAuth = new JavaScriptSerializer();
                    jsSerializerAuth.MaxJsonLength = Int32.MaxValue;
                    System.Collections.ICollection authResultCollection = jsSerializerAuth.DeserializeObject(stsResponse) as System.Collections.ICollection;
                    object dataObjUploadFTlog = new object();
                    string strFileName = string.Empty;
                    string strFileType = string.Empty;
                    string resCode = string.Empty;
                    // The body is parsed as a dictionary, and a "code" of 200 leads to reading the
                    // total, failure and success counts from "message".
                    if (((Dictionary<string, object>)authResultCollection).TryGetValue("code", out dataObjUploadFTlog))
                        resCode = dataObjUploadFTlog.ToString();
                    if (resCode == "200")
                    {
                        if (((Dictionary<string, object>)authResultCollection).TryGetValue("message", out dataObjUploadFTlog))
                        {
                            string result = dataObjUploadFTlog.ToString();
                            object uploadcount = new object();
                            string TotalCount = string.Empty;
                            string Successfull = string.Empty;
                            string Failure = string.Empty;
                            if ((dataObjUploadFTlog as Dictionary<string, object>).TryGetValue("total", out uploadcount))
                                TotalCount = uploadcount.ToString();
                            if ((dataObjUploadFTlog as Dictionary<string, object>).TryGetValue("failures", out uploadcount))
                                Failure = uploadcount.ToString();
                            if ((dataObjUploadFTlog as Dictionary<string, object>).TryGetValue("successfull", out uploadcount))
                                Successfull = uploadcount.ToString();
                        }
                    }
                    else
                    {
                        RPCViewerDnDLog.WriteLogFile("Start time api given wrong result");
                    }
                    RPCViewerDnDLog.WriteLogFile("[ End of DOWNLOAD FTLOgAPI ]");
                }
                catch (WebException wex)
                {
                    if (wex.Status == WebExceptionStatus.Timeout)
                    {
                        RPCViewerDnDLog.WriteLogFile("UploadFTLog - WebRequest timeout[" + wex.ToString() + "]");
                    }
                    try
                    {
                        using (Stream stream = wex.Response.GetResponseStream())
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            String webStatus = string.Empty;
                            String webErrMsg = string.Empty;
                            try
                            {
                                String responseText = reader.ReadToEnd();
                                if (!string.IsNullOrEmpty(responseText))
                                {
                                    JavaScriptSerializer jsSerializerWebExc = new JavaScriptSerializer();
                                    jsSerializerWebExc.MaxJsonLength = Int32.MaxValue;
                                    System.Collections.ICollection respCollection = jsSerializerWebExc.DeserializeObject(responseText) as System.Collections.ICollection;
                                    object dataObj = new object();
                                    if (((Dictionary<string, object>)respCollection).TryGetValue("status", out dataObj))
                                    {
                                        webStatus = dataObj.ToString();                                        
                                        WebApiJson info = jsSerializerWebExc.Deserialize<WebApiJson>(responseText);
                                        webErrMsg = info.errors.FirstOrDefault()?.description;
                                    }
                                }
                            }
                            catch (Exception errEx)
                            {
                                RPCViewerDnDLog.WriteLogFile(" UploadFTLog - WebException [ " + errEx);                                
                            }

                            switch (webStatus)
                            {
                                case "FORBIDDEN":
                                    RPCViewerDnDLog.WriteLogFile(" UploadFTLog - FORBIDDEN [ " + webErrMsg);
                                    break;
                                case "UNAUTHORIZED":
                                    if (webErrMsg == "Canceled User")
                                    {
                                        RPCViewerDnDLog.WriteLogFile(" UploadFTLog - UNAUTHORIZED [ " + webErrMsg);
                                    }
                                    else if (webErrMsg == "Invalid username or password")
                                    {
                                        RPCViewerDnDLog.WriteLogFile("UploadFTLog - UNAUTHORIZED [ " + webErrMsg);
                                    }
                                    else
                                    {
                                        RPCViewerDnDLog.WriteLogFile("UploadFTLog - UNAUTHORIZED " + webErrMsg);
                                    }
                                    break;
                                case "INTERNAL_SERVER_ERROR":
                                    RPCViewerDnDLog.WriteLogFile("UploadFTLog - INTERNAL_SERVER_ERROR [" + webErrMsg + "]");
                                    break;
                                case "BAD_REQUEST":
                                    RPCViewerDnDLog.WriteLogFile("BAD_REQUEST [" + webErrMsg + "]");
                                    break;
                                default:
                                    RPCViewerDnDLog.WriteLogFile("Error occured error type [" + webErrMsg + "]");
                                    break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        RPCViewerDnDLog.WriteLogFile("Exception @ UploadFTLog Inner :  Exception [" + ex + "]");
                    }
                }
                catch (Exception ex)
                {
                    RPCViewerDnDLog.WriteLogFile("Exception @ UploadFTLog Outer :  Exception [" + ex + "]");
                }
            }
        }

        /// <summary>
        /// Same post as H2VStartFTLOgAPI but labelled UPLOAD. Exceptions other than WebException
        /// are caught by the inner filter, leaving WebException to the outer handler that reads the
        /// error body.
        /// </summary>
        public void V2HStartFTLOgAPI(object obj)
        {
            if (App.TestingLogEnable)
            {
                RPCViewerDnDLog.WriteLogFile("[ Start of UPLOAD FTLOgAPI ]");
            }
            if (App.strProductname != "Helpdesk")
            {
                String fileName = obj.ToString();
                if (App.TestingLogEnable)
                {
                    RPCViewerDnDLog.WriteLogFile("Json Filename - [" + fileName + "]");
                }
                IniFile inihdesksession = new IniFile("RPCSettings.ini");
                string session_id = inihdesksession.Read("FTSessionID", App.hostMacID);
                string username = inihdesksession.Read("Username", "DesktopIconClick");
                string viewer_pt = inihdesksession.Read(username, "AT");
                string Viewer_AT = inihdesksession.Read("ViewerAT", "AT");
                string ver_num = inihdesksession.Read("ProductVersion", "General Settings");
                String str = HttpUtility.UrlEncode("session_id") + "=" + HttpUtility.UrlEncode(session_id) +
                "&" +
            HttpUtility.UrlEncode("token") + "=" + HttpUtility.UrlEncode(Viewer_AT) +
                "&" +
HttpUtility.UrlEncode("token_owner") + "=" + HttpUtility.UrlEncode(OwnerTopicID) +
                "&" +
            HttpUtility.UrlEncode("viewer_pt") + "=" + HttpUtility.UrlEncode(viewer_pt) +
                "&" +
            HttpUtility.UrlEncode("transfer_type") + "=" + HttpUtility.UrlEncode("UPLOAD") + "&" +
            HttpUtility.UrlEncode("Trasnfer_status") + "=" + HttpUtility.UrlEncode("SUCCESS");
                try
                {
                    try
                    {
                        System.Net.HttpWebRequest httpWReq = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("https://web1.example/rpcnew/api/v2/filetransfer/logs?" + str);
                        httpWReq.Timeout = 12000;
                        httpWReq.Method = "POST";
                        IWebProxy webProxy_req = httpWReq.Proxy;
                        string ProxyName = string.Empty;
                        string ProxyPwd = string.Empty;
                        GetProxyCredentials(ref ProxyName, ref ProxyPwd);
                        webProxy_req.Credentials = new NetworkCredential(ProxyName, ProxyPwd);
                        httpWReq.Proxy = webProxy_req;
                        string json_data = System.IO.File.ReadAllText(fileName);
                        byte[] bytesipdata = System.Text.Encoding.UTF8.GetBytes(json_data);
                        httpWReq.ContentType = "application/json";
                        httpWReq.ContentLength = bytesipdata.Length;
                        httpWReq.UserAgent = "CalvaBex Windows:" + ver_num;
                        System.IO.Stream postData = httpWReq.GetRequestStream();
                        postData.Write(bytesipdata, 0, bytesipdata.Length);
                        postData.Close();
                        System.Net.HttpWebResponse hresponse = (System.Net.HttpWebResponse)httpWReq.GetResponse();
                        if (null == hresponse || hresponse.StatusCode != System.Net.HttpStatusCode.OK)
                        {
                            if (hresponse != null)
                                RPCViewerDnDLog.WriteLogFile("NO INTERNET: UploadFTLog - " + hresponse.StatusCode);
                            else
                                RPCViewerDnDLog.WriteLogFile("NO INTERNET: UploadFTLog : response null");
                        }
                        try
                        {
                            System.IO.File.Delete(fileName);
                        }
                        catch (Exception e)
                        {
                            RPCViewerDnDLog.WriteLogFile("Exception while deleting json file [" + e.ToString() + "]");
                        }
                        string stsResponse = new System.IO.StreamReader(hresponse.GetResponseStream()).ReadToEnd();
                        hresponse.Close();
                        RPCViewerDnDLog.WriteLogFile("UploadFTLog - authResult - [" + stsResponse + "]");
                        JavaScriptSerializer jsSerializerAuth = new JavaScriptSerializer();
                        jsSerializerAuth.MaxJsonLength = Int32.MaxValue;
                        System.Collections.ICollection authResultCollection = jsSerializerAuth.DeserializeObject(stsResponse) as System.Collections.ICollection;
                        object dataObjUploadFTlog = new object();
                        string strFileName = string.Empty;
                        string strFileType = string.Empty;
                        string resCode = string.Empty;
                        if (((Dictionary<string, object>)authResultCollection).TryGetValue("code", out dataObjUploadFTlog))
                            resCode = dataObjUploadFTlog.ToString();
                        if (resCode == "200")
                        {
                            if (((Dictionary<string, object>)authResultCollection).TryGetValue("message", out dataObjUploadFTlog))
                            {
                                string result = dataObjUploadFTlog.ToString();
                                object uploadcount = new object();
                                string TotalCount = string.Empty;
                                string Successfull = string.Empty;
                                string Failure = string.Empty;
                                if ((dataObjUploadFTlog as Dictionary<string, object>).TryGetValue("total", out uploadcount))
                                    TotalCount = uploadcount.ToString();
                                if ((dataObjUploadFTlog as Dictionary<string, object>).TryGetValue("failures", out uploadcount))
                                    Failure = uploadcount.ToString();
                                if ((dataObjUploadFTlog as Dictionary<string, object>).TryGetValue("successfull", out uploadcount))
                                    Successfull = uploadcount.ToString();
                            }
                        }
                        else
                        {
                            RPCViewerDnDLog.WriteLogFile("Start time api given wrong result");
                        }
                        RPCViewerDnDLog.WriteLogFile("[ End of UPLOAD FTLOgAPI ]");
                    }
                    catch (Exception e) when (!(e is WebException))
                    {
                        RPCViewerDnDLog.WriteLogFile("Posting Error :- [" + e.ToString() + "]");
                    }
                }
                catch (WebException wex)
                {
                    if (wex.Status == WebExceptionStatus.Timeout)
                    {
                        RPCViewerDnDLog.WriteLogFile("UploadFTLog - WebRequest timeout[" + wex.ToString() + "]");
                    }
                    try
                    {
                        using (Stream stream = wex.Response.GetResponseStream())
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            String webStatus = string.Empty;
                            String webErrMsg = string.Empty;
                            try
                            {
                                String responseText = reader.ReadToEnd();
                                if (!string.IsNullOrEmpty(responseText))
                                {
                                    JavaScriptSerializer jsSerializerWebExc = new JavaScriptSerializer();
                                    jsSerializerWebExc.MaxJsonLength = Int32.MaxValue;
                                    System.Collections.ICollection respCollection = jsSerializerWebExc.DeserializeObject(responseText) as System.Collections.ICollection;
                                    object dataObj = new object();
                                    if (((Dictionary<string, object>)respCollection).TryGetValue("status", out dataObj))
                                    {
                                        webStatus = dataObj.ToString();
                                        WebApiJson info = jsSerializerWebExc.Deserialize<WebApiJson>(responseText);
                                        webErrMsg = info.errors.FirstOrDefault()?.description;
                                    }
                                }
                            }
                            catch (Exception errEx)
                            {
                                RPCViewerDnDLog.WriteLogFile(" UploadFTLog - WebException [ " + errEx);
                            }

                            switch (webStatus)
                            {
                                case "FORBIDDEN":
                                    RPCViewerDnDLog.WriteLogFile(" UploadFTLog - FORBIDDEN [ " + webErrMsg);
                                    break;
                                case "UNAUTHORIZED":
                                    if (webErrMsg == "Canceled User")
                                    {
                                        RPCViewerDnDLog.WriteLogFile(" UploadFTLog - UNAUTHORIZED [ " + webErrMsg);
                                    }
                                    else if (webErrMsg == "Invalid username or password")
                                    {
                                        RPCViewerDnDLog.WriteLogFile("UploadFTLog - UNAUTHORIZED [ " + webErrMsg);
                                    }
                                    else
                                    {
                                        RPCViewerDnDLog.WriteLogFile("UploadFTLog - UNAUTHORIZED " + webErrMsg);
                                    }
                                    break;
                                case "INTERNAL_SERVER_ERROR":
                                    RPCViewerDnDLog.WriteLogFile("UploadFTLog - INTERNAL_SERVER_ERROR [" + webErrMsg + "]");
                                    break;
                                case "BAD_REQUEST":
                                    RPCViewerDnDLog.WriteLogFile("BAD_REQUEST [" + webErrMsg + "]");
                                    break;
                                default:
                                    RPCViewerDnDLog.WriteLogFile("Error occured error type [" + webErrMsg + "]");
                                    break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        RPCViewerDnDLog.WriteLogFile("Exception @ UploadFTLog Inner :  Exception [" + ex + "]");
                    }
                }
                catch (Exception ex)
                {
                    RPCViewerDnDLog.WriteLogFile("Exception @ UploadFTLog Outer :  Exception [" + ex + "]");
                }
            }
        }

        /// <summary>
        /// Flushes App.JsonArray during a download once it holds 2000 or more records. The records
        /// go to a temp JSON file, a thread posts it, the list is cleared, and the thread is
        /// registered so it can be joined at close.
        /// </summary>
        public void H2V2kStartFTLOgAPI()
        {
            if (VersionCheckFor_WEBAPI())
            {
                if (App.JsonArray.Count >= 2000)
                {
                    RPCViewerDnDLog.WriteLogFile("2000 Files Logs Uploading to WEB API");
                    H2VAPILOgCount++;
                    var List_Json = new List<string>(App.JsonArray);
                    var JSon_Data = "[";
                    foreach (String JArray_STR in List_Json)
                    {
                        JSon_Data = JSon_Data + JArray_STR + ",";
                    }
                    JSon_Data = JSon_Data.TrimEnd(',') + "]";
                    IniFile inipath = new IniFile("Path.INI");
                    string TempPath = inipath.Read("path", "Path");
                    string v2hjson = RPCConstants.RandomString(4) + "_ft.json";
                    string hdeskZipPath = TempPath + v2hjson;
                    System.IO.File.WriteAllText(hdeskZipPath, JSon_Data);
                    string fileName = "LOgAPI" + H2VAPILOgCount;
                    Thread thrd = new Thread(new ParameterizedThreadStart(H2VStartFTLOgAPI));
                    thrd.SetApartmentState(ApartmentState.STA);
                    thrd.Start(hdeskZipPath);
                    App.JsonArray.Clear();
                    // The key uses the incremented H2VAPILOgCount, so each flush gets a new key.
                    StartFTLOgAPIDict.Add(fileName, thrd);
                }
            }
        }
        /// <summary>
        /// Upload counterpart of the 2000-record flush, using the UPLOAD post and V2HAPILOgCount.
        /// </summary>
        public void V2H2KStartFTLOgAPI()
        {
            if (VersionCheckFor_WEBAPI())
            {
                if (App.JsonArray.Count >= 2000)
                {
                    if (App.TestingLogEnable)
                    {
                        RPCViewerDnDLog.WriteLogFile("V2H2KStartFTLOgAPI() for 2000 Files");
                    }
                    var List_Json = new List<string>(App.JsonArray);
                    V2HAPILOgCount++;
                    if (App.TestingLogEnable)
                    {
                        RPCViewerDnDLog.WriteLogFile("API LOG Thread Count " + V2HAPILOgCount);
                    }
                    var JSon_Data = "[";
                    foreach (String JArray_STR in List_Json)
                    {
                        JSon_Data = JSon_Data + JArray_STR + ",";
                    }
                    JSon_Data = JSon_Data.TrimEnd(',') + "]";
                    IniFile inipath = new IniFile("Path.INI");
                    string TempPath = inipath.Read("path", "Path");
                    string v2hjson = RPCConstants.RandomString(4) + "_ft.json";
                    string hdeskZipPath = TempPath + v2hjson;
                    System.IO.File.WriteAllText(hdeskZipPath, JSon_Data);
                    string fileName = "LOgAPI" + V2HAPILOgCount;
                    Thread thrd = new Thread(new ParameterizedThreadStart(V2HStartFTLOgAPI));
                    thrd.SetApartmentState(ApartmentState.STA);
                    thrd.Start(hdeskZipPath);
                    App.JsonArray.Clear();
                    StartFTLOgAPIDict.Add(fileName, thrd);
                }
            }
        }

        /// <summary>
        /// Fills the proxy user name and password only for proxytype 1 or 2. Otherwise the caller's
        /// values stay unchanged; both call sites pass empty strings.
        /// </summary>
        public void GetProxyCredentials(ref string Proxy_Uname, ref string Proxy_password)
        {
            IniFile ini_RPCSett = new IniFile("RPCSettings.ini");
            string proxyType = ini_RPCSett.Read("proxytype", "Proxy Settings");
            if (proxyType == "1" || proxyType == "2")
            {
                Proxy_Uname = ini_RPCSett.Read("username", "Proxy Settings");
                Proxy_password = ini_RPCSett.Read("password", "Proxy Settings");
            }
        }
        #endregion

        /// <summary>
        /// Handles the host's create-folder command by reading a 4-byte length and a path, mapping
        /// it under LeftSourcePath and creating the folder. It answers 0x1B on success. It answers
        /// 0x1C when the path falls outside the destination or creation throws, and then also sets
        /// App.abortFT.
        /// </summary>
        private bool CreateNewRemoteFolder()
        {
            int strLength = 0;
            byte[] itembuffer = new Byte[1024];
            Byte[] temp = new Byte[4];
            SocketCommunication.GetInstance.Receive(ref temp, 4, 0, true);
            strLength = BitConverter.ToInt32(temp, 0);
            SocketCommunication.GetInstance.Receive(ref itembuffer, strLength, 0, true);
            string item = System.Text.Encoding.UTF8.GetString(itembuffer, 0, strLength);
            item = WindowsPath(item);
            string relativeParentPath = item.Substring(RPCConstants.RightSourcePath.Length);
            string leftPath = string.Empty;
            if (relativeParentPath.StartsWith("\\"))
            {
                relativeParentPath = relativeParentPath.TrimStart('\\');
            }
            if (RPCConstants.LeftSourcePath.EndsWith("\\"))
            {
                leftPath = RPCConstants.LeftSourcePath + relativeParentPath;
            }
            else
            {
                leftPath = RPCConstants.LeftSourcePath + "\\" + relativeParentPath;
            }
            bool isException = false;
            try
            {
                if (!IsWithinLeftSourcePath(leftPath))
                {
                    isException = true;
                }
                else if (!Directory.Exists(leftPath))
                {
                    Directory.CreateDirectory(leftPath);
                }
            }
            catch (Exception e)
            {
                isException = true;
            }
            if (isException == false)
            {
                Byte[] result = BitConverter.GetBytes(0x1B);
                SocketCommunication.GetInstance.Send(result, 4, true);
                //Create successfull
                return true;
            }
            else
            {
                Byte[] result = BitConverter.GetBytes(0x1C);
                SocketCommunication.GetInstance.Send(result, 4, true);
                App.abortFT = true;
                return false;
            }
        }

        /// <summary>
        /// Compares a Mac host's version with 7.7.16, giving negative below, 0 equal and positive
        /// above. Non-Mac hosts get -1, so the caller's "&gt;= 0" test fails for them.
        /// </summary>
        public static int VersionCheckForRemoveEncryption()
        {
            if (App.ISHostMAC)
            {
                Version v = new Version(App.hostVersion);
                Version verisonso = new Version("7.7.16");
                return v.CompareTo(verisonso);
            }
            return -1;
        }
        /// <summary>
        /// Six random letters in lower case. Each pass maps NextDouble in [0, 1) to a code from 65
        /// to 90, 'A' to 'Z', and the result is lowered. It serves as a fallback temp-file suffix;
        /// if anything throws, "rpctemp1" is returned.
        /// </summary>
        private string RandomString()
        {
            try
            {
                StringBuilder builder = new StringBuilder();
                Random random = new Random();
                char ch;
                for (int i = 1; i < 7; i++)
                {
                    ch = Convert.ToChar(Convert.ToInt32(Math.Floor(26 * random.NextDouble() + 65)));
                    builder.Append(ch);
                }
                return builder.ToString().ToLower();
            }
            catch (Exception ex)
            {
                RPCViewerDnDLog.WriteLogFile("Exception while creating random string [" + ex.ToString() + "]");
                return "rpctemp1";
            }
        }
        /// <summary>
        /// Receives a file after command 0x16. It maps the host path to a local path, makes sure
        /// the folder exists, starts a fresh temp file, reads the size and optional timestamp, and
        /// passes the rest to StartRestoreEngine. Folders return before any size is read. Zero-size
        /// files add an ABORTED log record and return true.
        /// </summary>
        private bool RestoreFromHost(ref Stopwatch stopwatch, String tempFilePath)
        {
            bool res = true;
            if (App.TestingLogEnable)
            {
                RPCViewerDnDLog.WriteLogFile("H2V: Source filepath: " + tempFilePath);
            }
            string oPath = tempFilePath;
            //Retrieve path and filename
            string leftPath = string.Empty;
            if (App.TestingLogEnable)
            {
                RPCViewerDnDLog.WriteLogFile("H2V: RestoreFromHost : Source len: " + RPCConstants.RightSourcePath.Length);
            }
            if (App.TestingLogEnable)
            {
                RPCViewerDnDLog.WriteLogFile("H2V: RestoreFromHost : Source  " + RPCConstants.RightSourcePath);
            }
            string relativeParentPath = string.Empty;
            if (App.H2VdragAndDrop || App.H2VCopyAndPaste)
            {
                if (RemoteItemsParentPathList.Count > 0)
                {
                    foreach (String itemParentPath in RemoteItemsParentPathList)
                    {
                        if (tempFilePath.Contains(itemParentPath))
                        {
                            relativeParentPath = tempFilePath.Substring(itemParentPath.Length);
                            if (App.TestingLogEnable)
                            {
                                RPCViewerDnDLog.WriteLogFile("H2V: RestoreFromHost : Item Parent Path  " + itemParentPath.ToString());
                            }
                            break;
                        }
                    }
                }
                else
                {
                    relativeParentPath = tempFilePath.Substring(RPCConstants.RightSourcePath.Length);
                }
            }
            else
            {
                relativeParentPath = tempFilePath.Substring(RPCConstants.RightSourcePath.Length);
            }
            // Leading colons are removed from the relative path, then a leading backslash.
            relativeParentPath = relativeParentPath.TrimStart(':');
            if (relativeParentPath.StartsWith("\\"))
            {
                relativeParentPath = relativeParentPath.TrimStart('\\');
            }
            try
            {
                if (App.H2VdragAndDrop || App.H2VCopyAndPaste)
                {
                    // For downloads with an empty destination, the logged-in user's desktop is
                    // built from the registry ProfileList Default value, so C:\Users\Default
                    // becomes C:\Users\ + user + \Desktop. It is stored in
                    // RPCConstants.LeftSourcePath, so later items use it too.
                    if (string.IsNullOrEmpty(RPCConstants.LeftSourcePath.Trim()))
                    {
                        string allUserDesktop = string.Empty;
                        string loggedInUserName = Machine.getInstance().getUsername();
                        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList"))
                        {
                            allUserDesktop = key.GetValue("Default").ToString();
                        }
                        String userDesktop = RPCConstants.LeftSourcePath = allUserDesktop.Substring(0, allUserDesktop.LastIndexOf('\\')) + "\\" + loggedInUserName + "\\Desktop";
                        RPCViewerDnDLog.WriteLogFile("H2V: RestoreFromHost : Construct Source filepath: " + userDesktop);
                    }
                }
            }
            catch(Exception e)
            {
                RPCViewerDnDLog.WriteLogFile("H2V: RestoreFromHost : Exception while getting LoggedinUserDesktop [" + e.ToString() + "]");
            }
            if (string.IsNullOrEmpty(RPCConstants.LeftSourcePath.ToString()))
            {
                RPCViewerDnDLog.WriteLogFile("H2V: RestoreFromHost : Source filepath: " + RPCConstants.LeftSourcePath);
            }
            
            if (RPCConstants.LeftSourcePath.EndsWith("\\"))
            {
                leftPath = RPCConstants.LeftSourcePath + relativeParentPath;
            }
            else
            {
                leftPath = RPCConstants.LeftSourcePath + "\\" + relativeParentPath;
            }
            // The same containment check as in enumeration; a path outside the destination throws
            // UnauthorizedAccessException, which StartH2VBackup turns into shutdown.
            if (!IsWithinLeftSourcePath(leftPath))
            {
                throw new UnauthorizedAccessException("Access to the path '" + leftPath + "' is denied.");
            }
            try
            {
                FileInfo fi = new FileInfo(leftPath);
                if (!fi.Exists)
                {
                    String desktop_Path = System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                    int length = desktop_Path.Length;
                    if (App.TestingLogEnable)
                    {
                        RPCViewerDnDLog.WriteLogFile("desktop_Path 3: " + desktop_Path);
                    }
                    // Same desktop handling as in enumeration, except that only the file's own
                    // folder is created.
                    if ((leftPath.Contains(desktop_Path)) && (leftPath.Length > length))
                    {
                        int index = leftPath.IndexOf(@"\", length + 1);
                        if (App.TestingLogEnable)
                        {
                            RPCViewerDnDLog.WriteLogFile(" index : " + index);
                        }
                        if (index != -1 && !Directory.Exists(leftPath.Substring(0, index + 1)))
                        {
                            RPCViewerDnDLog.WriteLogFile("Calling -MoveDEsktopFolder" + leftPath);
                            Directory.CreateDirectory(fi.Directory.FullName);
                            string name = leftPath.Substring(length + 1, (index - (length + 1)));
                            RPCViewerDnDLog.WriteLogFile("Name : " + name);
                            DesktopFolderMove.MoveDEsktopFolder(name, desktop_Path);
                        }
                        else
                        {
                            Directory.CreateDirectory(fi.Directory.FullName);
                        }
                    }
                    else
                    {
                        Directory.CreateDirectory(fi.Directory.FullName);
                    }
                }
            }
            catch (Exception e)
            {
                RPCViewerDnDLog.WriteLogFile("Couldnot create foldder for : " + leftPath + "\n e: " + e.Message.ToString());
            }
            if (leftPath.EndsWith("\\"))
            {
                return res;
            }
            string filePath = string.Empty;
            filePath = leftPath;
            if (filePath.Contains('\a') || filePath.Contains('\b') || filePath.Contains('\f') || filePath.Contains('\n') || filePath.Contains('\r') || filePath.Contains('\t')
                      || filePath.Contains('\v') || filePath.Contains('\0') || filePath.Contains('/') || filePath.Contains('*') || filePath.Contains('?') || filePath.Contains('\"')
                      || filePath.Contains('<') || filePath.Contains('>') || filePath.Contains('|'))
            {
                filePath = filePath.Replace("\a", "")
                            .Replace("\b", "")
                            .Replace("\f", "")
                            .Replace("\n", "")
                            .Replace("\r", "")
                            .Replace("\t", "")
                            .Replace("\v", "")
                            .Replace("\0", "")
                            .Replace("*", "")
                            .Replace("?", "")
                            .Replace("\"", "")
                            .Replace("<", "")
                            .Replace(">", "")
                            .Replace("|", "").Replace("/","");
            }
            leftPath = filePath;
            if (!IsWithinLeftSourcePath(leftPath))
            {
                throw new UnauthorizedAccessException("Access to the path '" + leftPath + "' is denied.");
            }
            if (App.TestingLogEnable)
            {
                RPCViewerDnDLog.WriteLogFile("final path: " + leftPath);
            }
            string TempFilepath = leftPath + ".rpctemp" + App.multipleCount;
            // A stale temp file is deleted so the download restarts from the beginning; only
            // StartFTH2V continues from an existing one. If deletion fails, a randomly named temp
            // file is used instead.
            if (File.Exists(TempFilepath))
            {
                try
                {
                    new FileInfo(TempFilepath) { Attributes = FileAttributes.Normal };
                    File.Delete(TempFilepath);
                    RPCViewerDnDLog.WriteLogFile("Temp File deleted successfully H2V");
                }
                catch (Exception e)
                {
                    RPCViewerDnDLog.WriteLogFile("Couldnot delete " + leftPath + "[" + e.ToString() + "]");
                    TempFilepath = leftPath + "." + this.RandomString();
                }
            }
            if (App.TestingLogEnable)
            {
                RPCViewerDnDLog.WriteLogFile("RFH Starting Download for " + leftPath);
            }
            //Retrieve file as stream

            Byte[] fileSize = new Byte[8];
            SocketCommunication.GetInstance.Receive(ref fileSize, 8, 0, true);
            long FileLength = m_Size = BitConverter.ToInt64(fileSize, 0);
            // A size below 1 adds an ABORTED record with zero sizes (when the log API is
            // available) and returns true without receiving any data.
            if (FileLength < 1)
            {
                if (App.TestingLogEnable)
                {
                    RPCViewerDnDLog.WriteLogFile("fileLen < 1");
                }
                if (VersionCheckFor_WEBAPI())
                {
                    FileDetails fdet = new FileDetails();
                    fdet.file_name = filePath.Substring(filePath.LastIndexOf('\\') + 1);
                    fdet.file_size = SizeConvertor(("0"));
                    fdet.transferred_size = SizeConvertor(("0"));
                    fdet.transfer_type = "DOWNLOAD";
                    fdet.viewer_type = "1";
                    fdet.host_name = App.decodedhostdesc;
                    fdet.machine_id = App.MACID;
                    fdet.transfer_status = "ABORTED";
                    fdet.host_ip = App.HostPublicIP;
                    fdet.viewer_name = App.ViewerHostDec;
                    if (App.connType == 1 || App.connType == 3)
                    {
                        fdet.viewer_ip = App.ViewerLocalIP;
                    }
                    else
                    {
                        fdet.viewer_ip = App.ViewerPublicIP;
                    }
                    String json_data = JsonConvert.SerializeObject(fdet);
                    if (!App.JsonArray.Contains(json_data))
                    {
                        App.JsonArray.Add(json_data);
                    }
                }
                return res;
            }
            if (App.TestingLogEnable)
            {
                RPCViewerDnDLog.WriteLogFile("RFH Starting Download for fileLen " + FileLength);
            }
            string lmdFile = string.Empty;
            // Linux hosts send a timestamp that must be read; the value used is the one stored
            // during enumeration under this host path.
            if (App.IsHostLinux)
            {
                Byte[] lmdFileArrLenArr = new Byte[4];
                SocketCommunication.GetInstance.Receive(ref lmdFileArrLenArr, 4, 0, true);
                int lmdFileArrLen = BitConverter.ToInt32(lmdFileArrLenArr, 0);
                Byte[] lmdFileArr = new Byte[lmdFileArrLen];
                SocketCommunication.GetInstance.Receive(ref lmdFileArr, lmdFileArrLen, 0, true);
                lmdFile = m_strLMD = System.Text.Encoding.UTF8.GetString(lmdFileArr, 0, lmdFileArrLen);
            }
            m_strLMD = string.Empty;
            H2VFileLMDArray.TryGetValue(oPath, out lmdFile);
            m_strLMD = lmdFile;
            // The 2000-record flush is checked before the engine runs.
            H2V2kStartFTLOgAPI();
            return StartRestoreEngine(leftPath, FileLength, lmdFile, TempFilepath, ref stopwatch);

        }

        /// <summary>
        /// Download thread body. It marks the websocket busy, resets the log-thread list, and runs
        /// the setup exchange. If setup succeeded and no stop or abort is set, it runs the per-item
        /// download, flushes the remaining log records and calls OnClose, which exits the process.
        /// If setup fails, the flags are released and the thread ends.
        /// </summary>
        void H2VRestoreThread(object obj)
        {
            App.IsWebSocket1Free = false;
            App.IsUdpSocket1Free = true;
            StartFTLOgAPIDict = new Dictionary<String, Thread>();
            if (App.IsEnableUdpConnection)//"File Copy-Paste/Drag n drop via UDP"
            {
                App.IsUdpConnection = true;
            }
            try
            {
                H2VBackupList.Clear();

                if (InitiateBackupFromHost(m_InputList) && !App.abortFT && !App.H2VStop)
                {
                    this.StartH2VBackup();
                    if (VersionCheckFor_WEBAPI())
                    {
                        if (App.JsonArray.Count > 0)
                        {
                            RPCViewerDnDLog.WriteLogFile("Uploading files Logs To Web API");
                            H2VAPILOgCount++;
                            var List_Json = new List<string>(App.JsonArray);
                            var JSon_Data = "[";
                            foreach (String JArray_STR in List_Json)
                            {
                                JSon_Data = JSon_Data + JArray_STR + ",";
                            }
                            JSon_Data = JSon_Data.TrimEnd(',') + "]";
                            IniFile inipath = new IniFile("Path.INI");
                            string tmpPath = inipath.Read("path", "Path");
                            string v2hjson = RPCConstants.RandomString(4) + "_ft.json";
                            string hdeskZipPath = tmpPath + v2hjson;
                            System.IO.File.WriteAllText(hdeskZipPath, JSon_Data);
                            string fileName = "LOgAPI" + H2VAPILOgCount;
                            Thread thrd = new Thread(new ParameterizedThreadStart(H2VStartFTLOgAPI));
                            thrd.SetApartmentState(ApartmentState.STA);
                            thrd.Start(hdeskZipPath);
                            App.JsonArray.Clear();
                            StartFTLOgAPIDict.Add(fileName, thrd);
                        }
                        
                    }
                    RPCViewerDnDLog.WriteLogFile("H2V File transfer completed");
                    OnClose();
                }
                HostToViewer = false;
            }
            catch (Exception e)
            {
                RPCViewerDnDLog.WriteLogFile("FT exception " + e.ToString());
            }
            App.IsWebSocket1Free = true;
            App.IsUdpSocket1Free = true;
        }
        #endregion

        #region Chunk Acknowledgement
        /// <summary>
        /// Sliding-window control for uploads. AckCounter counts blocks sent but not yet
        /// acknowledged, and AdvancePacketCount is how many may be outstanding, from 1 to 10. When
        /// the window is full, half of it, rounded up, is read as one-byte acks and timed. A fast
        /// round trip widens the window by 1, and a slow one narrows it and reads more acks at
        /// once.
        /// </summary>
        public void WaitForV2HChuckACK(int blockCount, ref int AdvancePacketCount, ref int AckCounter, ref Stopwatch TransferStopwatch, ref int ReceiveblockCount)
        {
            if (App.TestingLogEnable)
            {
                RPCViewerDnDLog.WriteLogFile("V2H Wait for Ack Timer Start : " + blockCount + ", AdvancePacketCount : " + AdvancePacketCount + ", AckCounter : " + AckCounter + ", ReceiveblockCount : " + ReceiveblockCount);
            }
            if (AckCounter >= AdvancePacketCount)
            {
                TransferStopwatch.Reset();
                TransferStopwatch.Start();
                int ackToRead = (AdvancePacketCount + 1) / 2;
                for (int ackIndex = 1; ackIndex <= ackToRead; ackIndex++)
                {
                    if (App.TestingLogEnable)
                    {
                        RPCViewerDnDLog.WriteLogFile("V2H Wait for Ack : " + ackIndex + ", AdvancePacketCount : " + AdvancePacketCount + ", AckCounter : " + AckCounter + ", ReceiveblockCount : " + ReceiveblockCount);
                    }
                    Byte[] ack = new Byte[1];
                    SocketCommunication.GetInstance.Receive(ref ack, 1, 60000, true);
                    AckCounter = AckCounter - 1;
                    ReceiveblockCount = ReceiveblockCount + 1;
                    if (App.TestingLogEnable)
                    {
                        RPCViewerDnDLog.WriteLogFile("V2H Ack Received : " + ackIndex + ", AdvancePacketCount : " + AdvancePacketCount + ", AckCounter : " + AckCounter + " -> " + ack[0]);
                    }
                }
                TransferStopwatch.Stop();
                double rtt = TransferStopwatch.Elapsed.TotalMilliseconds;
                if (App.TestingLogEnable)
                {
                    RPCViewerDnDLog.WriteLogFile("V2H Ack Received Timer End : " + blockCount + ", rtt : " + rtt + ", AdvancePacketCount : " + AdvancePacketCount + ", AckCounter : " + AckCounter);
                }
                // The limit is 1000 ms, or 500 ms when 2 or more acks are still outstanding after
                // the read.
                int rttLimit = 1000;
                if (AckCounter >= 2)
                {
                    rttLimit = 500;
                }
                if (rtt < rttLimit)
                {
                    if (AdvancePacketCount < 10)
                    {
                        AdvancePacketCount = AdvancePacketCount + 1;
                        if (App.TestingLogEnable)
                        {
                            RPCViewerDnDLog.WriteLogFile("V2H Increase AdvancePacketCount : " + AdvancePacketCount);
                        }
                    }
                }
                else if (AdvancePacketCount > 1)
                {
                    // The window shrinks by one step per full 100 ms over the limit, plus one,
                    // with a floor of 1. Example: window 6 with 6 outstanding reads 3 acks,
                    // leaving 3, so the limit is 500. An 820 ms read gives (820 - 500) / 100 + 1 =
                    // 4 and a window of 2. The recursive call then finds 3 ≥ 2 outstanding and
                    // reads (2 + 1) / 2 = 1 more ack.
                    int decreaseBy = (int)(rtt - rttLimit) / 100 + 1;
                    if (App.TestingLogEnable)
                    {
                        RPCViewerDnDLog.WriteLogFile("V2H Decrease AdvancePacketCount delay : " + decreaseBy);
                    }
                    if (AdvancePacketCount - decreaseBy > 1)
                    {
                        AdvancePacketCount = AdvancePacketCount - decreaseBy;
                    }
                    else
                    {
                        AdvancePacketCount = 1;
                    }
                    if (App.TestingLogEnable)
                    {
                        RPCViewerDnDLog.WriteLogFile("V2H Decrease AdvancePacketCount : " + AdvancePacketCount);
                    }
                    WaitForV2HChuckACK(blockCount, ref AdvancePacketCount, ref AckCounter, ref TransferStopwatch, ref ReceiveblockCount);
                }
            }
            else if (App.TestingLogEnable)
            {
                RPCViewerDnDLog.WriteLogFile("V2H Skip ACK Read");
            }
        }

        /// <summary>
        /// Drains every outstanding ack at the end of a file, counting AckCounter down to 0 and
        /// ReceiveblockCount up by the same amount.
        /// </summary>
        public void WaitForV2HChuckEndACK(int blockCount, ref int AckCounter, ref int ReceiveblockCount)
        {
            for (int ackIndex = AckCounter; ackIndex >= 1; ackIndex--)
            {
                if (App.TestingLogEnable)
                {
                    RPCViewerDnDLog.WriteLogFile("V2H Wait for Ack End : " + blockCount + ", AckCounter : " + AckCounter + ", : " + ackIndex + ", ReceiveblockCount : " + ReceiveblockCount);
                }
                Byte[] ack = new Byte[1];
                SocketCommunication.GetInstance.Receive(ref ack, 1, 60000, true);
                AckCounter = AckCounter - 1;
                ReceiveblockCount = ReceiveblockCount + 1;
                if (App.TestingLogEnable)
                {
                    RPCViewerDnDLog.WriteLogFile("V2H Ack End Received : " + blockCount + ", : " + ackIndex + " -> " + ack[0]);
                }
            }
        }

        /// <summary>
        /// Per-block reply in big-chunk mode: byte 68 normally, or byte 50 the first time a UDP
        /// switch is pending. Unlike the small-chunk path, res is not cleared, so
        /// StartRestoreEngine keeps receiving until the host sends a header below 1, such as -50.
        /// </summary>
        private void SendH2VChuckACK(int blockCount, ref bool bUDPSwitchAckSent)
        {
            if (!bUDPSwitchAckSent && SwichToUdpCheck())
            {
                RPCViewerDnDLog.WriteLogFile("H2V Switch TCP to UDP : " + blockCount);
                Byte[] switchAck = new Byte[1];
                switchAck[0] = Convert.ToByte(50);
                SocketCommunication.GetInstance.Send(switchAck, 1, true);
                bUDPSwitchAckSent = true;
                RPCViewerDnDLog.WriteLogFile("H2V 50 Ack Sent : " + blockCount);
                return;
            }
            Byte[] ack = new Byte[1];
            ack[0] = Convert.ToByte(68);
            SocketCommunication.GetInstance.Send(ack, 1, true);
            if (App.TestingLogEnable)
            {
                RPCViewerDnDLog.WriteLogFile("H2V Ack Sent : " + blockCount);
            }
        }

        /// <summary>
        /// Block buffer size: 614400 bytes (600 KB) for big-chunk hosts, otherwise 51200 bytes (50
        /// KB).
        /// </summary>
        public int GetBufferSize()
        {
            if (VersionCheckForBigChunkTransfer())
            {
                return 614400;
            }
            return 51200;
        }

        /// <summary>
        /// Big-chunk mode needs host OS type "1" and a host feature version of 6 or more from the
        /// handshake.
        /// </summary>
        public bool VersionCheckForBigChunkTransfer()
        {
            if (App.host_OSType == "1" && RPCConstants.m_iFTHostVersion >= 6)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// With big-chunk hosts, UDP counts as fast only if it connected in 1 to 1399 ms. Without
        /// big-chunk mode, it always counts as fast.
        /// </summary>
        private bool GetResponseTimeAndIsUDPFast(int UDPConnectionTime)
        {
            if (VersionCheckForBigChunkTransfer())
            {
                if (UDPConnectionTime > 0 && UDPConnectionTime < 1400)
                {
                    return true;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Measures a UDP round trip. It sends 0xAE, a 4-byte length and 102400 random bytes, waits
        /// for a one-byte reply, and returns the elapsed milliseconds, or -1 on any error.
        /// </summary>
        private int GetResponseTimeForUDP()
        {
            try
            {
                int dataSize = 102400;
                byte[] randomData = new byte[dataSize];
                using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
                {
                    rng.GetBytes(randomData);
                }
                Stopwatch rttWatch = new Stopwatch();
                rttWatch.Start();
                byte[] protocol = new byte[1];
                protocol[0] = 0xAE;
                udpsocket.SendData(protocol, 1);
                if (App.TestingLogEnable)
                {
                    RPCViewerDnDLog.WriteLogFile("UDP RTT Sent 174");
                }
                byte[] dataLength = BitConverter.GetBytes(randomData.Length);
                udpsocket.SendData(dataLength, 4);
                udpsocket.SendData(randomData, randomData.Length);
                byte[] reply = new byte[1];
                udpsocket.RecieveDataAsBinary(ref reply, 1, 0);
                if (App.TestingLogEnable)
                {
                    RPCViewerDnDLog.WriteLogFile("UDP RTT Received : " + reply[0]);
                }
                rttWatch.Stop();
                int rtt = (int)rttWatch.Elapsed.TotalMilliseconds;
                RPCViewerDnDLog.WriteLogFile("URTT : " + rtt);
                return rtt;
            }
            catch (Exception e)
            {
                RPCViewerDnDLog.WriteLogFile("E @ GetResponseTimeForUDP : " + e.ToString());
            }
            return -1;
        }
        #endregion

        #region Common functions
        /// <summary>
        /// Turns a host path into a local-style path, and Windows hosts (type 1) pass through
        /// unchanged. For other hosts, a path with '/' first loses any backslashes and colons; then
        /// '/' becomes '\' and leading backslashes are removed. Type 7 stops there; otherwise a
        /// colon follows the first segment, so /C/Users/a.txt becomes C:\Users\a.txt and a lone "D"
        /// becomes D:\. A bare "\" is returned as is.
        /// </summary>
        public string WindowsPath(String filepath)
        {
            if (RPC_FT_H_OSTYPE == 1)
            {
                return filepath;
            }
            else
            {
                if (filepath.Contains('/'))
                {
                    filepath = filepath.Replace(@"\", "").Replace(":", "");
                }
                filepath = filepath.Replace('/', '\\');
                if (filepath != @"\")
                {
                    filepath = filepath.TrimStart('\\');
                    if (RPC_FT_H_OSTYPE == 7)
                    {
                        return filepath;
                    }
                    if (!filepath.Contains(':'))
                    {
                        int count = filepath.IndexOf('\\');
                        if (count != -1)
                        {
                            filepath = filepath.Insert(count, ":");
                        }
                        else if (filepath.Length == 1)
                        {
                            filepath = filepath.Insert(1, ":");
                            filepath = filepath.Insert(2, "\\");
                        }
                    }
                }
                return filepath;
            }
        }
        /// <summary>
        /// Containment test used before writing. Both the destination and the candidate are made
        /// absolute with Path.GetFullPath, which resolves "..", and the candidate must equal the
        /// destination or start with it plus a backslash. With destination D:\Drop,
        /// D:\Drop\..\Win\x becomes D:\Win\x and fails, D:\Dropbox\x fails, and D:\Drop passes. An
        /// empty destination means the current drive's root, and any exception gives false.
        /// </summary>
        private bool IsWithinLeftSourcePath(string path)
        {
            try
            {
                string root = string.IsNullOrEmpty(RPCConstants.LeftSourcePath) ? "\\" : RPCConstants.LeftSourcePath;
                string basePath = Path.GetFullPath(root).TrimEnd('\\') + "\\";
                string fullPath = Path.GetFullPath(path);
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(fullPath.TrimEnd('\\') + "\\", basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion
        #region Parameter Exchanging
        /// <summary>
        /// First handshake step: sends 0xDF and protocol version 1, then reads a 4-byte answer. An
        /// answer of 0 is a mismatch: App.AuthFailed is set, the failure text is shown, a 10 second
        /// timer is set to call OnClose, and false is returned. An answer of 2 marks the host as
        /// Mac, and any other value passes.
        /// </summary>
        bool AuthenticationForViewerLaunch()
        {
            bool res = true;
            byte[] protocol = new byte[1];
            protocol[0] = 0xDF;
            SocketCommunication.GetInstance.Send(protocol, 1);

            int versionofProtocol = 1;
            SocketCommunication.GetInstance.Send(BitConverter.GetBytes(versionofProtocol), 4);
            RPCViewerDnDLog.WriteLogFile("FT-Initiator : Protocol Sent [" + versionofProtocol + "]");
            byte[] serverVersion = new byte[4];
            SocketCommunication.GetInstance.Receive(ref serverVersion, 4);
            int res1 = BitConverter.ToInt32(serverVersion, 0);

            RPCViewerDnDLog.WriteLogFile("FT-Initiator : Protocol Received [" + res1 + "]");

            if (res1 == 0)
            {
                App.AuthFailed = true;
                RPCViewerDnDLog.WriteLogFile("Protocol Mismatch");
                this.Dispatcher.Invoke(DispatcherPriority.DataBind, (MethodInvoker)delegate ()
                {
                    DnDCenterProgress.Text = strings.TextBlock_DnDCenterProgress_2;
                    DnDProgress.Text = string.Empty;
                    DnDFile.Text = string.Empty;
                });
                // Bound to the window's dispatcher: this runs on a connection thread, whose own
                // dispatcher never runs.
                System.Windows.Threading.DispatcherTimer dispatcherTimer = new System.Windows.Threading.DispatcherTimer(DispatcherPriority.Normal, this.Dispatcher);
                dispatcherTimer.Interval = TimeSpan.FromSeconds(10);
                dispatcherTimer.Tick += new EventHandler(timer_Tick);
                dispatcherTimer.Start();
                res = false;
                return res;
            }
            else if (res1 == 2)
            {
                App.ISHostMAC = true;
                RPCViewerDnDLog.WriteLogFile("MAC Host");
            }
            RPCViewerDnDLog.WriteLogFile("FT-Initiator : Protocol Matched");
            return res;
        }

        /// <summary>
        /// Sends 0xE0 and this viewer's OS type 1, then stores the host's one-byte OS type in
        /// RPC_FT_H_OSTYPE, which path conversion and later checks read. It always returns true.
        /// </summary>
        bool SendAndReceiveOSType()
        {
            bool ret = true;
            Byte[] checkOS = new Byte[1];
            checkOS[0] = 0xE0;
            SocketCommunication.GetInstance.Send(checkOS, 1);

            int viewerOSType = 1; // 1->Windows | 2->Mac
            checkOS[0] = (byte)viewerOSType;
            SocketCommunication.GetInstance.Send(checkOS, 1);
            RPCViewerDnDLog.WriteLogFile("FT-Initiator : Viewer OS info [" + viewerOSType + "]");

            Byte[] temp = new Byte[1];

            SocketCommunication.GetInstance.Receive(ref temp, 1);
            RPC_FT_H_OSTYPE = temp[0];

            RPCViewerDnDLog.WriteLogFile("FT-Initiator : Host OS info [" + RPC_FT_H_OSTYPE + "]");
            return ret;
        }

        /// <summary>
        /// Feature-version exchange. It runs for non-Mac hosts above 7622, Mac hosts above 7616
        /// (dots removed) or OS type 7. It sends 0x5E and viewer feature version 14, then stores
        /// the host's 4-byte reply in RPCConstants.m_iFTHostVersion. That value gates big chunks,
        /// UDP, the log API and the second channel. Older hosts skip the exchange, and socket
        /// errors are logged, not rethrown.
        /// </summary>
        void SendViewerVer_GetHostVer()
        {
            if ((!App.ISHostMAC && iRPCVersionNo > 7622) || (App.ISHostMAC && iRPCVersionNo > 7616) || RPC_FT_H_OSTYPE == 7)
            {
                RPCViewerDnDLog.WriteLogFile("FT-Initiator : Viewer Version : [" + 14 + "]");
                try
                {
                    Byte[] progressCommand = new Byte[1];
                    progressCommand[0] = 0x5E;//sent 94 Byte
                    SocketCommunication.GetInstance.Send(progressCommand, 1);

                    SocketCommunication.GetInstance.Send(BitConverter.GetBytes(14), 4);

                    byte[] strServerVersion = new byte[4];
                    SocketCommunication.GetInstance.Receive(ref strServerVersion, 4);
                    RPCConstants.m_iFTHostVersion = BitConverter.ToInt32(strServerVersion, 0);
                }
                catch (SocketException ex)
                {
                    RPCViewerDnDLog.WriteLogFile("FT-Initiator : SocketException SendViewerVer_GetHostVer : " + ex);
                }
                catch (Exception ex)
                {
                    RPCViewerDnDLog.WriteLogFile("FT-Initiator : Exception SendViewerVer_GetHostVer : " + ex);
                }
                RPCViewerDnDLog.WriteLogFile("FT-Initiator : Host Version : [" + RPCConstants.m_iFTHostVersion + "]");
            }
            else
            {
                RPCViewerDnDLog.WriteLogFile("FT-Initiator : Host CalvaBex Version : [" + 14 + "] is Old, Stoped new features");
            }

        }

        /// <summary>
        /// For connType 1 or 2, asks the host for the log session ID with 0xE9 and reads its
        /// length, swapping the length's byte order unless the host type is 7. It then saves the
        /// UTF-8 ID under FTSessionID in the host's INI section, where the log uploads read it. A
        /// host sending 00 00 00 10 reads as 268435456 and swaps back to 16.
        /// </summary>
        void SendFTLogSessionID()
        {
            if (App.connType == 2 || App.connType == 1)
            {
                Byte[] Senddata = new Byte[1];
                Senddata[0] = 0xE9;
                SocketCommunication.GetInstance.Send(Senddata, 1);
                RPCViewerDnDLog.WriteLogFile("Sent Session Id Protocol");
                String SessionID = string.Empty;
                int rcvdSessionIDLen = 0;
                Byte[] temp = new Byte[4];
                SocketCommunication.GetInstance.Receive(ref temp, 4);
                rcvdSessionIDLen = BitConverter.ToInt32(temp, 0);
                if (RPC_FT_H_OSTYPE != 7)
                {
                    rcvdSessionIDLen = SwapInt32(rcvdSessionIDLen);
                }
                RPCViewerDnDLog.WriteLogFile("Receive Session Id Len: " + rcvdSessionIDLen);
                if (rcvdSessionIDLen > 0)
                {
                    byte[] btSessionIDBuffer = new byte[rcvdSessionIDLen];
                    SocketCommunication.GetInstance.Receive(ref btSessionIDBuffer, rcvdSessionIDLen);
                    SessionID = System.Text.Encoding.UTF8.GetString(btSessionIDBuffer, 0, rcvdSessionIDLen);
                    RPCViewerDnDLog.WriteLogFile("Receive Session Id: " + SessionID);
                    IniFile ini = new IniFile("RPCSettings.ini");
                    ini.Write("FTSessionID", SessionID, App.hostMacID);
                }
                else
                {
                    RPCViewerDnDLog.WriteLogFile("Receive Session Id: { Host didn't send the Session ID } ");
                }
            }
        }

        /// <summary>
        /// Reverses the four bytes: each 16-bit half is byte-swapped and the halves trade places,
        /// so 0x10000000 becomes 0x00000010.
        /// </summary>
        public static int SwapInt32(int v)
        {
            return ((SwapInt16((short)v) & 0xffff) << 0x10) |
                   (SwapInt16((short)(v >> 0x10)) & 0xffff);
        }
        /// <summary>
        /// Swaps the two bytes of a 16-bit value, so 0x1234 becomes 0x3412.
        /// </summary>
        public static short SwapInt16(short v)
        {
            return (short)(((v & 0xff) << 8) | ((v >> 8) & 0xff));
        }

        #endregion
        /// <summary>
        /// LAN listener thread. It binds App.IP on port 5050 plus 15 per instance number and
        /// accepts the host's data connection. It then registers that connection with
        /// SocketCommunication and runs the whole transfer on this thread before accepting the
        /// second control connection. App.multipleCount "2" gives port 5080, and text that does not
        /// parse counts as 0, giving 5050.
        /// </summary>
        void InitializeSocketForLan()
        {
            try
            {
                RPCViewerDnDLog.WriteLogFile("LAN Connection Start");
                App.port = 5050;
                if (App.IP != string.Empty && App.port != 0)
                {
                    RPCViewerDnDLog.WriteLogFile("Ip " + App.IP + "App port" + App.port);
                    Int32 MultiCount = 0;
                    Int32 LanConnport = 0;
                    int.TryParse(App.multipleCount, out MultiCount);
                    RPCViewerDnDLog.WriteLogFile("MultipleCount_INT" + MultiCount);
                    LanConnport = App.port + (MultiCount * 15);
                    RPCViewerDnDLog.WriteLogFile("PORT_INT" + LanConnport);
                    IPEndPoint ip = new IPEndPoint(IPAddress.Parse(App.IP), LanConnport);
                    SocketPermission permission = new SocketPermission(NetworkAccess.Accept, TransportType.All, "", SocketPermission.AllPorts);
                    permission.Demand();
                    sListener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
                    // ReuseAddress lets the port be bound again soon after an earlier listener on
                    // it has closed.
                    sListener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    if (sListener != null)
                    {
                        sListener.Bind(ip);
                        try
                        {
                            RPCViewerDnDLog.WriteLogFile("Listening for LAN Connection");
                            sListener.Listen(10);
                            RPCViewerDnDLog.WriteLogFile("LAN Connection Accept");
                            listener = null;
                            // Accept blocks until the host connects. If StartConnection closes
                            // sListener after its 2 second wait, Accept throws into the catch
                            // below.
                            listener = sListener.Accept();
                            try
                            {
                                RPCViewerDnDLog.WriteLogFile("LAN Connection Success");
                                RPCViewerDnDLog.WriteLogFile("Connection Status: " + listener.Connected);
                                SocketCommunication.GetInstance.SetSocketObject(listener);
                                // Set before the transfer starts, because StartConnection is
                                // polling this flag.
                                IsLanConnSuccess = true;
                                StartTransferPostConnection();
                            }
                            catch (Exception e)
                            {
                                RPCViewerDnDLog.WriteLogFile("Exception in AcceptCallback....." + e.ToString());
                            }

                            // The second-connection thread starts only after
                            // StartTransferPostConnection returns.
                            SecondLanconnThread = new Thread(new ThreadStart(SecondLanConn));
                            SecondLanconnThread.SetApartmentState(ApartmentState.STA);
                            if (SecondLanconnThread != null)
                            {
                                SecondLanconnThread.Start();
                            }
                        }
                        catch (Exception e)
                        {
                            RPCViewerDnDLog.WriteLogFile("Exception 1 in initializeSocketForLan.... " + e.ToString());
                        }
                    }
                }

            }
            catch (Exception e)
            {
                RPCViewerDnDLog.WriteLogFile("Exception 2 in InitializeSocketForLan.... " + e.ToString());
            }
        }

        /// <summary>
        /// Connects the websocket through the relay named in App.proxy and waits up to 30 seconds.
        /// With no relay configured it gives up at once, with connType 2. On success it registers
        /// the socket, sets connType 2, starts ReceiveForSecondConn and subscribes to disconnects.
        /// </summary>
        void InitializeClientSocketForWebSocket()
        {
            IsWSConnSuccess = false;
            WSFailed = false;
            String wsURL = string.Empty;
            RPCViewerDnDLog.WriteLogFile("proxy: " + App.proxy);
            RPCViewerDnDLog.WriteLogFile("pt: " + App.proxyTopic);

            if (App.proxy == string.Empty)
            {
                App.connType = 2;
                WSFailed = true;
                return;
            }

            RPCViewerDnDLog.WriteLogFile("App.proxyTopic [" + App.proxyTopic + "] App.hostdesc [" + App.hostdesc  + "]");

            // There are six URL forms: the same query with or without helpdesk=yes. token_owner is
            // added only when App.proxyTopic differs from the host description and the owner is
            // set and differs from App.proxyTopic. machine_id is the escaped identifier plus "_ft"
            // and the instance number.
            if (App.strProductname == "Helpdesk")
            {
                if (string.Compare(App.proxyTopic, App.hostdesc) == 0)
                {
                    wsURL = String.Format("wss://" + App.proxy + "/proxy/connect?username={0}&action=connect_to_host_machine&machine_id={1}_ft{2}&auth=true&helpdesk=yes&token={3}", App.proxyTopic, Uri.EscapeDataString(App.connFromMacIdOrHostdesc), App.multipleCount, App.token);
                }
                else if (string.Compare(OwnerTopicID, App.proxyTopic) == 0 || string.IsNullOrEmpty(OwnerTopicID))
                {
                    wsURL = String.Format("wss://" + App.proxy + "/proxy/connect?username={0}&action=connect_to_host_machine&machine_id={1}_ft{2}&auth=true&helpdesk=yes&token={3}", App.proxyTopic, Uri.EscapeDataString(App.connFromMacIdOrHostdesc), App.multipleCount, App.token);
                }
                else
                {
                    wsURL = String.Format("wss://" + App.proxy + "/proxy/connect?username={0}&token_owner={1}&action=connect_to_host_machine&machine_id={2}_ft{3}&auth=true&helpdesk=yes&token={4}", App.proxyTopic, OwnerTopicID, Uri.EscapeDataString(App.connFromMacIdOrHostdesc), App.multipleCount, App.token);
                }
            }

            else
            {
                if (string.Compare(App.proxyTopic, App.hostdesc) == 0)
                {
                    wsURL = String.Format("wss://" + App.proxy + "/proxy/connect?username={0}&action=connect_to_host_machine&machine_id={1}_ft{2}&auth=true&token={3}", App.proxyTopic, Uri.EscapeDataString(App.connFromMacIdOrHostdesc), App.multipleCount, App.token);
                }
                else if (string.Compare(OwnerTopicID, App.proxyTopic) == 0 || string.IsNullOrEmpty(OwnerTopicID))
                {
                    wsURL = String.Format("wss://" + App.proxy + "/proxy/connect?username={0}&action=connect_to_host_machine&machine_id={1}_ft{2}&auth=true&token={3}", App.proxyTopic, Uri.EscapeDataString(App.connFromMacIdOrHostdesc), App.multipleCount, App.token);
                }
                else
                {
                    wsURL = String.Format("wss://" + App.proxy + "/proxy/connect?username={0}&token_owner={1}&action=connect_to_host_machine&machine_id={2}_ft{3}&auth=true&token={4}", App.proxyTopic, OwnerTopicID, Uri.EscapeDataString(App.connFromMacIdOrHostdesc), App.multipleCount, App.token);
                }
            }

            // The token is masked with **** before the URL is logged.
            RPCViewerDnDLog.WriteLogFile("[ Wss URL] [" + (string.IsNullOrEmpty(App.token) ? wsURL : wsURL.Replace(App.token, "****")) + "]");
            IniFile init = new IniFile("RPCSettings.ini");
            String proxyIp = string.Empty;
            String proxyPort = string.Empty;
            String proxyUserName = string.Empty;
            String proxyPassword = string.Empty;
            String JSONProxyURL = string.Empty;
            // An HTTP proxy URL is built only for proxytype 1 or 2 with a non-empty proxy IP.
            string proxyType = init.Read("proxytype", "Proxy Settings");
            if (proxyType == "1" || proxyType == "2")
            {
                proxyIp = init.Read("proxyip", "Proxy Settings");
                proxyPort = init.Read("proxyport", "Proxy Settings");
                proxyUserName = init.Read("username", "Proxy Settings");
                proxyPassword = init.Read("password", "Proxy Settings");
                if ((proxyIp != null) && (proxyIp != string.Empty))
                {
                    JSONProxyURL = "http://" + proxyIp + ":" + proxyPort;
                }

            }
            // A connected websocket is reused; a null or disconnected one is replaced.
            if (webSock == null)
            {
                webSock = new RPCNinjaWebSocketClient(wsURL, JSONProxyURL, proxyUserName, proxyPassword);
                RPCViewerDnDLog.WriteLogFile("new websocket.");
            }
            else if (!webSock.isConnected)
            {
                webSock = new RPCNinjaWebSocketClient(wsURL, JSONProxyURL, proxyUserName, proxyPassword);
                RPCViewerDnDLog.WriteLogFile("websocket reconnection.");
            }
            else
            {
                RPCViewerDnDLog.WriteLogFile("old websocket connection.");
            }
            RPCViewerDnDLog.WriteLogFile("Waiting for websocket connection.");

            // One-shot 30 second timer. If the socket is still not connected then, TimeOutForWS
            // sets WSFailed, which ends the 150 ms polling loop below.
            Timer timer = new Timer(TimeOutForWS, null, 30000, Timeout.Infinite);
            while (!webSock.isConnected)
            {
                if (WSFailed)
                {
                    break;
                }
                Thread.Sleep(150);
            }
            if (!WSFailed)
            {
                // Connected in time: the timeout check must not run during the transfer.
                timer.Dispose();
                IsWSConnSuccess = true;
                RPCViewerDnDLog.WriteLogFile("Websocket connection established.");

                SocketCommunication.GetInstance.SetSocketObject(webSock);

                App.connType = 2;
                if (SecondConnForLan != null && SecondConnForLan.IsAlive)
                {
                    SecondConnForLan.Abort();
                }
                SecondConnForLan = new Thread(new ThreadStart(ReceiveForSecondConn));
                SecondConnForLan.SetApartmentState(ApartmentState.STA);
                if (SecondConnForLan != null)
                {
                    SecondConnForLan.Start();
                    RPCViewerDnDLog.WriteLogFile("Launched Websock Second Connection Thread");
                }
                RPCViewerDnDLog.WriteLogFile("SuiteReconnect: false");
                App.SuiteReconnect = false;
                Connectionestablished = true;
                webSock.onDisconnected += webSock_onDisconnected;
            }
            else
            {
                RPCViewerDnDLog.WriteLogFile("SuiteReconnect: false - WS Failed");
                App.SuiteReconnect = false;
                Connectionestablished = false;
            }
        }

        /// <summary>
        /// Unsubscribes first so a repeated event does not run it again, then closes the websocket.
        /// For hosts with the second channel it ends the session through OnClose.
        /// </summary>
        void webSock_onDisconnected(object sender, EventArgs e)
        {
            webSock.onDisconnected -= webSock_onDisconnected;
            if (webSock != null)
            {
                webSock.CloseConnection();
            }
            RPCViewerDnDLog.WriteLogFile("WebSock Disconnected on host end.");
            if (VersionCheckFor_LAN2Conn())
            {
                this.OnClose();
            }
        }

        /// <summary>
        /// Listens on the control channel for the whole session. On LAN types it reads single bytes
        /// from LANSecondSocket; on websocket types it reads strings under the receive lock. The
        /// stop signal 0x2D, sent as "45" on the websocket, sets App.stopFT, and other websocket
        /// strings go to ReadStringWebSocketData. The loop ends when its socket reports
        /// disconnected or a receive throws.
        /// </summary>
        private void ReceiveForSecondConn()
        {
            try
            {
                while (true)
                {
                    if (App.connType == 1 || App.connType == 3)
                    {
                        if (LANSecondSocket.Connected)
                        {
                            Byte[] buffer = new Byte[1];
                            RPCViewerDnDLog.WriteLogFile("LAN : Ready to receive data in Second Connection.");
                            int total_bytes_to_recieve = 1;
                            do
                            {
                                // Offset is how much of the one-byte buffer is already filled,
                                // which is 0 here.
                                int offset = 1 - total_bytes_to_recieve;
                                int recieved = LANSecondSocket.Receive(buffer, offset, total_bytes_to_recieve, SocketFlags.None);
                                total_bytes_to_recieve -= recieved;
                                if (App.TestingLogEnable)
                                {
                                    RPCViewerDnDLog.WriteLogFile("LAN : R: " + recieved + " TBR: " + total_bytes_to_recieve);
                                }
                            }
                            while (total_bytes_to_recieve > 0);
                            if (buffer[0] == 0x2D)//Stop
                            {
                                RPCViewerDnDLog.WriteLogFile("Received 45 - Stop request From Host [V2H - LAN]");
                                App.stopFT = true;
                            }
                            else
                            {
                                RPCViewerDnDLog.WriteLogFile("Unknown Message in second communication");
                            }
                        }
                        else
                        {
                            RPCViewerDnDLog.WriteLogFile("LAN Socket not connected.");
                            break;
                        }
                    }
                    else if (App.connType == 2 || App.connType == 4)
                    {
                        if (webSock != null)
                        {
                            if (webSock.isConnected)
                            {
                                RPCViewerDnDLog.WriteLogFile("Websock : Ready to receive data in Second Connection.");
                                string sData = string.Empty;
                                lock (_lockWebsockStringRecieveObject)
                                {
                                    sData = webSock.RecieveDataAsString();
                                }
                                RPCViewerDnDLog.WriteLogFile("string data : " + sData);
                                if (sData == 0x2D.ToString())//Stop
                                {
                                    RPCViewerDnDLog.WriteLogFile("Received 45 - Stop request From Host [V2H - Websocket]");
                                    App.stopFT = true;
                                }
                                else
                                {
                                    ReadStringWebSocketData(sData);
                                }
                            }
                            else
                            {
                                RPCViewerDnDLog.WriteLogFile("websock not connected.");
                                break;
                            }
                        }
                    }
                }
            }
            catch (ThreadAbortException e)
            {
                RPCViewerDnDLog.WriteLogFile("Second connection was forcefully closed");
            }
            catch (Exception e)
            {
                RPCViewerDnDLog.WriteLogFile("Exception in ReceiveForSecondConn " + e.ToString());
                RPCViewerDnDLog.WriteLogFile("Second Connection Closed in ReceiveForSecondConn()");
            }

        }

        /// <summary>
        /// Parses a control JSON message, and text that does not parse is ignored. Protocol 0x89
        /// carries the host's UDP pair info and starts the UDP connect, while 0x8A stops the UDP
        /// connection.
        /// </summary>
        void ReadStringWebSocketData(string json)
        {
            try
            {
                WebSockDataString wsds = null;
                try
                {
                    wsds = JsonConvert.DeserializeObject<WebSockDataString>(json);
                }
                catch (Exception e)
                {
                    ;
                }
                if (wsds != null)
                {
                    switch (wsds.protocol)
                    {
                        case 0x89:
                            StartUDPConnection(wsds.information, wsds.con);
                            break;
                        case 0x8A:
                            StopUdpConnection(wsds.con);
                            break;
                        default:
                            {
                                RPCViewerDnDLog.WriteLogFile("Unknown type in second conn ReadStringWebSocketData received.");
                                break;
                            }
                    }
                }
            }
            catch (Exception e)
            {
                RPCViewerDnDLog.WriteLogFile("E @ ReadStringWebSocketData : " + e.ToString());
            }
        }

        /// <summary>
        /// Common shutdown. It sets the close and stop flags and waits 1 second so the worker loops
        /// can see them. It then closes both channels, flushes any remaining log records, joins
        /// every log-upload thread, aborts the transfer thread and exits the process with code 0.
        /// </summary>
        void OnClose()
        {
            RPCViewerDnDLog.WriteLogFile("DND FT Close()");
            try
            {
                bCloseFT = true;
                App.H2VFTClose = true;
                App.stopFT = true;
                Thread.Sleep(1000);
                if (handler != null)
                {
                    handler.Close();
                }
                if (webSock != null)
                {
                    webSock.CloseConnection();
                }
                if (VersionCheckFor_WEBAPI())
                {
                    if (App.JsonArray.Count != 0)
                    {
                        var List_Json = new List<string>(App.JsonArray);
                        V2HAPILOgCount++;
                        RPCViewerDnDLog.WriteLogFile("API LOG Thread Count ( Aborting ) " + V2HAPILOgCount);
                        var JSon_Data = "[";
                        foreach (String JArray_STR in List_Json)
                        {
                            JSon_Data = JSon_Data + JArray_STR + ",";
                        }
                        JSon_Data = JSon_Data.TrimEnd(',') + "]";
                        IniFile inipath = new IniFile("Path.INI");
                        string TempPath = inipath.Read("path", "Path");
                        string v2hjson = RPCConstants.RandomString(4) + "_ft.json";
                        string hdeskZipPath = TempPath + v2hjson;
                        System.IO.File.WriteAllText(hdeskZipPath, JSon_Data);
                        string fileName = "LOgAPI" + (H2VAPILOgCount + 1);
                        Thread thrd = new Thread(new ParameterizedThreadStart(V2HStartFTLOgAPI));
                        thrd.SetApartmentState(ApartmentState.STA);
                        thrd.Start(hdeskZipPath);
                        App.JsonArray.Clear();
                        StartFTLOgAPIDict.Add(fileName, thrd);
                    }
                    foreach (KeyValuePair<String, Thread> _LogAPIDetails in StartFTLOgAPIDict)
                    {
                        if (_LogAPIDetails.Value != null && (_LogAPIDetails.Value.IsAlive))
                        {
                            _LogAPIDetails.Value.Join();
                        }
                        RPCViewerDnDLog.WriteLogFile("WEB API H2V LOG Thread Completed : " + _LogAPIDetails.Key);
                    }
                }
                if (ViewerTohostThread != null && ViewerTohostThread.IsAlive)
                {
                    ViewerTohostThread.Abort();
                }
                RPCViewerDnDLog.WriteLogFile("Closing The DND");
            }
            catch (Exception e)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Normal, (MethodInvoker)delegate ()
                        {
                            Application.Current.Shutdown();
                            Process.GetCurrentProcess().Kill();
                        });
            }
            RPCViewerDnDLog.WriteLogFile("User cancelled Operation - Closing progress bar window");

            Environment.Exit(0);

            this.Dispatcher.Invoke(DispatcherPriority.Normal, (MethodInvoker)delegate ()
            {

                RPCViewerDnDLog.WriteLogFile("User cancelled Operation - Closing progress bar window");
                Application.Current.Shutdown();
                Process.GetCurrentProcess().Kill();
            });
        }

        /// <summary>
        /// User close. Unless the caller says a download is closing, it first sends 0x25 to the
        /// host, ignoring a send failure, then runs OnClose.
        /// </summary>
        public void CloseFTWindow(bool bH2VClose = false)
        {
            if (!bH2VClose)
            {
                Byte[] bSend = new Byte[1];
                bSend[0] = 0x25;
                try
                {
                    SocketCommunication.GetInstance.Send(bSend, 1);
                }
                catch (Exception e)
                {
                    ;
                }
            }
            OnClose();
        }

        /// <summary>
        /// Callback of the 30 second websocket timer, running on a thread-pool thread. If the
        /// websocket never connected, WSFailed ends the wait loop, the failure text is shown for 5
        /// seconds, and the process exits with code 1.
        /// </summary>
        private void TimeOutForWS(object state)
        {
            if (!IsWSConnSuccess)
            {
                RPCViewerDnDLog.WriteLogFile("WebSock Timeout");
                WSFailed = true;
                this.Dispatcher.Invoke(DispatcherPriority.DataBind, (MethodInvoker)delegate ()
                {
                    DnDCenterProgress.Text = strings.TextBlock_DnDCenterProgress_2;
                    DnDProgress.Text = string.Empty;
                    DnDFile.Text = string.Empty;
                });
                Thread.Sleep(5000);
                try
                {
                    Environment.Exit(1);
                    Application.Current.Shutdown();
                    Process.GetCurrentProcess().Kill();
                }
                catch (Exception e)
                {
                    ;
                }

                try
                {
                    if (webSock != null)
                    {
                        webSock.CloseConnection();
                    }
                }
                catch (Exception e)
                {
                    ;
                }
            }
            else
            {
                RPCViewerDnDLog.WriteLogFile("WebSock Connec Success : timeout check");
                this.Dispatcher.Invoke(DispatcherPriority.DataBind, (MethodInvoker)delegate ()
                {
                    DnDCenterProgress.Text = strings.TextBlock_DnDCenterProgress_2;
                    DnDProgress.Text = string.Empty;
                    DnDFile.Text = string.Empty;
                });
                System.Windows.Threading.DispatcherTimer dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
                dispatcherTimer.Interval = TimeSpan.FromSeconds(10);
                dispatcherTimer.Tick += new EventHandler(timer_Tick);
                dispatcherTimer.Start();
            }
        }
        /// <summary>
        /// Close button handler. It stops progress updates (UpdateProgress checks
        /// App.stopProgressOnstopClickFlag) and shows a closing message chosen by drag-and-drop
        /// versus copy-paste. It then schedules OnClose after 10 seconds on the UI thread.
        /// </summary>
        private void V2HDragDropClose_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                App.stopProgressOnstopClickFlag = true;
                CenterDropStatus.Visibility = Visibility.Visible;

                if (App.dragAndDrop || App.H2VdragAndDrop)
                {
                    DnDCenterProgress.Text = strings.TextBlock_DnDCenterProgress_4;
                    DnDProgress.Text = strings.TextBlock_DnDCenterProgress_4;
                }
                else
                {
                    DnDCenterProgress.Text = strings.TextBlock_DnDCenterProgress_5;
                    DnDProgress.Text = strings.TextBlock_DnDCenterProgress_5;
                }
            }
            catch (Exception Ex)
            {
                RPCViewerDnDLog.WriteLogFile("Exception @ V2HDragDropClose_MouseDown [" + Ex.ToString() + "]");
            }
           System.Windows.Threading.DispatcherTimer dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
                dispatcherTimer.Interval = TimeSpan.FromSeconds(10);
                dispatcherTimer.Tick += new EventHandler(timer_Tick);
                dispatcherTimer.Start();
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            OnClose();
        }

        private void V2HDragDropClose_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
        }

        private void V2HDragDropClose_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
        }
        /// <summary>
        /// Formats seconds as text using the localized unit words. 45 gives 45 seconds, 125 gives 2
        /// minutes 5 seconds, and 3725 gives 1 hour 2 minutes, because the seconds are dropped once
        /// hours are shown.
        /// </summary>
        public string ConvertTime(long timeValue)
        {
            string ConvertedTime = string.Empty;
            if (timeValue < 60)
            {
                ConvertedTime = timeValue + " " + strings.String_Seconds;
            }
            else
            {
                long SecondsVal = timeValue % 60;
                timeValue = timeValue / 60;
                if (timeValue < 60)
                {
                    ConvertedTime = timeValue + " " + strings.String_Minutes + " "  + SecondsVal + " " + strings.String_Seconds;
                }
                else
                {
                    long MinutesVal = timeValue % 60;
                    timeValue = timeValue / 60;
                    ConvertedTime = timeValue + " " + strings.String_Hours + " " + MinutesVal + " " + strings.String_Minutes;
                }
            }
            return ConvertedTime;
        }

        /// <summary>
        /// Called per block with the block's size. It adds to CurrentBackedUpSize and, while the
        /// sum is below TotalBackupSetSize, computes the percentage and an estimated time left.
        /// Both go to RPCSettings.ini for ShowFileCopyRate, and the window text is updated. Once
        /// the total is reached it shows 100%, and nothing is updated after the user presses close.
        /// </summary>
        public void UpdateProgress(string path, long currentSize, long originalSize, TimeSpan time, Boolean bRestore = false)
        {
            if (!string.IsNullOrEmpty(path) && !App.stopProgressOnstopClickFlag)
            {
                try
                {
                    string strFileName = string.Empty;
                    CurrentBackedUpSize += currentSize;
                    App.CurrentPath = path;
                    string DisplayString1 = string.Empty;
                    string DisplayString2 = string.Empty;
                    long percentageused = 0;
                    // Whole seconds elapsed, counting the days, hours, minutes and seconds of the
                    // TimeSpan.
                    long TimeElapsedInSeconds = time.Seconds + (time.Minutes * 60) + (time.Hours * 3600) + (time.Days * 24 * 3600);
                    if (CurrentBackedUpSize < TotalBackupSetSize && TimeElapsedInSeconds != 0)
                    {
                        // Rate and estimate: 30 MB after 10 s is 3 MB/s, and with 90 MB in total
                        // the remaining 60 MB take 20 s.
                        long rate = CurrentBackedUpSize / TimeElapsedInSeconds;
                        long estTime = 0;
                        estTime = (TotalBackupSetSize - CurrentBackedUpSize) / rate;
                        string H2Vtimetoken = ConvertTime(estTime);
                        IniFile fileTransferH2VTime = new IniFile("RPCSettings.ini");
                        fileTransferH2VTime.Write("DroppedFileTransferTime" + App.multipleCount, H2Vtimetoken, "General Settings");

                        this.Dispatcher.Invoke(DispatcherPriority.DataBind, (MethodInvoker)delegate ()
                        {
                            CenterDropStatus.Visibility = Visibility.Collapsed;
                        });
                        if (prevbackupPath == string.Empty || prevbackupPath.Trim() != path.Trim())
                        {
                            prevbackupPath = path.Trim();
                        }
                        strFileName = path.Substring(path.LastIndexOf('\\') + 1);
                        // Integer percentage; 45 MB of 90 MB gives 50.
                        percentageused = (CurrentBackedUpSize * 100) / (TotalBackupSetSize);
                        string strFormatted = ConvertSize(CurrentBackedUpSize, TotalBackupSetSize);
                        if (App.dragAndDrop || App.H2VdragAndDrop || App.CopyAndPaste || App.H2VCopyAndPaste)
                        {
                            if (bRestore)
                            {
                                if (App.dragAndDrop || App.H2VdragAndDrop)
                                {
                                    DisplayString1 = strings.String_DisplayString3 + " - " + percentageused + "%";
                                }
                                else
                                {
                                    DisplayString1 = strings.String_DisplayString3 + " - " + percentageused + "%";
                                }
                            }
                            else if (App.dragAndDrop || App.H2VdragAndDrop)
                            {
                                DisplayString1 = strings.String_DisplayString4 + " - " + percentageused + "%";
                            }
                            else
                            {
                                DisplayString1 = strings.String_DisplayString4 + " - " + percentageused + "%";
                            }
                        }
                        DisplayString2 = strFileName;

                    }
                    else if (TimeElapsedInSeconds == 0)
                    {
                        if (path == string.Empty)
                        {
                            this.Dispatcher.Invoke(DispatcherPriority.DataBind, (MethodInvoker)delegate ()
                            {

                                CenterDropStatus.Visibility = Visibility.Visible;
                            });
                        }

                        if (App.dragAndDrop || App.H2VdragAndDrop || App.CopyAndPaste || App.H2VCopyAndPaste)
                        {
                            if (bRestore)
                            {
                                if (App.dragAndDrop || App.H2VdragAndDrop)
                                {
                                    DisplayString1 = strings.String_DisplayString3 + "...";
                                }
                                else
                                {
                                    DisplayString1 = strings.String_DisplayString3 + "...";
                                }
                            }
                            else if (App.dragAndDrop || App.H2VdragAndDrop)
                            {
                                DisplayString1 = strings.String_DisplayString4 + "...";
                            }
                            else
                            {
                                DisplayString1 = strings.String_DisplayString4 + "...";
                            }
                        }
                        DisplayString2 = path.Substring(path.LastIndexOf('\\') + 1);
                    }

                    else
                    {

                        // Reached when the counted bytes meet or pass the total. The display goes
                        // to 100% with a one-second estimate, and file names longer than 50
                        // characters are cut to 49 plus "...".
                        if (path == string.Empty)
                        {
                            this.Dispatcher.Invoke(DispatcherPriority.DataBind, (MethodInvoker)delegate ()
                            {
                                CenterDropStatus.Visibility = Visibility.Visible;
                            });
                        }
                        ConvertSize(TotalBackupSetSize, TotalBackupSetSize);
                        if (App.dragAndDrop || App.H2VdragAndDrop || App.CopyAndPaste || App.H2VCopyAndPaste)
                        {
                            long rate = 1;
                            if ((rate) > 0)
                            {
                                long estTime = 1;
                                percentageused = 100;

                                string H2Vtimetoken = ConvertTime(estTime);
                                IniFile fileTransferH2VTime = new IniFile("RPCSettings.ini");
                                fileTransferH2VTime.Write("DroppedFileTransferTime" + App.multipleCount, H2Vtimetoken, "General Settings");
                                ConvertSize(TotalBackupSetSize, TotalBackupSetSize);
                                if (bRestore)
                                {
                                    if (App.dragAndDrop || App.H2VdragAndDrop)
                                    {
                                        DisplayString1 = strings.String_DisplayString5 + " - " + percentageused + "%";
                                    }
                                    else
                                    {
                                        DisplayString1 = strings.String_DisplayString3 + " - " + percentageused + "%";
                                    }
                                }
                                else if (App.dragAndDrop || App.H2VdragAndDrop)
                                {
                                    DisplayString1 = strings.String_DisplayString4 + " - " + percentageused + "%";
                                }
                                else
                                {
                                    DisplayString1 = strings.String_DisplayString4 + " - " + percentageused + "%";
                                }
                                const string ellipsis1 = "...";
                                string truncatedFilenamearestore = string.Empty;
                                if (strFileName.Length > 50)
                                {
                                    truncatedFilenamearestore = strFileName.Substring(0, 49) + ellipsis1;
                                }
                                else
                                {
                                    truncatedFilenamearestore = strFileName;
                                }
                                DisplayString2 = truncatedFilenamearestore;
                                RPCViewerDnDLog.WriteLogFile("Drag and Drop Transfer Finished");

                            }
                            else
                            {
                                if (bRestore)
                                {
                                    if (App.dragAndDrop || App.H2VdragAndDrop)
                                    {
                                        DisplayString1 = strings.String_DisplayString3 + "...";
                                    }
                                    else
                                    {
                                        DisplayString1 = strings.String_DisplayString3 + "...";
                                    }
                                }
                                else if (App.dragAndDrop || App.H2VdragAndDrop)
                                {
                                    DisplayString1 = strings.String_DisplayString4 + "...";
                                }
                                else
                                {
                                    DisplayString1 = strings.String_DisplayString4 + "...";
                                }
                            }
                        }
                        else if (App.CopyAndPaste || App.H2VCopyAndPaste)
                        {
                            long rate = 1;
                            if ((rate) > 0)
                            {
                                long estTime = 1;
                                percentageused = 100;

                                string H2Vtimetoken = ConvertTime(estTime);
                                ConvertSize(TotalBackupSetSize, TotalBackupSetSize);
                                IniFile fileTransferH2VTime = new IniFile("RPCSettings.ini");
                                fileTransferH2VTime.Write("DroppedFileTransferTime" + App.multipleCount, H2Vtimetoken, "General Settings");
                                if (bRestore)
                                {
                                    DisplayString1 = strings.String_DisplayString3 + " - " + percentageused + "%";
                                }
                                else
                                {
                                    DisplayString1 = strings.String_DisplayString4 + " - " + percentageused + "%";
                                }
                            }
                            DisplayString2 = strFileName;
                        }
                    }
                    // A percentage of 0 still shows the plain in-progress text and the file name.
                    if (percentageused == 0)
                    {
                        this.Dispatcher.Invoke(DispatcherPriority.DataBind, (MethodInvoker)delegate ()
                        {
                            CenterDropStatus.Visibility = Visibility.Collapsed;
                        });

                        if (bRestore)
                        {
                            DisplayString1 = strings.String_DisplayString3;
                        }
                        else
                        {
                            DisplayString1 = strings.String_DisplayString4;
                        }
                        DisplayString2 = path.Substring(path.LastIndexOf('\\') + 1);
                    }
                    try
                    {
                        if (!string.IsNullOrEmpty(DisplayString1))
                        {
                            this.Dispatcher.Invoke(DispatcherPriority.DataBind, (MethodInvoker)delegate ()
                            {
                                DnDProgress.Text = DisplayString1;
                                DnDProgress.ToolTip = DisplayString1;
                                // Names longer than 50 characters show their first 49 characters
                                // plus "...", with the full name in the tooltip.
                                if (DisplayString2.Length > 50)
                                {
                                    const string ellipsis = "...";
                                    string truncated = DisplayString2.Substring(0, 49) + ellipsis;
                                    DnDFile.Text = truncated;
                                    DnDFile.ToolTip = DisplayString2;
                                }
                                else
                                {
                                    DnDFile.Text = DisplayString2;
                                    DnDFile.ToolTip = DisplayString2;
                                }

                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        RPCViewerDnDLog.WriteLogFile("Exception updating comments: error " + ex.ToString());
                    }

                    // These INI keys, suffixed with the instance number, are what ShowFileCopyRate
                    // polls every second.
                    IniFile dropFileTransferRate = new IniFile("RPCSettings.ini");
                    dropFileTransferRate.Write("DroppedFileTransferRate" + App.multipleCount, percentageused.ToString(), "General Settings");
                    dropFileTransferRate.Write("DroppedFilePath" + App.multipleCount, path.ToString(), "General Settings");
                    if (percentageused > 0 && !bProgressDailog && !App.dragAndDrop && !App.CopyAndPaste)
                    {
                        bProgressDailog = true;
                    }
                }
                catch (Exception ex)
                {
                    RPCViewerDnDLog.WriteLogFile("Exception updating comments: error " + ex.ToString());
                }
            }
            else
            {
                this.Dispatcher.Invoke(DispatcherPriority.DataBind, (MethodInvoker)delegate ()
                {
                    CenterDropStatus.Visibility = Visibility.Visible;
                });

                return;
            }
        }
        /// <summary>
        /// Progress dialog loop for downloads. Every second it reads the percentage, time text and
        /// path from RPCSettings.ini and shows them, until the percentage reaches 100. A user
        /// cancel sends the stop signal 0x2D over the second channel on hosts that support it, or
        /// calls OnClose on older ones. IsTransferCompleted, set by StartH2VBackup, closes the
        /// dialog.
        /// </summary>
        private void ShowFileCopyRate(String path = "")
        {
            try
            {
                IniFile env = new IniFile("RPCSettings.ini");
                bool IsCopyFilePath = false;
                // For hosts above 7.6.37 (7.6.27 for Mac), the path is read once before the loop;
                // for others it is read on every pass.
                if (VersionCheck("7.6.37", "7.6.27") > 0)
                {
                    IsCopyFilePath = true;
                }
                if (IsCopyFilePath)
                {
                    path = env.Read("DroppedFilePath" + App.multipleCount, "General Settings");
                }
                pd = new NativeProgressDialog();
                pd.Title = strings.Title_Pd;
                pd.CancelMessage = strings.String_Wait;
                pd.Maximum = 100;

                int y = 0;


                pd.ShowDialog(NativeProgressDialog.PROGDLG.PROGDLG_NORMAL);
                System.Threading.Thread t4 = new System.Threading.Thread(pd.BringFront);
                t4.SetApartmentState(System.Threading.ApartmentState.STA);
                t4.Start();
                while (y < 100)
                {
                    if (WSFailed)
                    {
                        pd.Line1 = "Connection Failed";
                    }
                    Thread.Sleep(1000);

                    pd.Title = strings.Title_Pd;

                    string strFileTransferRate = env.Read("DroppedFileTransferRate" + App.multipleCount, "General Settings");
                    string strFileTransferTime = env.Read("DroppedFileTransferTime" + App.multipleCount, "General Settings");
                    if (!IsCopyFilePath)
                    {
                        path = env.Read("DroppedFilePath" + App.multipleCount, "General Settings");
                    }


                    if (!string.IsNullOrEmpty(strFileTransferRate))
                    {
                        y = Convert.ToInt32(strFileTransferRate);
                    }

                    // The path shown comes from App.CurrentPath, set by UpdateProgress. Its last
                    // segment is cut to 32 characters plus "..." when longer than 35, and its
                    // parent folder is cut to 95 characters when longer than 100.
                    string HostPat = App.CurrentPath;
                    string ParentPath = HostPat.ToString().TrimEnd('\\');
                    int StringPath = ParentPath.LastIndexOf('\\');
                    string StrPath = ParentPath.Substring(StringPath + 1);
                    if (StrPath.ToString().Length > 35)
                    {
                        const string ellipsis = "...";
                        string truncated = StrPath.Substring(0, 32) + ellipsis;
                        StrPath = truncated;
                    }
                    if (y > 0)
                    {
                        pd.Line1 = strings.Line_Pd1 + "  " + StrPath;
                    }
                    String HostPath = string.Empty;
                    HostPat = HostPat.Substring(0, HostPat.LastIndexOf("\\") + 1);
                    HostPat = HostPat.TrimEnd('\\');

                    if (HostPat.Length > 100)
                    {
                        HostPath = HostPat.Substring(0, 95);
                    }
                    else
                    {
                        HostPath = HostPat;
                    }
                    if (y > 0)
                    {
                        pd.Line2 = strings.Line_Pd2 + "  " + HostPath;
                    }
                    else
                    {
                        pd.Line2 = strings.String_CalculateTheTime;
                    }
                    if (y > 0)
                    {
                        // "0 Seconds" leaves the previous third line in place, and "1 Seconds" has
                        // its trailing s dropped.
                        if (strFileTransferTime == "0 Seconds") { }
                        else if (strFileTransferTime == "1 Seconds")
                        {
                            pd.Line3 = strings.Text_Timeremaining + " " + strFileTransferTime.TrimEnd('s');
                        }
                        else
                        {
                            pd.Line3 = strings.Text_Timeremaining + " " + strFileTransferTime;
                        }
                    }
                    else
                    {
                        pd.Line3 = "";
                    }
                    pd.Value = Convert.ToUInt32(y);
                    if (pd.HasUserCancelled)
                    {
                        RPCViewerDnDLog.WriteLogFile("User cancelled Operation");
                        pd.CloseDialog();
                        if (VersionCheckFor_LAN2Conn())
                        {
                            if (App.connType == 1 || App.connType == 3)
                            {
                                // On LAN types the stop goes as one byte on the second socket; on
                                // websocket types it goes as the text "45".
                                if (LANSecondSocket != null && LANSecondSocket.Connected)
                                {
                                    try
                                    {
                                        byte[] buffer = new byte[1];
                                        buffer[0] = 0x2D;
                                        LANSecondSocket.Send(buffer, 1, SocketFlags.None);
                                        RPCViewerDnDLog.WriteLogFile("Sent 45 - [H2V Abort Protocol - LAN]");
                                        Thread.Sleep(1000);
                                        RPCViewerDnDLog.WriteLogFile("Second connection Closed.");
                                    }
                                    catch (Exception e)
                                    {
                                        RPCViewerDnDLog.WriteLogFile("Couldnot send close to Host as the socket was closed : Exception :- " + e.ToString());
                                    }
                                }
                            }

                            else if (App.connType == 2 || App.connType == 4 || App.connType == 6)
                            {
                                if (webSock != null && webSock.isConnected)
                                {
                                    try
                                    {
                                        int res = 0x2D;
                                        string result = res.ToString();
                                        webSock.SendData(result);
                                        RPCViewerDnDLog.WriteLogFile("Sent 45 - [H2V Abort Protocol - WebSocket]");
                                    }
                                    catch (Exception e)
                                    {
                                        RPCViewerDnDLog.WriteLogFile("Couldnot send close to Host as the WebSocket was closed : Exception :- " + e.ToString());
                                    }
                                }
                            }
                        }
                        else
                        {
                            RPCViewerDnDLog.WriteLogFile("H2V Abort - Old Viewer");
                            OnClose();
                        }
                    }
                    if (pd.IsTransferCompleted)
                    {
                        RPCViewerDnDLog.WriteLogFile("Transfer Completed");
                        pd.Value = 100;
                        pd.CloseDialog();
                    }

                }

            }
            catch (Exception ex)
            {
                RPCViewerDnDLog.WriteLogFile("Exception @ ShowFileCopyRate" + ex.ToString());
            }
        }
        /// <summary>
        /// Replaces the progress text with an error message on the UI thread.
        /// </summary>
        public void UpdateDnDnCnPErrorMessage(string strErrorMsg)
        {
            this.Dispatcher.Invoke(DispatcherPriority.DataBind, (MethodInvoker)delegate ()
            {
                CenterDropStatus.Visibility = Visibility.Collapsed;
            });
            this.Dispatcher.Invoke(DispatcherPriority.DataBind, (MethodInvoker)delegate ()
            {
                DnDCenterProgress.Text = strErrorMsg;
                DnDProgress.Text = string.Empty;
                DnDFile.Text = string.Empty;
            });
        }

        /// <summary>
        /// Lets the borderless window be dragged. DragMove throws when the left button is not down,
        /// and that exception is logged.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                DragMove();
            }
            catch (Exception Ex)
            {
                RPCViewerDnDLog.WriteLogFile("Exception @ Window_MouseLeftButtonDown [" + Ex.ToString() + "]");
            }
        }


        /// <summary>
        /// Returns a CompareTo result against 7.6.24, or 7.6.17 for Mac hosts, while OS type 7
        /// counts as supported (1). StartRestoreEngine acknowledges small-chunk blocks only when
        /// this is 0 or more.
        /// </summary>
        public static int VersionCheckForAckFix()
        {
            if (RPC_FT_H_OSTYPE == 7)
            {
                return 1;
            }
            Version verisonst = new Version("7.6.24");
            Version v = new Version(App.hostVersion);
            if (App.ISHostMAC)
            {
                verisonst = new Version("7.6.17");
            }
            return v.CompareTo(verisonst);
        }
        /// <summary>
        /// Acknowledging every 25 blocks needs a Windows host (type "1") with feature version 2 or
        /// more, and no big-chunk mode.
        /// </summary>
        public bool VersionCheckForAckAfter25Chunk()
        {
            if (VersionCheckForBigChunkTransfer())
            {
                return false;
            }
            if ((App.host_OSType == "1" && RPCConstants.m_iFTHostVersion >= 2))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Same rule for resumed transfers, with feature version 3.
        /// </summary>
        public bool VersionCheckForAckAfter25ChunkForResume()
        {
            if (VersionCheckForBigChunkTransfer())
            {
                return false;
            }
            if ((App.host_OSType == "1" && RPCConstants.m_iFTHostVersion >= 3) )
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Consumes the App.bSwitchToUdp request: it returns true once and clears the flag, so only
        /// one block answers the switch.
        /// </summary>
        public static bool SwichToUdpCheck()
        {
            if (App.bSwitchToUdp)
            {
                App.bSwitchToUdp = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Many-to-one identifier support. Linux hosts always count as supported, and other hosts
        /// compare with 7.6.63, or 7.7.10 for Mac.
        /// </summary>
        public static int VersionCheckForManyToOne()
        {
            if (App.IsHostLinux)
            {
                return 1;
            }
            Version v1 = new Version("7.6.63");
            Version v = new Version(App.hostVersion);
            if (App.ISHostMAC)
            {
                v1 = new Version("7.7.10");
            }
            RPCViewerDnDLog.WriteLogFile("App host App.ISHostMAC :*** " + App.ISHostMAC);
            return v.CompareTo(v1);
        }

        /// <summary>
        /// Unicode support threshold: 7.6.49, or 7.6.34 for Mac hosts.
        /// </summary>
        public static int VersionCheckForUnicodeSupport()
        {
            Version v1 = new Version("7.6.49");
            Version v = new Version(App.hostVersion);
            if (App.ISHostMAC)
            {
                v1 = new Version("7.6.34");
            }
            RPCViewerDnDLog.WriteLogFile("App host App.ISHostMAC :*** " + App.ISHostMAC);
            return v.CompareTo(v1);
        }
    

    /// <summary>
    /// Compares App.hostVersion with the Windows or Mac threshold, giving negative below, 0 equal
    /// and positive above. "7.6.40" against "7.6.37" is positive. Version throws on text that is
    /// not a dotted number.
    /// </summary>
    public static int VersionCheck(string winVersion, string macVersion)
    {
        Version v1 = new Version(winVersion);
        Version v = new Version(App.hostVersion);
        if (App.ISHostMAC)
        {
            v1 = new Version(macVersion);
        }
        return v.CompareTo(v1);
    }
        /// <summary>
        /// LAN is tried only for connType 1, and only for Windows hosts at 7663 or Mac hosts at
        /// 7711 or later (dots removed). Linux hosts never use it.
        /// </summary>
        public bool VersionCheckForLAN()
        {
            if (App.IsHostLinux)
            {
                return false;
            }
            int iH_OSVersionNo = Convert.ToInt32(App.hostVersion.Replace(".", "").Trim());
            if (App.connType == 1)
            {
                if ((App.host_OSType == "1" && iH_OSVersionNo >= 7663) || (App.host_OSType == "2" && iH_OSVersionNo >= 7711))
                    return true;
            }
            return false;
        }

        #region UDP Part
        /// <summary>
        /// For websocket types 2 and 4 with con 0, replaces the UDP socket and gets its local pair
        /// info. The info is sent as JSON with protocol 0x89 under the send lock, and the host's
        /// reply arrives through ReadStringWebSocketData.
        /// </summary>
        private void SendUDPLocalPairInfo(int con =0)
        {
            try
            {
                if (App.connType == 2 || App.connType == 4)
                {
                    string res = string.Empty;
                    if(con == 0){
                    try
                    {
                        if (udpsocket != null)
                        {
                            udpsocket.Dispose();
                        }
                    }
                    catch (Exception e)
                    {
                    }
                    udpsocket = new RPCUDPSocket(0);
                    res = udpsocket.GetUDPPairInfo();
                    }                 
                    RPCViewerDnDLog.WriteLogFile("local pair info " + con + " : " + res);
                    if (webSock != null)
                    {
                       String jPacket = JsonConvert.SerializeObject(new WebSockDataString()
                        {
                            protocol = 0x89,
                            con = con,
                            information = res
                        });                            
                            lock (_lockWebsockStringSendObject){
                            webSock.SendData(jPacket);
                        RPCViewerDnDLog.WriteLogFile("sent local pairinfo at SendUDPLocalPairInfo con : " + con);
                        }
                    }
                    else
                    {
                        RPCViewerDnDLog.WriteLogFile("websock is null at SendUDPLocalPairInfo");
                    }
                }
            }
            catch (Exception e)
            {
                RPCViewerDnDLog.WriteLogFile("E @ SendUDPLocalPairInfo : " + e.ToString());
            }
        }

        /// <summary>
        /// Stores the host's pair info on the UDP socket. When it is not empty,
        /// WaitForUdpConnection starts on a new thread, aborting a running one; only con 0 is
        /// handled.
        /// </summary>
        private void StartUDPConnection(string remotepairinfo, int con=0)
        {
            try
            {
                RPCViewerDnDLog.WriteLogFile("remote pair info " + con + " : " + remotepairinfo);
                if(con == 0){
                udpsocket.remotepairinfo = remotepairinfo;
                try
                {
                    if (ConnectUDPThread != null && ConnectUDPThread.IsAlive)
                    {
                        ConnectUDPThread.Abort();
                    }
                    if (!string.IsNullOrEmpty(remotepairinfo))
                    {
                        ConnectUDPThread = new Thread(new ThreadStart(() =>
                        {
                                WaitForUdpConnection();
                        }));
                        ConnectUDPThread.SetApartmentState(ApartmentState.STA);
                        ConnectUDPThread.Start();
                    }

                }
                catch (Exception e)
                {
                    RPCViewerDnDLog.WriteLogFile("E @ WaitForUdpConnection Start : " + e.ToString());
                }
                }


            }
            catch (Exception e)
            {
                RPCViewerDnDLog.WriteLogFile("E @ StartUDPConnection : " + e.ToString());
            }
        }

        /// <summary>
        /// Starts the UDP connect, tells the host with protocol 0x8B, then polls every 100 ms for
        /// up to 650 passes (65 seconds) or until failure. On success UDP becomes the active
        /// socket. If it is fast enough, UDP is enabled, a mid-transfer switch is requested on
        /// hosts that support it, and the UDP keepalive starts.
        /// </summary>
        private void WaitForUdpConnection(int con = 0)
        {
            try
            {
                if (con == 0)
                {
                    udpsocket.ConnectToHostUDP();
                    String jPacket = JsonConvert.SerializeObject(new WebSockDataString() {
                        protocol = 0x8B,
                        con = 0
                    });
                    lock (_lockWebsockStringSendObject)
                    {
                        webSock.SendData(jPacket);
                        RPCViewerDnDLog.WriteLogFile("sent 139 at WaitForUdpConnection : " + con);
                    }

                    int counter = 0;
                    while (!udpsocket.IsConnected)
                    {
                        if (udpsocket.IsConnectionFailed)
                        {
                            RPCViewerDnDLog.WriteLogFile("Udp Connect Failed");
                            break;
                        }
                        Thread.Sleep(100);
                        counter = counter + 1;
                        if (counter == 650)
                        {
                            RPCViewerDnDLog.WriteLogFile("Udp Connect TimeOut");
                            break;
                        }
                    }
                    if (udpsocket.IsConnected)
                    {
                        RPCViewerDnDLog.WriteLogFile("UDP Connection Success");
                        SocketCommunication.GetInstance.SetSocketObject(udpsocket);
                        RPCViewerDnDLog.WriteLogFile("UDPConnectionTime : " + udpsocket.UDPConnectionTime);
                        // A slow UDP connection stays registered as the socket object but is not
                        // enabled for transfers.
                        if (!GetResponseTimeAndIsUDPFast(udpsocket.UDPConnectionTime))
                        {
                            RPCViewerDnDLog.WriteLogFile("UDP RTT is slow so return");
                            return;
                        }
                        App.IsEnableUdpConnection = true;
                        if (VersionCheckForUDPReconnectionSupport())
                        {
                            App.bSwitchToUdp = true;
                        }

                        App.IsUdpSocket1Free = true;

                        if (UDPDummyThread != null && UDPDummyThread.IsAlive)
                        {
                            UDPDummyThread.Abort();
                        }
                        UDPDummyThread = new Thread(new ThreadStart(() =>
                        {
                           DummyThreadForUdpsocket();
                        }));
                        UDPDummyThread.SetApartmentState(ApartmentState.STA);
                        UDPDummyThread.Start();
                    }
                    else
                    {
                        RPCViewerDnDLog.WriteLogFile("UDP Connection Failed");
                    }
                }
            }
            catch (Exception e)
            {
                RPCViewerDnDLog.WriteLogFile("E @ WaitForUdpConnection : " + e.ToString());
            }
        }

        /// <summary>
        /// Closes the UDP socket when the host sends 0x8A.
        /// </summary>
        private void StopUdpConnection(int con)
        {
            try
            {
                if (con == 0)
                {
                    udpsocket.CloseConnection();
                }
            }
            catch (Exception e)
            {
                RPCViewerDnDLog.WriteLogFile("E @ StopUdpConnection : " + e.ToString());
            }
        }

        //Keeps the websocket active while it is idle by sending a dummy byte periodically.
        public void DummyThreadForWebsocket1()
        {
            try
            {
                Thread.Sleep(20000);
                while (true)
                {
                    try
                    {
                        // Sends the 0xAB keepalive byte every 20 seconds, but only while no
                        // transfer has claimed the websocket (IsWebSocket1Free) and it reports
                        // connected. Errors are logged and the loop continues.
                        if (App.IsWebSocket1Free && SocketCommunication.GetInstance.CheckIfWebSock1Connected())
                        {
                            byte[] buffer = new byte[1];
                            buffer[0] = 0xAB;
                            SocketCommunication.GetInstance.Send(buffer, 1);
                        }
                    }
                    catch (Exception e)
                    {
                        RPCViewerDnDLog.WriteLogFile("E @ DummyThreadForWebsocket1 : " + e.ToString());
                    }
                    if (App.TestingLogEnable)
                    {
                        RPCViewerDnDLog.WriteLogFile("IsWebSocket1Free : " + App.IsWebSocket1Free);
                    }
                    Thread.Sleep(20000);
                }
            }
            catch (Exception)
            {
                //Do nothing
            }
        }

        /// <summary>
        /// UDP counterpart of the websocket keepalive. Every 20 seconds it sends 0xAB over UDP
        /// while IsUdpSocket1Free is set and the UDP socket reports connected.
        /// </summary>
        public void DummyThreadForUdpsocket(int con = 0)
        {
            try
            {
                Thread.Sleep(20000);
                while (true)
                {                    
                    try
                    {
                        if (con == 0)
                        {
                            if (App.IsUdpSocket1Free && SocketCommunication.GetInstance.CheckIfUdpSock1Connected())
                            {
                                byte[] buffer = new byte[1];
                                buffer[0] = 0xAB;
                                SocketCommunication.GetInstance.Send(buffer, 1, true);
                            }
                            if (App.TestingLogEnable)
                            {
                                RPCViewerDnDLog.WriteLogFile("IsUdpSocket1Free : " + App.IsUdpSocket1Free);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        RPCViewerDnDLog.WriteLogFile("E @ DummyThreadForUdpsocket : " + e.ToString());
                    }
                    Thread.Sleep(20000);
                }
            }
            catch (Exception)
            {
                //Do nothing
            }

        }

        /// <summary>
        /// UDP pairing needs a 64-bit process, disable_ftp2p not set to "1" in RPCSettings.ini, a
        /// Windows host, and feature version 3 or more.
        /// </summary>
        public static bool VersionCheckForUdpSupport()
        {
            if ((System.Environment.Is64BitProcess) && (new IniFile("RPCSettings.ini").Read("disable_ftp2p", "General Settings") != "1") && App.host_OSType == "1" && RPCConstants.m_iFTHostVersion >= 3)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Log API support: Windows hosts with feature version 4 or more, and Mac hosts with 2 or
        /// more.
        /// </summary>
        public bool VersionCheckFor_WEBAPI()
        {
            if ((App.host_OSType == "1" && RPCConstants.m_iFTHostVersion >= 4) || (App.host_OSType == "2" && RPCConstants.m_iFTHostVersion >= 2))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Second control channel support: Windows hosts with 5 or more, and Mac hosts with 3 or
        /// more. A false result is logged.
        /// </summary>
        public bool VersionCheckFor_LAN2Conn()
        {
            if ((App.host_OSType == "1" && RPCConstants.m_iFTHostVersion >= 5) || (App.host_OSType == "2" && RPCConstants.m_iFTHostVersion >= 3))
            {
                return true;
            }
            RPCViewerDnDLog.WriteLogFile("Return False : App.host_OSType - " + App.host_OSType + " // RPCConstants.m_iFTHostVersion - " + RPCConstants.m_iFTHostVersion );
            return false;
        }

        /// <summary>
        /// Mid-transfer UDP switch support: a 64-bit process, a Windows host, and feature version 3
        /// or more.
        /// </summary>
        private bool VersionCheckForUDPReconnectionSupport()
        {
            if (System.Environment.Is64BitProcess == (true) && App.host_OSType == "1" && RPCConstants.m_iFTHostVersion >= 3)
            {
                return true;
            }
            return false;
        }
        #endregion

        #region LAN Part
        /// <summary>
        /// Returns the last IPv4 address listed for this machine's host name, or an empty string
        /// when there is none or the lookup fails.
        /// </summary>
        public string GetLocalIPAddress()
        {
            String localIP = string.Empty;
            try
            {
                var host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (var ip in host.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        localIP = ip.ToString();
                    }
                }
            }
            catch (Exception Ex)
            {
                RPCViewerDnDLog.WriteLogFile("Exception while fetching address: " + Ex.ToString());
            }
            return localIP;
        }

        /// <summary>
        /// Accepts the host's second LAN connection on the listener used for the data connection,
        /// then starts ReceiveForSecondConn, replacing a running one.
        /// </summary>
        public void SecondLanConn()
        {
            RPCViewerDnDLog.WriteLogFile("Launching the Second LAN Channel");
            try
            {
                sListener.Listen(5);
                LANSecondSocket = sListener.Accept();
                RPCViewerDnDLog.WriteLogFile("LAN Second Connection Status: " + LANSecondSocket.Connected);
            }
            catch (Exception ex)
            {
                RPCViewerDnDLog.WriteLogFile("LAN Second Connection Exception : " + ex.ToString());
            }
            if (SecondConnForLan != null && SecondConnForLan.IsAlive)
            {
                SecondConnForLan.Abort();
            }
            SecondConnForLan = new Thread(new ThreadStart(ReceiveForSecondConn));
            SecondConnForLan.SetApartmentState(ApartmentState.STA);
                if (SecondConnForLan != null)
                {
                    SecondConnForLan.Start();
                    RPCViewerDnDLog.WriteLogFile("Launched Second Connection Thread");            
                }
        }
        #endregion

        /// <summary>
        /// Sends the close signal 0x2F on the second channel: one byte on LAN types, or the text
        /// "47" on websocket types. Failures are logged.
        /// </summary>
        public void Send47()
        {
            if (App.connType == 1 || App.connType == 3)
            {
                if (LANSecondSocket != null && LANSecondSocket.Connected)
                {
                    try
                    {
                        byte[] buffer = new byte[1];
                        buffer[0] = 0x2F;
                        LANSecondSocket.Send(buffer, 1, SocketFlags.None);
                        RPCViewerDnDLog.WriteLogFile("Send 47 - Close Host Protocol - LAN");
                    }
                    catch (Exception e)
                    {
                        RPCViewerDnDLog.WriteLogFile("Couldnot send close to Host as the socket was closed : Exception :- " + e.ToString());
                    }
                }
            }

            else if (App.connType == 2 || App.connType == 4 || App.connType == 6)
            {
                if (webSock != null && webSock.isConnected)
                {
                    try
                    {
                        int res = 0x2F;
                        string result = res.ToString();
                        webSock.SendData(result);
                        RPCViewerDnDLog.WriteLogFile("Send 47 - Close Host Protocol - WebSocket");
                    }
                    catch (Exception e)
                    {
                        RPCViewerDnDLog.WriteLogFile("Couldnot send close to Host as the WebSocket was closed : Exception :- " + e.ToString());
                    }
                }
            }
        }
    }
}
