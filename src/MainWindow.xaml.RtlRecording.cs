namespace LandaLia;

/// <summary>
/// Records the bar's RTL-SDR scanner to MP3 while RecordRtlTransmissionsToMp3 is set.
/// </summary>
public partial class MainWindow
{
    private RtlSdrTransmissionRecorder? _rtlRecorder;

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
            _rtlRecorder = new RtlSdrTransmissionRecorder();
            _rtl.AudioSamplesAvailable += Rtl_AudioForRecorder;
            _rtl.SignalLost += Rtl_SignalLostForRecorder;
            return;
        }

        _rtl.AudioSamplesAvailable -= Rtl_AudioForRecorder;
        _rtl.SignalLost -= Rtl_SignalLostForRecorder;
        _rtlRecorder!.Dispose();
        _rtlRecorder = null;
    }

    // AudioSamplesAvailable fires only while the squelch is open, so every block carries signal.
    private void Rtl_AudioForRecorder(object? sender, RtlSdrMemoryScanner.AudioSamplesEventArgs e) =>
        FeedRtlRecorder(e.Samples, true, _rtl.CurrentChannel);

    // The recorder only stops on a block without signal, so one is fed when the signal is lost.
    private void Rtl_SignalLostForRecorder(object? sender, RtlSdrMemoryScanner.MemoryChannelEventArgs e) =>
        FeedRtlRecorder(Array.Empty<float>(), false, e.Channel);

    private void FeedRtlRecorder(float[] samples, bool signalDetected, RtlSdrMemoryScanner.MemoryChannel? channel)
    {
        var recorder = _rtlRecorder;
        if (recorder == null || channel == null)
            return;

        var pcm = new byte[samples.Length * 2];
        for (var i = 0; i < samples.Length; i++)
        {
            var value = (short)Math.Clamp(samples[i] * 32767f, short.MinValue, short.MaxValue);
            pcm[i * 2] = (byte)value;
            pcm[i * 2 + 1] = (byte)(value >> 8);
        }

        recorder.ProcessAudioBlock(pcm, signalDetected, channel.FrequencyHz, channel.Name, channel.Modulation.ToString());
    }
}
