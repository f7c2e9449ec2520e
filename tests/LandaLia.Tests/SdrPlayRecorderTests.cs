using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;

namespace LandaLia.Tests;

/// <summary>
/// The SDRplay transmission recorder on Debian's ffmpeg, fed 16-bit mono PCM at 48 kHz as the bar
/// feeds it from the scanner's audio, the scanner's memory list and options (the device itself
/// runs on Windows only).
/// </summary>
public class SdrPlayRecorderTests
{
    private static SdrPlaySdrTransmissionRecorder Recorder(string folder, string ffmpeg = "/usr/bin/ffmpeg") => new()
    {
        FfmpegPath = ffmpeg,
        RecordingsDirectory = Path.Combine(TestEnvironment.Root, folder)
    };

    // A 1 kHz tone, 0.6 s long.
    private static byte[] Tone()
    {
        var pcm = new byte[48000 * 6 / 10 * 2];
        for (var i = 0; i < pcm.Length / 2; i++)
        {
            var value = (short)(8000 * Math.Sin(2 * Math.PI * 1000 * i / 48000));
            pcm[i * 2] = (byte)value;
            pcm[i * 2 + 1] = (byte)(value >> 8);
        }

        return pcm;
    }

    [Fact]
    public void TransmissionWithAShortPauseIsRecordedToOneMp3InItsFrequencyFolder()
    {
        using var recorder = Recorder("sdrplay-recordings");
        var stopped = new BlockingCollection<SdrPlayTransmissionRecordingStoppedEventArgs>();
        recorder.RecordingStopped += (_, e) => stopped.Add(e);

        recorder.ProcessAudioBlock(Tone(), true, 145_500_000, "Repeater", "Nfm");
        // The signal comes back before the 900 ms stop delay ends, so the recording goes on.
        recorder.ProcessAudioBlock(Array.Empty<byte>(), false, 145_500_000);
        Thread.Sleep(300);
        recorder.ProcessAudioBlock(Tone(), true, 145_500_000, "Repeater", "Nfm");
        recorder.ProcessAudioBlock(Array.Empty<byte>(), false, 145_500_000);

        Assert.True(stopped.TryTake(out var saved, 10_000));
        Assert.True(saved.FileWasSaved);
        Assert.Equal(Path.Combine(recorder.RecordingsDirectory, "145.500000 MHz"), Path.GetDirectoryName(saved.FilePath));
        Assert.EndsWith("_Repeater.mp3", saved.FilePath);
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(saved.FilePath)!));
        using var probe = Process.Start(new ProcessStartInfo("/usr/bin/ffprobe",
            $"-v error -show_entries format=duration -of csv=p=0 \"{saved.FilePath}\"") { RedirectStandardOutput = true })!;
        var seconds = double.Parse(probe.StandardOutput.ReadToEnd(), CultureInfo.InvariantCulture);
        Assert.InRange(seconds, 1.1, 1.3);

        // A lone 0.6 s block is shorter than the 700 ms minimum, whatever the stop delay adds.
        recorder.ProcessAudioBlock(Tone(), true, 145_500_000, "Repeater", "Nfm");
        recorder.ProcessAudioBlock(Array.Empty<byte>(), false, 145_500_000);
        Assert.True(stopped.TryTake(out var tooShort, 10_000));
        Assert.True(tooShort.FileWasDeletedAsTooShort);
        Assert.False(File.Exists(tooShort.FilePath));
    }

    [Fact]
    public void MissingFfmpegIsReportedAndNothingIsRecorded()
    {
        using var recorder = Recorder("sdrplay-no-ffmpeg", Path.Combine(TestEnvironment.Root, "no-ffmpeg.exe"));
        Exception? error = null;
        recorder.RecordingError += (_, e) => error = e.Exception;

        recorder.ProcessAudioBlock(Tone(), true, 145_500_000, "Repeater");

        Assert.IsType<FileNotFoundException>(error);
        Assert.False(recorder.IsRecording);
        Assert.False(Directory.Exists(recorder.RecordingsDirectory));
    }

    [Fact]
    public void MemoryListTheEngineRefusesLeavesTheScannersListAsItWas()
    {
        using var scanner = new SdrPlayFeatureScanner();
        scanner.SetChannels([new SdrPlayFeatureScanner.MemoryChannel { Name = "Repeater", FrequencyHz = 145_500_000 }]);

        // 3 GHz passes the wrapper's own check but lies above the RSP1B's 2 GHz.
        Assert.Throws<InvalidOperationException>(() =>
            scanner.SetChannels([new SdrPlayFeatureScanner.MemoryChannel { Name = "Too high", FrequencyHz = 3_000_000_000 }]));
        Assert.Equal("Repeater", Assert.Single(scanner.Channels).Name);
        Assert.Equal("Repeater", Assert.Single(scanner.Engine.Channels).Name);
    }

    [Fact]
    public void SampleRateSetOnTheScannerReachesTheEngine()
    {
        using var scanner = new SdrPlayFeatureScanner();
        scanner.Options.SampleRate = 6_000_000;
        Assert.Equal(6_000_000u, scanner.ActualSampleRate);
    }
}
