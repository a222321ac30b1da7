/*
 * Declares Kernel32 and user32 imports for creating a named event, posting and registering window
 * messages and finding windows, and registers two window message ids when the type initializes.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System;

namespace VelvaVio
{
    public class Win32
    {
        /// <summary>
        /// RegisterWindowMessage returns the same id for the same string in every process, so
        /// separate program instances can post these messages to each other.
        /// </summary>
        public static readonly int WM_MT_SHOWME = RegisterWindowMessage("WM_MT_SHOWME");
        public static readonly int WM_MT_CLOSEOLD = RegisterWindowMessage("WM_MT_CLOSEOLD");

        // CreateEvent
        [DllImport("Kernel32.dll")]
        public static extern int CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

        // post message
        [DllImport("user32")]
        public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

        // register message
        [DllImport("user32")]
        public static extern int RegisterWindowMessage(string message);

        // find window
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr FindWindowEx(IntPtr parentHandle, IntPtr childAfter, string className, string windowTitle);

    }

    class Win32Api
    {
        public Win32Api() { }
    }
}
