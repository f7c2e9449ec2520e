/*
 * Shows the result of a version check, with a download button only when an update is available,
 * and closes itself after 30 seconds in that case or after 8 seconds otherwise. Every way the
 * window closes (close button, timer or a successful download start) raises Closed, which stops
 * the timer so it cannot tick on a closed window.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;

namespace LandaLia;

// Small window that reports the result of the version check and closes itself after a while.
public partial class VersionNotificationWindow : Window
{
    private readonly string _downloadUrl;
    private readonly DispatcherTimer _closeTimer;

    public VersionNotificationWindow(string message, string downloadUrl, bool updateAvailable)
    {
        InitializeComponent();
        MessageText.Text = message;
        _downloadUrl = downloadUrl;
        DownloadButton.Visibility = updateAvailable ? Visibility.Visible : Visibility.Collapsed;
        _closeTimer = new DispatcherTimer
        {
            Interval = updateAvailable ? TimeSpan.FromSeconds(30) : TimeSpan.FromSeconds(8)
        };
        _closeTimer.Tick += CloseTimer_Tick;
        _closeTimer.Start();
        Closed += VersionNotificationWindow_Closed;
    }

    private void DownloadButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets the shell open the download address with its default handler;
            // if the start throws, the window stays open and the error box is shown instead.
            Process.Start(new ProcessStartInfo { FileName = _downloadUrl, UseShellExecute = true });
            Close();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("The installer could not be opened.\n\n" + ex.Message,
                "Download Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    private void CloseTimer_Tick(object? sender, EventArgs e) => Close();
    private void VersionNotificationWindow_Closed(object? sender, EventArgs e) => _closeTimer.Stop();
}
