/*
 * Starts the application only as a single elevated instance, signalling an already running
 * instance otherwise, and shows unhandled UI-thread exceptions in message boxes.
 */
using System.Windows;

namespace VpnApp;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        if (!SingleInstance.TryAcquire())
        {
            SingleInstance.SignalShowExisting();
            Shutdown();
            return;
        }

        // This instance exits whether or not the elevated copy started.
        if (!AdminHelper.IsRunningAsAdmin())
        {
            AdminHelper.TryRelaunchAsAdmin();
            Shutdown();
            return;
        }

        DispatcherUnhandledException += (_, args) =>
        {
            // Shows the innermost exception's message; setting Handled keeps the application
            // running.
            var ex = args.Exception;
            while (ex.InnerException is not null) ex = ex.InnerException;
            MessageBox.Show(ex.Message, "VektorVPN — ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };

        base.OnStartup(e);
    }
}
