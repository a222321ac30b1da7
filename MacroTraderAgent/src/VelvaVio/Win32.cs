/*
 * Declares user32 imports and the registered message ids that the relay window and the programs
 * talking to it must share.
 */
using System.Runtime.InteropServices;

namespace VelvaVio
{
    public class Win32
    {
        [DllImport("user32", CharSet = CharSet.Auto)]
        public static extern bool PostMessage(System.IntPtr hwnd, int msg, System.IntPtr wparam, System.IntPtr lparam);
        [DllImport("user32", CharSet = CharSet.Auto)]
        public static extern int RegisterWindowMessage(string message);
        /// <summary>
        /// RegisterWindowMessage gives the same id for the same string in every process on the
        /// desktop, so programs that register these names get matching values; the ids are set when
        /// the class is first used.
        /// </summary>
        public static readonly int WM_MT_SIGNAL = RegisterWindowMessage("WM_MT_SIGNAL");
        public static readonly int WM_MT_REGME = RegisterWindowMessage("WM_MT_REGME");
        public static readonly int WM_MT_UNREGME = RegisterWindowMessage("WM_MT_UNREGME");
        public static readonly int WM_MT_SIGNAL2 = RegisterWindowMessage("WM_MT_SIGNAL2");
        public static readonly int WM_MT_REGME2 = RegisterWindowMessage("WM_MT_REGME2");
        public static readonly int WM_MT_UNREGME2 = RegisterWindowMessage("WM_MT_UNREGME2");
        //window information
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern System.IntPtr FindWindowEx(System.IntPtr parentHandle, System.IntPtr childAfter, string className, string windowTitle);
    }

    internal class Win32Api
    {
    }
}
