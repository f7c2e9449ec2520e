using System.Windows;
using LandaLia.MediaTools;

namespace LandaLia;

/// <summary>
/// Opens the media converter from the bar.
/// </summary>
public partial class MainWindow
{
    private void Media_Click(object sender, RoutedEventArgs e) => new MediaConverterWindow().Show();
}
