using System.Windows;

namespace LandaLia;

/// <summary>
/// The bar's "Scanner" button: opens the window of the RTL-SDR scanner, or brings it forward.
/// </summary>
public partial class MainWindow
{
    // The scope's feed lives as long as the scanner, so its peak memory and noise reduction
    // settings outlast the window.
    private readonly RadioSpectrumFeed _rtlFeed = new();
    private RtlSdrScannerWindow? _rtlWindow;

    private void Scanner_Click(object sender, RoutedEventArgs e)
    {
        if (_rtlWindow != null)
        {
            _rtlWindow.Activate();
            return;
        }

        _rtlWindow = new RtlSdrScannerWindow(_rtl, _rtlFeed, _settings.RecordRtlTransmissionsToMp3, SetRtlRecording, this);
        _rtlWindow.Closed += (_, _) => _rtlWindow = null;
        _rtlWindow.Show();
    }
}
