namespace LandaLia;

/// <summary>
/// Feeds an RTL-SDR scanner's audio to a transmission recorder until disposed, which disposes the
/// recorder too.
/// </summary>
internal sealed class RtlScannerRecording : IDisposable
{
    private readonly RtlSdrMemoryScanner _scanner;
    private readonly RtlSdrTransmissionRecorder _recorder;

    public RtlScannerRecording(RtlSdrMemoryScanner scanner, RtlSdrTransmissionRecorder recorder)
    {
        _scanner = scanner;
        _recorder = recorder;
        scanner.AudioSamplesAvailable += Scanner_AudioSamplesAvailable;
        scanner.SignalLost += Scanner_SignalLost;
    }

    // AudioSamplesAvailable fires only while the squelch is open, so every block carries signal.
    private void Scanner_AudioSamplesAvailable(object? sender, RtlSdrMemoryScanner.AudioSamplesEventArgs e) =>
        Feed(e.Samples, true, _scanner.CurrentChannel);

    // The recorder only stops on a block without signal, so one is fed when the signal is lost.
    private void Scanner_SignalLost(object? sender, RtlSdrMemoryScanner.MemoryChannelEventArgs e) =>
        Feed(Array.Empty<float>(), false, e.Channel);

    private void Feed(float[] samples, bool signalDetected, RtlSdrMemoryScanner.MemoryChannel? channel)
    {
        if (channel == null)
            return;

        _recorder.ProcessAudioBlock(ToPcm16(samples), signalDetected, channel.FrequencyHz, channel.Name, channel.Modulation.ToString());
    }

    /// <summary>The scanners' float audio as the 16-bit little-endian PCM the recorders take.</summary>
    internal static byte[] ToPcm16(float[] samples)
    {
        var pcm = new byte[samples.Length * 2];
        for (var i = 0; i < samples.Length; i++)
        {
            var value = (short)Math.Clamp(samples[i] * 32767f, short.MinValue, short.MaxValue);
            pcm[i * 2] = (byte)value;
            pcm[i * 2 + 1] = (byte)(value >> 8);
        }

        return pcm;
    }

    public void Dispose()
    {
        _scanner.AudioSamplesAvailable -= Scanner_AudioSamplesAvailable;
        _scanner.SignalLost -= Scanner_SignalLost;
        _recorder.Dispose();
    }
}
