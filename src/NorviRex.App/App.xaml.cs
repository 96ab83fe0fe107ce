using System.Windows;
using NorviRex.App.Services;
using NorviRex.App.ViewModels;
using NorviRex.Core.Logging;

namespace NorviRex.App;

/// <summary>Starts the shell in the main window, and stops the booster and the monitor on exit.</summary>
public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, args) =>
        {
            Log.Error("Unhandled UI exception", args.Exception);
            args.Handled = true;
        };

        var shell = new ShellViewModel();
        new MainWindow { DataContext = shell }.Show();
        await shell.StartAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        AppServices.Booster.Stop();
        AppServices.Monitor.Dispose();
        base.OnExit(e);
    }
}
