using System.Windows;

namespace WpfControlLibraryAltExample
{
    /// <summary>
    /// Hosts one panel of each kind and shows the panel's flags after each of its routed events.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void Fader_Changed(object sender, RoutedEventArgs e)
        {
            txt_fader.Text = e.RoutedEvent.Name + ": sell=" + fader.gb_enable_sell + " buy=" + fader.gb_enable_buy
                + " all=" + fader.gb_enable_all + " absolute=" + fader.gb_absolute;
        }

        private void Retracement_Changed(object sender, RoutedEventArgs e)
        {
            txt_retracement.Text = e.RoutedEvent.Name + ": go1=" + retracement.gb_go_1 + " go2=" + retracement.gb_go_2
                + " all=" + retracement.gb_go_all + " sell=" + retracement.gb_enable_sell + " buy=" + retracement.gb_enable_buy;
        }
    }
}
