using System.Management;

namespace RPCViewerDnDUtility.CommonClasses
{
    /// <summary>
    /// Facts about this Windows machine, read through WMI.
    /// </summary>
    public class Machine
    {
        private static Machine instance;

        public static Machine getInstance()
        {
            if (instance == null)
            {
                instance = new Machine();
            }
            return instance;
        }

        /// <summary>
        /// The name of the user logged in at the console, without its domain; string.Empty when
        /// nobody is.
        /// </summary>
        public string getUsername()
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem"))
            {
                foreach (ManagementBaseObject computer in searcher.Get())
                {
                    string userName = computer["UserName"] as string;
                    if (!string.IsNullOrEmpty(userName))
                    {
                        return userName.Substring(userName.LastIndexOf('\\') + 1);
                    }
                }
            }
            return string.Empty;
        }
    }
}
