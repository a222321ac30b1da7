using System.Windows.Controls;

namespace MacroTrader.Domain
{
    /// <summary>
    /// Interaction logic for DocumentationLinks.xaml
    /// </summary>
    public partial class DocumentationLinks : UserControl
    {
        public DocumentationLinks()
        {
            // Loads the XAML, which holds only an empty Grid.
            this.InitializeComponent();
        }
    }
}
