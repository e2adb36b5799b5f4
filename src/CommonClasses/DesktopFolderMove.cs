/*
 * Moves the desktop icon of a newly created item to the spot where the mouse pointer is.
 * MoveDEsktopFolder records the pointer first, asks the shell to refresh the desktop folder, finds
 * the desktop list view through FindDesktopListView, then polls FindItem for the item's label
 * before sending the list view the new position. FindItem reads each label by writing an LVITEM
 * into memory allocated inside the list view's own process, because the list view fills its text
 * into a buffer there, and it releases that memory and the process handle before returning.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace RPCViewerDnDUtility.CommonClasses
{
    /// <summary>
    /// Places the desktop icon of an item that an H2V drop has just created on the desktop where
    /// the user dropped it, at the mouse pointer. The desktop's icons are the items of Explorer's
    /// SysListView32 under SHELLDLL_DefView; their texts are read through a buffer in Explorer's
    /// process, which must have this process's bitness.
    /// </summary>
    public static class DesktopFolderMove
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Sequential layout matters: the list view reads this struct from Explorer's memory field
        /// by field, and its marshalled size sets where FindItem places the text buffer, so adding
        /// or reordering fields shifts that buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LVITEM
        {
            public uint mask;
            public int iItem;
            public int iSubItem;
            public uint state;
            public uint stateMask;
            public IntPtr pszText;
            public int cchTextMax;
            public int iImage;
            public IntPtr lParam;
            public int iIndent;
            public int iGroupId;
            public uint cColumns;
            public IntPtr puColumns;
            public IntPtr piColFmt;
            public int iGroup;
        }

        private const uint SHCNE_UPDATEDIR = 0x00001000, SHCNF_PATHW = 0x0005, SHCNF_FLUSH = 0x1000;
        private const int LVM_GETITEMCOUNT = 0x1004, LVM_SETITEMPOSITION = 0x100F, LVM_GETITEMTEXTW = 0x1073;
        private const uint LVIF_TEXT = 0x0001;
        private const uint PROCESS_VM_OPERATION = 0x0008, PROCESS_VM_READ = 0x0010, PROCESS_VM_WRITE = 0x0020;
        private const uint MEM_COMMIT = 0x1000, MEM_RESERVE = 0x2000, MEM_RELEASE = 0x8000, PAGE_READWRITE = 0x04;
        /// <summary>
        /// Capacity of the label buffer in UTF-16 characters; the remote block and the local copy
        /// hold twice this many bytes, and a label that does not fit is truncated and cannot match
        /// a longer name.
        /// </summary>
        private const int TextChars = 260;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern void SHChangeNotify(uint wEventId, uint uFlags, string dwItem1, IntPtr dwItem2);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT lpPoint);

        [DllImport("user32.dll")]
        private static extern bool ScreenToClient(IntPtr hWnd, ref POINT lpPoint);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, uint dwProcessId);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr VirtualAllocEx(IntPtr hProcess, IntPtr lpAddress, UIntPtr dwSize, uint flAllocationType, uint flProtect);

        [DllImport("kernel32.dll")]
        private static extern bool VirtualFreeEx(IntPtr hProcess, IntPtr lpAddress, UIntPtr dwSize, uint dwFreeType);

        [DllImport("kernel32.dll")]
        private static extern bool WriteProcessMemory(IntPtr hProcess, IntPtr lpBaseAddress, ref LVITEM lpBuffer, UIntPtr nSize, out UIntPtr lpNumberOfBytesWritten);

        [DllImport("kernel32.dll")]
        private static extern bool ReadProcessMemory(IntPtr hProcess, IntPtr lpBaseAddress, byte[] lpBuffer, UIntPtr nSize, out UIntPtr lpNumberOfBytesRead);

        /// <summary>
        /// Moves the desktop icon labelled name, of an item just created in desktopPath, to the
        /// mouse pointer, waiting briefly for the desktop to show it.
        /// </summary>
        public static void MoveDEsktopFolder(string name, string desktopPath)
        {
            // The pointer is read before the refresh and the polling, so the icon lands where the
            // drop happened even if the mouse moves during the wait.
            POINT dropPoint;
            GetCursorPos(out dropPoint);
            // Tells the shell the desktop folder changed; with the flush flag the call waits for
            // the notice to be handled, so the new item can appear in the list view sooner.
            SHChangeNotify(SHCNE_UPDATEDIR, SHCNF_PATHW | SHCNF_FLUSH, desktopPath, IntPtr.Zero);
            IntPtr listView = FindDesktopListView();
            if (listView == IntPtr.Zero)
            {
                RPCViewerDnDLog.WriteLogFile("MoveDEsktopFolder: desktop list view not found");
                return;
            }
            // Up to 20 attempts 100 ms apart, about two seconds, for the icon to appear; each
            // attempt reads every label again through FindItem.
            for (int attempt = 0; attempt < 20; attempt++)
            {
                int index = FindItem(listView, name);
                if (index >= 0)
                {
                    // LVM_SETITEMPOSITION takes coordinates relative to the list view, so the
                    // screen point is converted first; this runs once since the method returns
                    // right after.
                    ScreenToClient(listView, ref dropPoint);
                    // lParam packs Y into the high 16 bits and X into the low 16 bits, X masked so
                    // a negative value does not spill into Y; for X=300, Y=150 it is (150<<16)|300
                    // = 9830700.
                    SendMessage(listView, LVM_SETITEMPOSITION, new IntPtr(index), new IntPtr((dropPoint.Y << 16) | (dropPoint.X & 0xFFFF)));
                    RPCViewerDnDLog.WriteLogFile("MoveDEsktopFolder: [" + name + "] placed at " + dropPoint.X + "," + dropPoint.Y);
                    return;
                }
                Thread.Sleep(100);
            }
            RPCViewerDnDLog.WriteLogFile("MoveDEsktopFolder: [" + name + "] not found on the desktop");
        }

        private static IntPtr FindDesktopListView()
        {
            // Normally the view is a child of the Progman window.
            IntPtr defView = FindWindowEx(FindWindow("Progman", null), IntPtr.Zero, "SHELLDLL_DefView", null);
            // With a changing wallpaper the view lives under one of the WorkerW windows instead.
            IntPtr worker = IntPtr.Zero;
            // Each FindWindowEx call continues after the previous WorkerW, so the loop visits the
            // top-level WorkerW windows in turn until one holds the view or none are left.
            while (defView == IntPtr.Zero && (worker = FindWindowEx(IntPtr.Zero, worker, "WorkerW", null)) != IntPtr.Zero)
            {
                defView = FindWindowEx(worker, IntPtr.Zero, "SHELLDLL_DefView", null);
            }
            // Zero when no view is found, in which case the caller logs and gives up.
            return defView == IntPtr.Zero ? IntPtr.Zero : FindWindowEx(defView, IntPtr.Zero, "SysListView32", null);
        }

        private static int FindItem(IntPtr listView, string name)
        {
            uint processId;
            GetWindowThreadProcessId(listView, out processId);
            // Rights to allocate, write and read memory in Explorer's process are needed; without
            // them the item counts as not found.
            IntPtr process = OpenProcess(PROCESS_VM_OPERATION | PROCESS_VM_READ | PROCESS_VM_WRITE, false, processId);
            if (process == IntPtr.Zero)
            {
                return -1;
            }
            int itemSize = Marshal.SizeOf(typeof(LVITEM));
            // One block holds the LVITEM followed by the text buffer, itemSize plus 520 bytes;
            // pszText points into this block, an address that is valid in Explorer's process, not
            // in this one.
            IntPtr remote = VirtualAllocEx(process, IntPtr.Zero, new UIntPtr((uint)(itemSize + TextChars * 2)), MEM_COMMIT | MEM_RESERVE, PAGE_READWRITE);
            try
            {
                if (remote == IntPtr.Zero)
                {
                    return -1;
                }
                byte[] text = new byte[TextChars * 2];
                int count = SendMessage(listView, LVM_GETITEMCOUNT, IntPtr.Zero, IntPtr.Zero).ToInt32();
                for (int i = 0; i < count; i++)
                {
                    // Only the text is asked for; cchTextMax tells the list view how many
                    // characters the remote buffer can take.
                    LVITEM item = new LVITEM { mask = LVIF_TEXT, iItem = i, pszText = remote + itemSize, cchTextMax = TextChars };
                    UIntPtr done;
                    WriteProcessMemory(process, remote, ref item, new UIntPtr((uint)itemSize), out done);
                    // The return value is the number of characters copied, which bounds the bytes
                    // decoded below, since the rest of the buffer may still hold an earlier,
                    // longer label.
                    int length = SendMessage(listView, LVM_GETITEMTEXTW, new IntPtr(i), remote).ToInt32();
                    ReadProcessMemory(process, remote + itemSize, text, new UIntPtr((uint)text.Length), out done);
                    // The comparison ignores case, so the first label equal to name in any casing
                    // is taken.
                    if (string.Equals(Encoding.Unicode.GetString(text, 0, Math.Min(length, TextChars) * 2), name, StringComparison.OrdinalIgnoreCase))
                    {
                        return i;
                    }
                }
                return -1;
            }
            finally
            {
                if (remote != IntPtr.Zero)
                {
                    // With MEM_RELEASE the size must be zero, and the whole block is freed.
                    VirtualFreeEx(process, remote, UIntPtr.Zero, MEM_RELEASE);
                }
                // The handle is closed on every path once OpenProcess succeeded, including the
                // early return when the allocation failed.
                CloseHandle(process);
            }
        }
    }
}
