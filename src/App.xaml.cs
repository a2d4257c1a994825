using System.Windows;

namespace MS3_Patch
{
    /// <summary>
    /// The start: creates the main window, shows it and brings it to the foreground.
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            MainWindow window = new MainWindow();
            window.Show();
            window.BringToForeground();
        }
    }
}
