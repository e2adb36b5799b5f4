/*
 * Wraps the shell's progress dialog behind plain properties. Each setter stores its value in a
 * field and forwards it to the COM object only while one exists, so values set while no dialog is
 * open are held for the next ShowDialog. ShowDialog also fetches the dialog's window handle, which
 * BringFront uses to raise the window; CloseDialog stops the dialog, releases the COM object and
 * clears both fields.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace RPCViewerDnDUtility.CommonClasses
{
    /// <summary>
    /// The Windows shell progress dialog (IProgressDialog, CLSID_ProgressDialog) that shows an H2V
    /// transfer. The COM object is made in ShowDialog, so an instance can be created early, and
    /// the values set before ShowDialog are applied then.
    /// </summary>
    public class NativeProgressDialog
    {
        [Flags]
        public enum PROGDLG : uint
        {
            PROGDLG_NORMAL = 0x00000000,
            PROGDLG_MODAL = 0x00000001,
            PROGDLG_AUTOTIME = 0x00000002,
            PROGDLG_NOTIME = 0x00000004,
            PROGDLG_NOMINIMIZE = 0x00000008,
            PROGDLG_NOPROGRESSBAR = 0x00000010,
            PROGDLG_MARQUEEPROGRESS = 0x00000020,
            PROGDLG_NOCANCEL = 0x00000040
        }

        /// <summary>
        /// Method order must match the interface's vtable, because the runtime calls each method by
        /// its slot, not its name; reordering these breaks every call.
        /// </summary>
        [ComImport, Guid("EBBC7C04-315E-11d2-B62F-006097DF5BD4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IProgressDialog
        {
            void StartProgressDialog(IntPtr hwndParent, [MarshalAs(UnmanagedType.IUnknown)] object punkEnableModless, PROGDLG dwFlags, IntPtr pvResevered);
            void StopProgressDialog();
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pwzTitle);
            void SetAnimation(IntPtr hInstAnimation, ushort idAnimation);
            /// <summary>
            /// The native BOOL is returned as it is instead of being treated as an HRESULT.
            /// </summary>
            [PreserveSig]
            [return: MarshalAs(UnmanagedType.Bool)]
            bool HasUserCancelled();
            void SetProgress(uint dwCompleted, uint dwTotal);
            void SetProgress64(ulong ullCompleted, ulong ullTotal);
            void SetLine(uint dwLineNum, [MarshalAs(UnmanagedType.LPWStr)] string pwzString, [MarshalAs(UnmanagedType.Bool)] bool fCompactPath, IntPtr pvResevered);
            void SetCancelMsg([MarshalAs(UnmanagedType.LPWStr)] string pwzCancelMsg, IntPtr pvResevered);
            void Timer(uint dwTimerAction, IntPtr pvResevered);
        }

        /// <summary>
        /// Queried on the dialog object only to obtain its window handle.
        /// </summary>
        [ComImport, Guid("00000114-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IOleWindow
        {
            void GetWindow(out IntPtr phwnd);
            void ContextSensitiveHelp([MarshalAs(UnmanagedType.Bool)] bool fEnterMode);
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        private static readonly Guid CLSID_ProgressDialog = new Guid("F8383852-FCD3-11d1-A6B9-006097DF5BD4");
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        private const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_SHOWWINDOW = 0x0040;

        /// <summary>
        /// Null until ShowDialog and again after CloseDialog; every forwarding setter checks it
        /// with ?. so calls in those states only store the value.
        /// </summary>
        private IProgressDialog m_dialog;
        private IntPtr m_hwndDialog = IntPtr.Zero;
        private string m_strTitle = string.Empty, m_strCancelMessage = string.Empty;
        private readonly string[] m_strLines = { string.Empty, string.Empty, string.Empty };
        /// <summary>
        /// A default maximum of 100 lets Value act as a percentage unless Maximum is set.
        /// </summary>
        private uint m_nValue = 0, m_nMaximum = 100;

        public bool IsTransferCompleted { get; set; }

        public string Title
        {
            get { return m_strTitle; }
            set { m_strTitle = value; m_dialog?.SetTitle(value); }
        }

        public string CancelMessage
        {
            get { return m_strCancelMessage; }
            set { m_strCancelMessage = value; m_dialog?.SetCancelMsg(value, IntPtr.Zero); }
        }

        public string Line1 { get { return m_strLines[0]; } set { SetLine(1, value); } }
        public string Line2 { get { return m_strLines[1]; } set { SetLine(2, value); } }
        public string Line3 { get { return m_strLines[2]; } set { SetLine(3, value); } }

        public uint Maximum
        {
            get { return m_nMaximum; }
            set { m_nMaximum = value; m_dialog?.SetProgress(m_nValue, m_nMaximum); }
        }

        public uint Value
        {
            get { return m_nValue; }
            set { m_nValue = value; m_dialog?.SetProgress(m_nValue, m_nMaximum); }
        }

        public bool HasUserCancelled
        {
            // False before ShowDialog and after CloseDialog, when there is no dialog to cancel.
            get { return m_dialog != null && m_dialog.HasUserCancelled(); }
        }

        public void ShowDialog(PROGDLG flags)
        {
            // A second call while the dialog is open does nothing, so the flags of that later call
            // are ignored.
            if (m_dialog != null)
            {
                return;
            }
            m_dialog = (IProgressDialog)Activator.CreateInstance(Type.GetTypeFromCLSID(CLSID_ProgressDialog));
            m_dialog.SetTitle(m_strTitle);
            m_dialog.SetCancelMsg(m_strCancelMessage, IntPtr.Zero);
            for (int i = 0; i < m_strLines.Length; i++)
            {
                m_dialog.SetLine((uint)(i + 1), m_strLines[i], false, IntPtr.Zero);
            }
            // The parent handle is zero, so the dialog has no owner window.
            m_dialog.StartProgressDialog(IntPtr.Zero, null, flags, IntPtr.Zero);
            // Set after starting so any Value and Maximum stored earlier are shown.
            m_dialog.SetProgress(m_nValue, m_nMaximum);
            ((IOleWindow)m_dialog).GetWindow(out m_hwndDialog);
        }

        /// <summary>
        /// Brings the dialog's window to the front once the shell shows it; run on its own thread
        /// after ShowDialog.
        /// </summary>
        public void BringFront()
        {
            // Copied once, so the loop and the calls after it work on one handle even if
            // CloseDialog clears the field meanwhile.
            IntPtr hwnd = m_hwndDialog;
            // Waits up to 50 × 100 ms, about five seconds, for the window to become visible, then
            // raises it even if it never showed; with no handle nothing is done.
            for (int attempt = 0; attempt < 50 && hwnd != IntPtr.Zero && !IsWindowVisible(hwnd); attempt++)
            {
                Thread.Sleep(100);
            }
            if (hwnd != IntPtr.Zero)
            {
                // HWND_TOPMOST keeps the dialog above other windows, while position and size stay
                // as the shell chose.
                SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
                SetForegroundWindow(hwnd);
            }
        }

        public void CloseDialog()
        {
            if (m_dialog != null)
            {
                m_dialog.StopProgressDialog();
                // Drops every runtime reference at once, including the one used for the IOleWindow
                // cast, so the object is released; nulling the field afterwards turns later setter
                // calls into stores only.
                Marshal.FinalReleaseComObject(m_dialog);
                m_dialog = null;
                m_hwndDialog = IntPtr.Zero;
            }
        }

        private void SetLine(uint lineNumber, string text)
        {
            // lineNumber is 1 to 3, as the shell numbers the lines, and the array index is one
            // less.
            m_strLines[lineNumber - 1] = text;
            m_dialog?.SetLine(lineNumber, text, false, IntPtr.Zero);
        }
    }
}
