using System.Windows;

namespace LandaLia
{
    public partial class MyApp : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // A restarted taskbar waits here until its predecessor has exited, before it touches
            // settings or the screen. A malformed handoff stops startup.
            try
            {
                TaskbarRestartHandoff.WaitForPreviousInstance(e.Args);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "LandaLia", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
                return;
            }

            var settings = SettingsManager.Load();
            MainWindow = new MainWindow(settings);
            MainWindow.Show();
        }
    }
}
