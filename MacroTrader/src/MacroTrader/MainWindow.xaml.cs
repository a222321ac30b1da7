/*
 * Main window of the program. The constructor binds the window to App.rockyModel.mainModel, adds a
 * tab for each sheet in model.ItemsDemo, shows the shared log, restores the size and log split
 * saved in the model, and starts the agent process. On load it asks for a login once and ends the
 * application if none is made. On closing it writes the geometry back to the model and saves the
 * config file. Alerts and log updates from any thread are queued onto the UI thread.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using JalsaTra;
using MacroTrader.Domain;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MacroTrader
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        MainWindowViewModel model;

        public MainWindow()
        {
            App.mainWindow = this;
            // Set before InitializeComponent so the XAML bindings resolve against mainModel as
            // they are created; model below is the same object.
            DataContext = App.rockyModel.mainModel;
            model = (MainWindowViewModel)DataContext;
            InitializeComponent();

            // Tabs in the order RockyModel.InitDemoItems makes the sheets.
            string[] sHeaders = { "Strategies", "Expert Advisors", "Terminals", "Positions", "Settings", "Auto-Trading" };
            // ItemsDemo may hold at most six sheets, because header i labels sheet i.
            for (int i = 0; i < model.ItemsDemo.Length; i++)
            {
                tab_sheets.Items.Add(new TabItem { Header = sHeaders[i], Content = model.ItemsDemo[i].Content });
            }
            // The grid shows itemsLogs itself, so onCustomLog only has to refresh it after a
            // write.
            dg_logs.ItemsSource = App.quariRiager.vmLog.itemsLogs;

            // A value of 0 means nothing was saved yet, so the size from the XAML stays;
            // Window_Closing stores these fields for the next start.
            if (model.windowWidth > 0) Width = model.windowWidth;
            if (model.windowHeight > 0) Height = model.windowHeight;
            if (model.windowMaximized) WindowState = WindowState.Maximized;
            if (model.splitHeight > 0) row_log.Height = new GridLength(model.splitHeight);

            // The relay agent ships beside MacroTrader.exe and runs along with it.
            try
            {
                Global.CreateProcessCustom(Global.GetRootPath() + "MacroTraderAgent.exe", "MacroTraderAgent");
            }
            catch (Exception ex)
            {
                // A failed start is only logged, and the window still opens.
                Global.PushError("MacroTraderAgent not started: " + ex.Message);
            }
        }

        /// <summary>
        /// A second MacroTrader posts WM_MT_SHOWME before it ends.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The Win32 handle exists only from this point on, so the hook is added here; when
            // there is no HwndSource, no hook is set.
            HwndSource hs = PresentationSource.FromVisual(this) as HwndSource;
            if (hs != null) hs.AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == VelvaVio.Win32.WM_MT_SHOWME)
            {
                Show();
                if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                Activate();
            }
            return IntPtr.Zero;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.rockyModel.bLoggedIn) return;

            App.loginWindow = new LoginWindow { Owner = this };
            App.loginWindow.ShowDialog();
            App.loginWindow = null;
            // ShowDialog returns when the login window closes, so a false flag here means it was
            // closed without a login.
            if (!App.rockyModel.bLoggedIn)
            {
                Application.Current.Shutdown();
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            model.windowMaximized = WindowState == WindowState.Maximized;
            // Size is stored only in the normal state, so a maximized window keeps the last
            // restored size and reopens maximized over it.
            if (WindowState == WindowState.Normal)
            {
                model.windowWidth = (int)ActualWidth;
                model.windowHeight = (int)ActualHeight;
            }
            model.splitHeight = (int)row_log.ActualHeight;
            App.rockyModel.SaveConfigFile();
        }

        /// <summary>
        /// Notices and errors go to the log, which the log grid shows. They come from worker
        /// threads too, so the record is written on the UI thread.
        /// </summary>
        public void AlertNotice(string sMessage)
        {
            Dispatcher.BeginInvoke(new Action(() => App.quariRiager.WriteLine(sMessage, 100)));
        }

        public void AlertError(string sMessage)
        {
            Dispatcher.BeginInvoke(new Action(() => App.quariRiager.WriteException(sMessage, "", 100)));
        }

        public void onCustomLog(string sMessage, string sTime, string sType, int nLevel, string sStack)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                dg_logs.Items.Refresh();
                // Scrolls to the newest record; an empty grid is skipped because it has no last
                // item.
                if (dg_logs.Items.Count > 0) dg_logs.ScrollIntoView(dg_logs.Items[dg_logs.Items.Count - 1]);
            }));
        }

        /// <summary>
        /// Server events once signed in: a reconnect opens a new session, which signs in again with
        /// the user name and the password of this run.
        /// </summary>
        public void onCustomEvent(string sJson)
        {
            JObject data = JsonConvert.DeserializeObject<JObject>(sJson);
            string sEvent = data["event"].ToString();
            if (sEvent == "open")
            {
                LoginWindow.SendLogin(model.loginUsername, LoginWindow.sSessionPassword);
            }
            else if (sEvent == "message")
            {
                // The message field holds JSON as text, so it is parsed a second time.
                JObject message = JsonConvert.DeserializeObject<JObject>(data["message"].ToString());
                if ((string)message["protocol"] == "login_res")
                {
                    // Any result other than ok sets the flag to false.
                    model.socketAuthorized = (string)message["result"] == "ok";
                }
            }
        }
    }
}
