using System.Windows;

namespace LandaLia;

/// <summary>
/// The bar's SDRplay scanner: the "Scanner" button opens its window when the detector picks an
/// SDRplay receiver, and its transmissions are recorded to MP3 while the window's RECORD MP3 is on.
/// </summary>
public partial class MainWindow
{
    // Like the RTL-SDR scanner and its scope's feed, these belong to the bar and outlast the window.
    private readonly SdrPlayFeatureScanner _sdrPlay = new();
    private readonly RadioSpectrumFeed _sdrPlayFeed = new();
    private SdrPlayScannerWindow? _sdrPlayWindow;
    private SdrPlaySdrTransmissionRecorder? _sdrPlayRecorder;

    /// <summary>
    /// Opens the SDRplay scanner window, or brings it forward, when the detector picks an SDRplay
    /// receiver (SdrPlayFirst); false leaves the button to the RTL-SDR window.
    /// </summary>
    private async Task<bool> OpenSdrPlayScannerIfChosenAsync(UIElement button)
    {
        if (_sdrPlayWindow != null)
        {
            _sdrPlayWindow.Activate();
            return true;
        }

        // The detector blocks while the drivers enumerate, so it runs off the UI thread; the
        // button waits meanwhile, so a second click opens no second window.
        button.IsEnabled = false;
        var detection = await SdrDeviceDetector.DetectAsync();
        button.IsEnabled = true;
        if (detection.SelectedDevice is not { DeviceType: SdrDeviceType.SdrPlayRsp1B } device)
            return false;

        _sdrPlayWindow = new SdrPlayScannerWindow(_sdrPlay, _sdrPlayFeed, device.Index, _sdrPlayRecorder != null, SetSdrPlayRecording);
        _sdrPlayWindow.Closed += (_, _) => _sdrPlayWindow = null;
        _sdrPlayWindow.Show();
        return true;
    }

    /// <summary>Switches recording on or off; no setting keeps the choice past the session.</summary>
    private void SetSdrPlayRecording(bool enabled)
    {
        if (enabled == (_sdrPlayRecorder != null))
            return;

        if (enabled)
        {
            _sdrPlayRecorder = new SdrPlaySdrTransmissionRecorder();
            _sdrPlay.AudioSamplesAvailable += SdrPlay_AudioForRecorder;
            _sdrPlay.SignalLost += SdrPlay_SignalLostForRecorder;
            return;
        }

        _sdrPlay.AudioSamplesAvailable -= SdrPlay_AudioForRecorder;
        _sdrPlay.SignalLost -= SdrPlay_SignalLostForRecorder;
        _sdrPlayRecorder!.Dispose();
        _sdrPlayRecorder = null;
    }

    // As with the RTL-SDR scanner, audio comes only while the squelch is open, and the recorder
    // stops only on a block without signal, so one is fed when the signal is lost.
    private void SdrPlay_AudioForRecorder(object? sender, SdrPlayFeatureScanner.AudioSamplesEventArgs e) =>
        FeedSdrPlayRecorder(e.Samples, true, _sdrPlay.CurrentChannel);

    private void SdrPlay_SignalLostForRecorder(object? sender, SdrPlayFeatureScanner.MemoryChannelEventArgs e) =>
        FeedSdrPlayRecorder(Array.Empty<float>(), false, e.Channel);

    private void FeedSdrPlayRecorder(float[] samples, bool signalDetected, SdrPlayFeatureScanner.MemoryChannel? channel)
    {
        var recorder = _sdrPlayRecorder;
        if (recorder == null || channel == null)
            return;

        recorder.ProcessAudioBlock(RtlScannerRecording.ToPcm16(samples), signalDetected, channel.FrequencyHz, channel.Name, channel.Modulation.ToString());
    }
}
