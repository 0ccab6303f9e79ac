/*
 * Starts the application with its main window, unless another process with the name given below is
 * already running.
 */
using System.Diagnostics;
using System.Windows;

namespace MoviNeoServerUpdater
{
    class Startup
    {
        [System.STAThreadAttribute()]
        static void Main()
        {
            Process[] pname = Process.GetProcessesByName("MoviNeoServerUpdater");
            bool firstInstance = true;
            // The list includes this process too, so more than one entry means another copy is
            // already running.
            if (pname != null && pname.Length > 1)
            {
                firstInstance = false;
            }

            if (firstInstance)
            {
                App app = new App();
                app.MainWindow = new MainWindow();
                app.MainWindow.Show();
                app.Run();
            }
        }
    }
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
