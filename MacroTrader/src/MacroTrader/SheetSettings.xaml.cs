/*
 * Code-behind for a settings sheet that binds to the shared main view model, setting it as
 * DataContext before InitializeComponent so the XAML controls inherit it; InitModel and UpdateView
 * do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using JalsaTra;
using MacroTrader.Domain;
namespace MacroTrader
{
    /// <summary>
    /// Interaction logic for SheetSettings.xaml
    /// </summary>
    public partial class SheetSettings : System.Windows.Controls.UserControl
    {
        MainWindowViewModel model;

        public SheetSettings()
        {
            this.DataContext = App.rockyModel.mainModel;
            model = (MainWindowViewModel)this.DataContext;
            InitializeComponent();
        }

        public void InitModel()
        {
        }

        public void UpdateView( bool bRefresh )
        {
        }
    }
}
