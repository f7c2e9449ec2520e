namespace LandaLia;

/// <summary>
/// Streams the bar's RTL-SDR scanner to the internet and applies what the player page sends back.
/// The scanner window drives it through the internal members below.
/// </summary>
public partial class MainWindow
{
    private readonly RtlSdrInternetStreamingController _rtlStreaming = new();

    internal bool IsRtlStreaming => _rtlStreaming.IsRunning;

    internal string? RtlStreamingLocalUrl => _rtlStreaming.LocalPlayerUrl;

    internal string? RtlStreamingInternetUrl => _rtlStreaming.InternetPlayerUrl;

    /// <summary>The web password handed to the scanner directory (kept with DPAPI).</summary>
    internal string RtlStreamingWebPassword => _rtlStreaming.WebAccessPassword;

    /// <summary>The name the scanner directory lists this scanner under; saved when set.</summary>
    internal string InternetScannerUserName
    {
        get => _settings.InternetScannerUserName;
        set
        {
            _settings.InternetScannerUserName = value;
            _rtlStreaming.ScannerUserName = value;
            SaveSettings();
        }
    }

    /// <summary>Starts streaming; returns the address to hand out (local, tunnel or directory).</summary>
    internal Task<string> StartRtlStreamingAsync(bool withTunnel) => _rtlStreaming.StartAsync(withTunnel);

    internal Task StopRtlStreamingAsync() => _rtlStreaming.StopAsync();

    /// <summary>Sends the scanner's receiver settings to the player page after a local change.</summary>
    internal void UpdateRtlStreamingReceiverSettings() => _rtlStreaming.UpdateReceiverSettings();

    private void AttachRtlStreaming()
    {
        _rtlStreaming.ScannerUserName = _settings.InternetScannerUserName;
        _rtlStreaming.ScannerDirectoryBaseUrl = _settings.InternetScannerDirectoryUrl;
        _rtlStreaming.AttachScanner(_rtl);
        _rtlStreaming.RemoteCommandReceived += RtlStreaming_RemoteCommandReceived;
        _rtlStreaming.RemoteReceiverSettingsReceived += RtlStreaming_RemoteReceiverSettingsReceived;
    }

    // The commands the player page sends. While the scan is held, next and previous step the
    // memories and keep the hold.
    private void RtlStreaming_RemoteCommandReceived(object? sender, string command)
    {
        switch (command)
        {
            case "hold":
                _rtl.Hold();
                break;
            case "resume":
                _rtl.Resume();
                break;
            case "next":
                if (!_rtl.NextMemoryWhilePaused())
                    _rtl.Next();
                break;
            case "previous":
                if (!_rtl.PreviousMemoryWhilePaused())
                    _rtl.Previous();
                break;
        }
    }

    // The reverse of the controller's UpdateReceiverSettings; the gain (in dB there, tenths of a dB
    // here) and the RTL AGC go to the tuner at once.
    private void RtlStreaming_RemoteReceiverSettingsReceived(object? sender, RemoteReceiverSettingsEventArgs e)
    {
        _rtl.SetGlobalSquelch(e.SquelchDb);
        _rtl.Options.SquelchAboveNoiseDb = e.SensitivityDb;
        _rtl.Options.SquelchHysteresisDb = e.HysteresisDb;
        _rtl.Options.SquelchHangMilliseconds = e.HangMilliseconds;
        _rtl.Options.ChannelDwellMilliseconds = e.DwellMilliseconds;
        _rtl.Options.SignalSmoothingFactor = e.SmoothingFactor;
        _rtl.ApplyTunerSettingsLive(e.RtlAgc, (int)Math.Round(e.GainDb * 10));
        _rtlStreaming.UpdateReceiverSettings();
        _rtlWindow?.ReceiverSettingsReceived();
    }
}
