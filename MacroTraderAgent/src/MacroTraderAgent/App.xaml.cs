using System.Threading;
using System.Windows;

namespace MacroTraderAgent
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Named apart from MacroTrader's own mutex, so the agent starts while MacroTrader runs and
        /// only a second agent is refused.
        /// </summary>
        public static Mutex mutex = new Mutex(true, "{5D2E7A1C-3B84-4F0E-9C61-A7F2D84B6E19}");
    }
}
