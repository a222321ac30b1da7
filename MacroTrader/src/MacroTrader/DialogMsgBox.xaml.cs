using System.Windows;

namespace MacroTrader
{
    /// <summary>
    /// A question with Yes and No; mbResult tells which closed it ("no" when closed otherwise).
    /// </summary>
    public partial class DialogMsgBox : Window
    {
        public string mbResult = "no";

        public DialogMsgBox(string sTitle, string sContent)
        {
            DataContext = new ViewModelMessageBox { mbTitle = sTitle, mbContent = sContent };
            InitializeComponent();
        }

        private void Button_ClickYes(object sender, RoutedEventArgs e)
        {
            mbResult = "yes";
            Close();
        }

        private void Button_ClickNo(object sender, RoutedEventArgs e)
        {
            mbResult = "no";
            Close();
        }
    }
}
