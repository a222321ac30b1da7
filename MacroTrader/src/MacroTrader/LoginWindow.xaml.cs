using System;
using System.Windows;
using MacroTrader.Domain;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MacroTrader
{
    /// <summary>
    /// Signs in to the session server. App routes server events here while this window is open.
    /// </summary>
    public partial class LoginWindow : Window
    {
        MainWindowViewModel model;
        // The password signed in with, kept in memory only for the re-login after a reconnect.
        public static string sSessionPassword = "";

        public LoginWindow()
        {
            DataContext = App.rockyModel.mainModel;
            model = (MainWindowViewModel)DataContext;
            InitializeComponent();
            pwd_password.Password = model.loginPassword;
        }

        public static void SendLogin(string sUsername, string sPassword)
        {
            JObject j = new JObject();
            j.Add("protocol", "login_req");
            j.Add("username", sUsername);
            j.Add("password", sPassword);
            App.rockySockClientTcp.SendJson(j.ToString());
        }

        /// <summary>
        /// Without a session the client connects first; the request goes out on the "open" event.
        /// </summary>
        private void Button_ClickSignIn(object sender, RoutedEventArgs e)
        {
            txt_message.Text = "";
            if (model.serverAlive)
            {
                SendLogin(model.loginUsername, pwd_password.Password);
            }
            else if (!App.rockySockClientTcp.ConnectToServer(App.SERVER_IP, App.SERVER_PORT))
            {
                txt_message.Text = "Server cannot be reached";
            }
        }

        /// <summary>
        /// Server events arrive on a worker thread, so they are handled on the window's own.
        /// </summary>
        public void onCustomEvent(string sJson)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                JObject data = JsonConvert.DeserializeObject<JObject>(sJson);
                string sEvent = data["event"].ToString();
                if (sEvent == "open")
                {
                    SendLogin(model.loginUsername, pwd_password.Password);
                }
                else if (sEvent == "close")
                {
                    txt_message.Text = "Server cannot be reached";
                }
                else if (sEvent == "message")
                {
                    JObject message = JsonConvert.DeserializeObject<JObject>(data["message"].ToString());
                    if ((string)message["protocol"] != "login_res") return;
                    if ((string)message["result"] == "ok")
                    {
                        model.socketAuthorized = true;
                        App.rockyModel.bLoggedIn = true;
                        sSessionPassword = pwd_password.Password;
                        // Without "remember password" the config keeps no password.
                        model.loginPassword = model.settingRememberPassword ? pwd_password.Password : "";
                        Close();
                    }
                    else
                    {
                        txt_message.Text = (string)message["reason"];
                    }
                }
            }));
        }
    }
}
