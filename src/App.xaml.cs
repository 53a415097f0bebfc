/*
 * Starts the WPF application: launched with an install-update package and token, it shows only an
 * update progress screen and exits with the installer's code; otherwise it opens the main window.
 */
using System.Windows;
using DradeVel;

namespace DradeVel.Windows;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Started by the running copy to install an update package and restart.
        if (e.Args is ["--install-update", var package, var token])
        {
            // Keeps the process alive until Shutdown(code) ends it with the installer's exit code,
            // whatever the progress window does.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            UpdateWindow screen = UpdateWindow.ShowProgress(null,
                "Завершаем работу предыдущей версии", null, () => WindowsUpdate.SignalReady(token));
            int code = await WindowsUpdate.InstallAndRestart(package, token,
                phase => screen.SetProgress(phase));
            screen.Finish();
            Shutdown(code);
            return;
        }
        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}
