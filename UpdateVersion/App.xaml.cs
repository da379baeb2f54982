using System.Windows;

namespace UpdateVersion;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The window is built here so it can receive command-line arguments.
        MainWindow window = new MainWindow(e.Args);
        window.Show();
    }
}
