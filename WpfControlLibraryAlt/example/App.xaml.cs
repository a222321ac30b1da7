using System.Windows;

namespace WpfControlLibraryAltExample
{
    public partial class App : Application
    {
    }
}
