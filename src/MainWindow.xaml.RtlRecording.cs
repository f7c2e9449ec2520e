namespace LandaLia;

/// <summary>
/// Records the bar's RTL-SDR scanner to MP3 while RecordRtlTransmissionsToMp3 is set.
/// </summary>
public partial class MainWindow
{
    private RtlScannerRecording? _rtlRecorder;

    /// <summary>Switches recording on or off and saves the choice.</summary>
    internal void SetRtlRecording(bool enabled)
    {
        _settings.RecordRtlTransmissionsToMp3 = enabled;
        SaveSettings();
        ApplyRtlRecording();
    }

    private void ApplyRtlRecording()
    {
        if (_settings.RecordRtlTransmissionsToMp3 == (_rtlRecorder != null))
            return;

        if (_settings.RecordRtlTransmissionsToMp3)
        {
            _rtlRecorder = new RtlScannerRecording(_rtl, new RtlSdrTransmissionRecorder());
            return;
        }

        _rtlRecorder!.Dispose();
        _rtlRecorder = null;
    }
}
