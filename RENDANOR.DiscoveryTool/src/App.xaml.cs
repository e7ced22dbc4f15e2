using System.Windows;

namespace RENDANOR.DiscoveryTool
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The main window opens through StartupUri in App.xaml, not here.
        /// </summary>
        public App()
        {
        }
    }
}
