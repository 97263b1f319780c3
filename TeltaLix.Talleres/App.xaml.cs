using Microsoft.UI.Xaml;

namespace TeltaLix.Talleres;

/// <summary>The application: its resources, the command line and the main window.</summary>
public partial class App : Application
{
    private Window? window;

    public App()
    {
        InitializeComponent();
        // Handled stays false, so after logging the crash still proceeds.
        UnhandledException += (_, e) => Log.Write($"unhandled: {e.Exception}");
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Skip(1) drops the executable path, which GetCommandLineArgs puts first.
        window = new MainWindow(LaunchOptions.Parse(Environment.GetCommandLineArgs().Skip(1).ToArray()));
        window.Activate();
    }
}
