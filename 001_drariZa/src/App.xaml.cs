using System.Windows;
using System.Windows.Interop;

namespace drariZa;

public partial class App : Application
{
    private void Application_Startup(object sender, StartupEventArgs e)
    {
        SafeRunMode.Initialize(e.Args);
        var startMinimized = e.Args.Any(arg => string.Equals(arg, drariZa.MainWindow.MinimizedArgument, StringComparison.OrdinalIgnoreCase));
        var window = new MainWindow(startMinimized);
        MainWindow = window;
        if (startMinimized)
        {
            // Stays in the tray, but has a handle so it can own dialogs until ShowMainWindow.
            new WindowInteropHelper(window).EnsureHandle();
            return;
        }

        window.Show();
    }
}
