/*
 * Runs sign-in and the main window in a loop, and logs any exception that nothing else caught.
 * Startup first hooks the UI, process and task exception events, then shows the login dialog, may
 * run an update check, and opens the main window. When that window closes, _returnToLoginRequested
 * decides between shutting down and starting again at login. Session holds the signed-in session
 * in between.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using SytaNo.Models;
using SytaNo.Services;

namespace SytaNo;

public partial class App : Application
{
    private bool _returnToLoginRequested;

    public static AppSession? Session { get; private set; }

    protected override async void OnStartup(StartupEventArgs e)
    {
        DispatcherUnhandledException += (_, args) =>
        {
            _ = AppLog.WriteAsync("FATAL", "Unhandled UI exception", args.Exception);
            // A failure while a window is closing is still logged, but no message box is shown for
            // it.
            if (args.Exception is not InvalidOperationException ||
                !args.Exception.Message.Contains("while a Window is closing", StringComparison.OrdinalIgnoreCase))
            {
                if (!Dispatcher.HasShutdownStarted)
                {
                    MessageBox.Show(
                        "An unexpected error occurred. Details were written to:\n" + AppLog.CurrentPath,
                        "DorbeVio",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }

            // Marking the exception handled keeps the application running after the message.
            args.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            _ = AppLog.WriteAsync("FATAL", "Unhandled process exception", args.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            _ = AppLog.WriteAsync("ERROR", "Unobserved task exception", args.Exception);
            args.SetObserved();
        };
        base.OnStartup(e);
        await ShowLoginAndMainAsync(checkForUpdates: true);
    }

    private async Task ShowLoginAndMainAsync(bool checkForUpdates)
    {
        var login = new LoginWindow();
        MainWindow = login;
        // Cancelling login or getting no session ends the application.
        if (login.ShowDialog() != true || login.Session is null)
        {
            Shutdown();
            return;
        }

        Session = login.Session;
        var updates = new AppUpdateService(Session.ApiBaseUri);
        // The update check runs only on first startup and only when the process has no package
        // identity. A true result shuts down instead of opening the main window.
        if (checkForUpdates && !PackageIdentity.IsPackaged && await updates.CheckAndInstallAsync())
        {
            Shutdown();
            return;
        }

        var main = new MainWindow();
        MainWindow = main;
        main.Closed += async (_, _) =>
        {
            if (!_returnToLoginRequested)
            {
                Shutdown();
                return;
            }

            // Clear the flag before the next round, so the next main window closes the app unless
            // a return is requested again.
            _returnToLoginRequested = false;
            Session = null;
            await ShowLoginAndMainAsync(checkForUpdates: false);
        };
        main.Show();
    }

    internal void ReturnToLogin(MainWindow mainWindow)
    {
        // A return that is already in progress makes repeat calls do nothing.
        if (_returnToLoginRequested)
        {
            return;
        }

        _returnToLoginRequested = true;
        mainWindow.Close();
    }
}
