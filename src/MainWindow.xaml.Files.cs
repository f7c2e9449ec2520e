using System.Windows;

namespace LandaLia;

/// <summary>
/// The bar's buttons for the FTP connection profiles and the file manager.
/// </summary>
public partial class MainWindow
{
    private void Files_Click(object sender, RoutedEventArgs e) => new FileManagerWindow().Show();

    private void FtpConnections_Click(object sender, RoutedEventArgs e) =>
        new FtpProfileManagerWindow { WindowStartupLocation = WindowStartupLocation.CenterScreen }.Show();
}
