using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace LandaLia;

/// <summary>
/// The window's streaming tab: the scanner's audio on a local player page, or on the internet
/// through a tunnel. The bar owns the streaming, so it outlasts the window.
/// </summary>
public partial class RtlSdrScannerWindow
{
    private readonly MainWindow _bar;

    private void ShowStreaming()
    {
        StreamLocalBox.Text = _bar.RtlStreamingLocalUrl ?? "";
        StreamInternetBox.Text = _bar.RtlStreamingInternetUrl ?? "";
        StreamPasswordBox.Text = _bar.RtlStreamingWebPassword;
        StreamStatusText.Text = _bar.IsRtlStreaming ? "Streaming." : "Not streaming.";
    }

    private void ShowReceiverSettings()
    {
        SquelchSlider.Value = _rtl.Options.GlobalSquelchDb;
        SquelchText.Text = $"{_rtl.Options.GlobalSquelchDb:F1} dB";
        GainSlider.Value = (_rtl.Options.TunerGainTenthsDb ?? 0) / 10.0;
        GainText.Text = _rtl.Options.TunerGainTenthsDb is { } gain ? $"{gain / 10.0:F1} dB" : "AUTO";
        AgcBox.IsChecked = _rtl.Options.EnableRtlAgc;
    }

    /// <summary>Shows the receiver settings the player page sent; the bar calls it from the streamer's thread once it has applied them.</summary>
    internal void ReceiverSettingsReceived() => Dispatcher.BeginInvoke(() =>
    {
        // Applied already, so the controls' change events do nothing meanwhile.
        _ready = false;
        ShowReceiverSettings();
        _ready = true;
    });

    private void StreamUser_LostFocus(object sender, RoutedEventArgs e)
    {
        if (StreamUserBox.Text.Trim() != _bar.InternetScannerUserName) _bar.InternetScannerUserName = StreamUserBox.Text.Trim();
    }

    private async void StreamLocal_Click(object sender, RoutedEventArgs e) => await StartStreamingAsync(false);

    private async void StreamTunnel_Click(object sender, RoutedEventArgs e) => await StartStreamingAsync(true);

    private async Task StartStreamingAsync(bool withTunnel)
    {
        StreamingPanel.IsEnabled = false;
        StreamStatusText.Text = withTunnel ? "Starting with the tunnel..." : "Starting...";
        try
        {
            var address = await _bar.StartRtlStreamingAsync(withTunnel);
            ShowStreaming();
            StreamStatusText.Text = "Streaming: " + address;
        }
        catch (Exception ex)
        {
            ShowStreaming();
            StreamStatusText.Text = "Not started: " + ex.Message;
        }
        finally
        {
            StreamingPanel.IsEnabled = true;
        }
    }

    private async void StreamStop_Click(object sender, RoutedEventArgs e)
    {
        StreamingPanel.IsEnabled = false;
        try
        {
            await _bar.StopRtlStreamingAsync();
            ShowStreaming();
        }
        catch (Exception ex)
        {
            StreamStatusText.Text = "Not stopped cleanly: " + ex.Message;
        }
        finally
        {
            StreamingPanel.IsEnabled = true;
        }
    }

    private void OpenStreamAddress_Click(object sender, RoutedEventArgs e)
    {
        if (((Button)sender).Tag is not string { Length: > 0 } address) return;
        try
        {
            Process.Start(new ProcessStartInfo(address) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StreamStatusText.Text = "Not opened: " + ex.Message;
        }
    }
}
