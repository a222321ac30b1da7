/*
 * Runs the WPF application's start-up and shutdown and routes failures, log lines and socket
 * events to the rest of the program. The constructor and OnStartup register the exception, session
 * and callback handlers before base.OnStartup opens the first window. A named mutex lets only one
 * instance run, and a second one hands focus to the running one. Unhandled errors end in
 * ReportCrash, which writes a text file, opens it and shows a dialog. Socket events are parsed on
 * background threads and update shared connection flags on rockyModel before they go to whichever
 * window is open.
 */
using System.Windows;
using JalsaTra;
using QuariRia;
using System.Threading;
using System.Threading.Tasks;
using MacroTrader.ViewModel;
using System;
using System.Collections.Generic;
using TelteVio;
using System.IO;
using System.Diagnostics;
using System.Xml.Serialization;
using System.Runtime.ExceptionServices;
using System.Security.Permissions;
using System.ComponentModel;

namespace MacroTrader
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public static string AppName = "MacroTrader";
        public static string AppVersion = "v5.3.0";
        /// <summary>
        /// DoCustomEvent sends socket events to loginWindow whenever it is non-null and to
        /// mainWindow otherwise, so these two references decide who receives server traffic.
        /// </summary>
        public static LoginWindow loginWindow;
        public static MainWindow mainWindow;

        public static string AppConfig = Global.GetMTProfileFolder() + "profiles/default.xml";
        /// <summary>
        /// Also used as the folder name under the profile folder where ReportCrash writes its
        /// files.
        /// </summary>
        public static string AppLogPrefix = "logs";

        public static ViewModel.RockyModel rockyModel = new ViewModel.RockyModel();
        public static QuariRiager quariRiager = new QuariRiager(AppLogPrefix);
        
        public static ObterexAsyncClientTcp rockySockClientTcp = new ObterexAsyncClientTcp();

        /// <summary>
        /// WaitOne in OnStartup uses a zero timeout, so it returns at once and fails when another
        /// process holds this named mutex.
        /// </summary>
        public static Mutex mutex = new Mutex(true, "{8F9F0AC4-B9A1-45ed-A8CF-72F04E6BDE8F}");
        public static List<string> listProgress = new List<string>();

        public const int TEST_VERSION = 0;
        public const string SERVER_IP = "server.example";
        public const string SERVER_PORT = "12345";
        public const int POSITIONS_HEIGHT = 0;
        
        // Constructor...
        public App()
        {
            // These handlers are attached in the constructor so that they are in place before any
            // window or startup code can fail.
            Microsoft.Win32.SystemEvents.SessionEnding += new Microsoft.Win32.SessionEndingEventHandler(SystemEvents_SessionEnding);
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            System.Windows.Forms.Application.ThreadException += WinFormApplication_ThreadException;            
        }

        [SecurityPermissionAttribute(SecurityAction.Demand, Flags = SecurityPermissionFlag.ControlAppDomain)]
        protected override void OnStartup(StartupEventArgs e)
        {
            // One instance: a second one posts WM_MT_SHOWME to every top-level window
            // (HWND_BROADCAST), so the running one comes to the front, and ends before its
            // StartupUri window is made.
            if (!mutex.WaitOne(TimeSpan.Zero, true))
            {
                VelvaVio.Win32.PostMessage((IntPtr)0xffff, VelvaVio.Win32.WM_MT_SHOWME, IntPtr.Zero, IntPtr.Zero);
                StartupUri = null;
                Shutdown();
                return;
            }

            // Task exceptions are written at level 100 as well (see
            // TaskScheduler_UnobservedTaskException).
            quariRiager.SetLogLevel(100);
            quariRiager.EnableLogToFile(false);

            AppDomain.CurrentDomain.FirstChanceException += CurrentDomain_FirstChanceException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            Global.CreateShortcut();

            rockyModel.InitDemoItems();

            // Both callbacks are attached before base.OnStartup creates the first window, so log
            // lines and socket events from then on reach onCustomLog and onCustomEvent.
            quariRiager.handlerCustomLog = new QuariRiager.onCustomLog(onCustomLog);
            rockySockClientTcp.handlerCustomEvent = new ObterexAsyncClientTcp.onCustomEvent(onCustomEvent);

            base.OnStartup(e);
        }

        private static void SystemEvents_SessionEnding(object sender, Microsoft.Win32.SessionEndingEventArgs e)
        {
            if (rockyModel != null)
                rockyModel.SaveConfigFile();
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            ReportCrash(e.Exception.Message, e.Exception.StackTrace);
            // Marking the exception handled keeps the dispatcher running after the report instead
            // of ending the application.
            e.Handled = true;
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            // Task exceptions go to the log and are marked observed, with no crash dialog.
            quariRiager.WriteException(e.Exception.Message, e.Exception.StackTrace, 100);
            e.SetObserved();
        }

        private void WinFormApplication_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            ReportCrash(e.Exception.Message, e.Exception.StackTrace);
        }

        private void CurrentDomain_FirstChanceException(object sender, FirstChanceExceptionEventArgs e)
        {
        }
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Exceptions from threads other than the dispatcher end up here, and raising this
            // event does not stop the process from ending.
            ReportCrash(((Exception)e.ExceptionObject).Message, ((Exception)e.ExceptionObject).StackTrace);
        }
        static void ReportCrash(string sMessage, string sStackTrace)
        {
            //// log locally...
            try
            {
                string sLog = sMessage + "\n" + sStackTrace;
                // Converts each bare newline to CRLF, so the message and every stack frame appear
                // on separate lines in a Windows text viewer.
                sLog = sLog.Replace("\n", "\r\n");

                // The file name stamps year, month, day, 24-hour hour, minute and second from
                // Global.GetEstTime().
                string sPath = Global.GetMTProfileFolder() + AppLogPrefix + "\\Critical_" + Global.GetEstTime().ToString("yyyyMMddHHmmss") + ".txt";
                File.WriteAllText(sPath, sLog);

                Process process = new Process();
                process.StartInfo = new ProcessStartInfo(sPath) { UseShellExecute = true };
                // UseShellExecute opens the .txt with the shell's default program. Any failure
                // while writing or opening the file is swallowed, so the dialog below still
                // appears.
                process.Start();
            }
            catch (Exception)
            {

            }
             
            // show message box...
            DialogMsgBox dlg = new DialogMsgBox("Report the problem", "Send the log report to the administrator");
            // The modal dialog appears whether or not the log file was written.
            dlg.ShowDialog();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Closes the server connection before the base shutdown finishes.
            rockySockClientTcp.DisconnectFromServer();
            base.OnExit(e);
        }

        public void onCustomEvent(string sJsonOrg)
        {
            string sJson = sJsonOrg.Clone() as string;

            // Each event gets its own background thread, so the socket callback returns at once
            // and these threads do not keep the process alive at exit. The order in which events
            // are handled is therefore not guaranteed.
            Thread myThread = new Thread(() => DoCustomEvent(sJson));
            myThread.IsBackground = true;
            myThread.Start();
        }

        void DoCustomEvent(string sJson)
        {
            try
            {
                var data = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(sJson);
                string sEvent = data["event"].ToString();

                // Only "error" leaves early. For example, {"event":"close"} clears serverAlive and
                // socketAuthorized and is then forwarded. Any other event name is forwarded
                // unchanged. Bad JSON or a missing "event" key throws, and the exception is logged
                // at level 1.
                if (sEvent == "open") { }
                else if (sEvent == "close")
                {

                }
                else if (sEvent == "error") return;

                if (sEvent == "open")
                {
                    rockyModel.mainModel.serverAlive = true;
                }
                else if (sEvent == "close")
                {
                    rockyModel.mainModel.serverAlive = false;
                    rockyModel.mainModel.socketAuthorized = false;
                }

                if (loginWindow != null)
                {
                    loginWindow.onCustomEvent(sJson);
                }
                else
                {
                    mainWindow.onCustomEvent(sJson);
                }
            }
            catch (Exception e)
            {
                quariRiager.WriteException(e.Message, e.StackTrace, 1);
            }
        }
        
        /// <summary>
        /// Log lines are shown only after mainWindow exists. Any exception is swallowed so that it
        /// never travels back into the logger that raised the callback.
        /// </summary>
        public void onCustomLog(string sMessage, string sTime, string sType, int nLevel, string sStack)
        {
            try
            {
                if (mainWindow != null)
                    mainWindow.onCustomLog(sMessage, sTime, sType, nLevel, sStack);
            }
            catch (Exception)
            {

            }
        }
    }

    /// <summary>
    /// Holds a bindable title and body text for a message box. Each setter raises PropertyChanged,
    /// with its own name passed explicitly, only when the new value differs from the old one.
    /// </summary>
    public class ViewModelMessageBox : INotifyPropertyChanged
    {
        public string _title;
        public string _content;
        public string mbTitle
        {
            get
            {
                return this._title;
            }
            set
            {
                if (this._title != value)
                {
                    this._title = value;
                    OnPropertyChanged("mbTitle");
                }
            }
        }
        public string mbContent
        {
            get
            {
                return this._content;
            }
            set
            {
                if (this._content != value)
                {
                    this._content = value;
                    OnPropertyChanged("mbContent");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // Copying the delegate to a local first means a handler that unsubscribes between the
            // null check and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
