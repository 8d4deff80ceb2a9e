/*
 * Installs a handler at startup that shows any unhandled UI-thread exception in an error message
 * box and keeps the application running.
 */
using System;
using System.Windows;

namespace LorriVel;

public partial class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        DispatcherUnhandledException += (_, args) =>
        {
            System.Windows.MessageBox.Show(
                "Der CALDEVIK-MiniPlayer hat einen unerwarteten Fehler festgestellt:\n\n" + args.Exception.Message,
                "CALDEVIK-MiniPlayer",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Marking the exception handled stops WPF from shutting the application down after the
            // message box closes.
            args.Handled = true;
        };
    }
}
