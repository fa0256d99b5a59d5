/*
 * Runs either updater mode or the launcher window, and starts update monitoring only after the
 * main window is shown.
 */
using System.Windows;

namespace WoWLauncher
{
    internal sealed class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            if (SelfUpdateService.TryRunUpdaterMode(e.Args))
            {
                // In updater mode no window is created, so the app is shut down explicitly.
                Shutdown();
                return;
            }

            var window = new MainWindow();
            MainWindow = window;
            window.Show();
            SelfUpdateService.StartMonitoring(window);
        }
    }
}
