/*
 * Relays signals between other windows. Terminals post register messages carrying their window
 * handle, and this window keeps each handle in one of two lists. A signal on either channel is
 * reposted to every handle in that channel's list, and then the list is emptied. The message hook
 * is attached once the window handle exists, and a shared mutex keeps the relay to one running
 * instance.
 */
using System.Windows;
using System.Windows.Input;
using System.Collections.Generic;
using VelvaVio;

namespace MacroTraderAgent
{
    /// <summary>
    /// Logique d'interaction pour MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // A zero timeout makes a second instance fail at once instead of waiting, and that
            // instance ends quietly before any window is shown.
            if (!App.mutex.WaitOne(System.TimeSpan.Zero, true)) // if two instances are attempted 
            { System.Environment.Exit(0); }
            InitializeComponent();
        }

        /// <summary>
        /// Channels 1 and 2 work alike on separate lists; handled stays false and zero is returned,
        /// so these messages still reach default processing.
        /// </summary>
        private System.IntPtr WndProc(System.IntPtr hwnd, int msg, System.IntPtr wParam, System.IntPtr lParam, ref bool handled)
        {
            if (msg == Win32.WM_MT_REGME)
            {
                // Removing before adding keeps each handle listed once, so a terminal that
                // registers twice gets a single copy of the next signal.
                this._list_terminals.Remove(wParam); this._list_terminals.Add(wParam);
            }
            else if (msg == Win32.WM_MT_UNREGME) { this._list_terminals.Remove(wParam); }
            else if (msg == Win32.WM_MT_SIGNAL)
            {
                for (int i = 0; i < this._list_terminals.Count; i++)
                {
                    // The signal's wParam and lParam are forwarded unchanged, so each terminal
                    // receives the same payload the sender posted.
                    Win32.PostMessage(this._list_terminals[i], Win32.WM_MT_SIGNAL, wParam, lParam);
                }
                // Clearing after the broadcast makes registration one-shot: a terminal must send
                // its register message again to get the next signal.
                this._list_terminals.Clear();
            }

            else if (msg == Win32.WM_MT_REGME2)
            {
                this._list_terminals2.Remove(wParam); this._list_terminals2.Add(wParam);
            }
            else if (msg == Win32.WM_MT_UNREGME2) { this._list_terminals2.Remove(wParam); }
            else if (msg == Win32.WM_MT_SIGNAL2)
            {
                for (int i = 0; i < this._list_terminals2.Count; i++)
                {
                    Win32.PostMessage(this._list_terminals2[i], Win32.WM_MT_SIGNAL2, wParam, lParam);
                }
                this._list_terminals2.Clear();
            }
            return System.IntPtr.Zero;
        }
        //The Listening to receive Messages below
        protected override void OnSourceInitialized(System.EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The native window handle exists only from this point, so the hook cannot be attached
            // in the constructor.
            System.Windows.Interop.HwndSource hs = System.Windows.PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
            if (hs != null) { hs.AddHook(this.WndProc); }

        }

        private List<System.IntPtr> _list_terminals = new List<System.IntPtr>();
        private List<System.IntPtr> _list_terminals2 = new List<System.IntPtr>();
        private void Window_MouseDoubleClick(object sender, MouseButtonEventArgs e) { }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) { App.mutex.Close(); }

    }
}
