using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Windows;
using RPCViewerDnDUtility.CommonClasses;

namespace RPCViewerDnDUtility
{
    /// <summary>
    /// Holds the launch values and the transfer state that the window and the transfer classes
    /// share. The viewer that launches the utility hands the values on its command line as
    /// name=value, each setting the public static field of that name.
    /// </summary>
    public partial class App : Application
    {
        public static bool TestingLogEnable, dragAndDrop, CopyAndPaste, H2VdragAndDrop, H2VCopyAndPaste;
        public static bool stopFT, abortFT, H2VStop, H2VFTClose;
        public static bool ISHostMAC, IsHostLinux;
        public static bool IsUdpConnection, IsEnableUdpConnection, IsWebSocket1Free, IsUdpSocket1Free, bSwitchToUdp;
        public static bool V2HReadFailure, V2HPartialTransferFailure, H2VPartialTransferFailure;
        public static bool SuiteReconnect, suiteLaunch, stopProgressOnstopClickFlag;
        public static bool CheckForInsufficientSpace, V2HDestPerIssue, abortInsufficientSpace, AuthFailed;

        // 1 or 3: LAN; 2, 4 or 5: websocket relay.
        public static int connType, port;

        public static string strProductname = string.Empty, hostVersion = string.Empty, multipleCount = string.Empty;
        public static string host_OSType = string.Empty, hostdesc = string.Empty, decodedhostdesc = string.Empty;
        public static string hostMacID = string.Empty, MACID = string.Empty, connFromMacIdOrHostdesc = string.Empty;
        public static string proxy = string.Empty, proxyTopic = string.Empty, token = string.Empty, IP = string.Empty;
        public static string dragDropPath = string.Empty, readPathList = string.Empty, dropPath = string.Empty, CurrentPath = string.Empty;
        public static string ViewerLocalIP = string.Empty, ViewerPublicIP = string.Empty, ViewerHostDec = string.Empty, HostPublicIP = string.Empty;

        // Transfer-log entries (FileDetails as JSON) waiting to be posted to the web API.
        public static List<string> JsonArray = new List<string>();

        protected override void OnStartup(StartupEventArgs e)
        {
            foreach (string arg in e.Args)
            {
                try
                {
                    int separator = arg.IndexOf('=');
                    FieldInfo field = typeof(App).GetField(arg.Substring(0, separator), BindingFlags.Public | BindingFlags.Static);
                    field.SetValue(null, Convert.ChangeType(arg.Substring(separator + 1), field.FieldType, CultureInfo.InvariantCulture));
                }
                catch (Exception ex)
                {
                    // Only the name is logged: a value such as the token stays out of the log.
                    RPCViewerDnDLog.WriteLogFile("Argument ignored [" + arg.Split('=')[0] + "]: " + ex.GetType().Name);
                }
            }
            base.OnStartup(e);
        }

        public static bool PingHost(string host)
        {
            using (Ping ping = new Ping())
            {
                return ping.Send(host).Status == IPStatus.Success;
            }
        }
    }
}
