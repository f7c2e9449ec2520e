/*
 * Drives RtlSdrMemoryScanner against a simulated receiver whose carrier frequency the tests set
 * through a native environment variable. The scanner's channel, detection and loss events go into
 * one blocking queue, and Take reads that queue in order, skipping other kinds. Most tests set a
 * memory list, start the scanner and wait for the events they expect; audio results are judged by
 * HasTone, which compares the power of the tone against a nearby frequency. BankScanTimer,
 * RadioPeakMemory and the noise reduction are called directly with made-up times, levels and
 * samples. The constructor and Dispose both clear the carrier, because the variable is shared by
 * the whole process.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using static LandaLia.RtlSdrMemoryScanner;

namespace LandaLia.Tests;

/// <summary>
/// The RTL-SDR scanner, its recorder and digital voice on the stand-ins in stubs/radio: the device
/// sends a carrier with a 1 kHz tone on the frequency RTLSDR_STUB_SIGNAL_HZ names, and the sound
/// output appends what it plays to the file WINMM_STUB_OUTPUT names.
/// </summary>
public sealed class RtlSdrScannerTests : IDisposable
{
    /// <summary>
    /// Busy is the frequency tests put the carrier on; Quiet is a memory that never receives it.
    /// </summary>
    private const uint Quiet = 145_300_000, Busy = 145_500_000;
    private readonly RtlSdrMemoryScanner _scanner = new();
    /// <summary>
    /// Handlers add to this queue from the scanner's own threads, and the test thread blocks on it
    /// in Take, so events are read in the order they were raised.
    /// </summary>
    private readonly BlockingCollection<(string Kind, MemoryChannel Channel)> _events = new();

    public RtlSdrScannerTests()
    {
        // The variable is process-wide, so a carrier left set by another test would otherwise be
        // detected at once.
        Signal(0);
        // Short settle and hang times keep every wait in these tests brief.
        _scanner.Options.TunerSettleMilliseconds = 10;
        _scanner.Options.SquelchHangMilliseconds = 100;
        // Each event is stored with its kind so Take can pass over the kinds a test is not waiting
        // for.
        _scanner.ChannelChanged += (_, e) => _events.Add(("channel", e.Channel));
        _scanner.SignalDetected += (_, e) => _events.Add(("detected", e.Channel));
        _scanner.SignalLost += (_, e) => _events.Add(("lost", e.Channel));
    }

    public void Dispose()
    {
        // The scanner is disposed before the carrier is cleared, so it is no longer listening when
        // the signal goes.
        _scanner.Dispose();
        Signal(0);
    }

    [Fact]
    public async Task ScanPassesOverQuietMemoryStopsOnSignalAndPlaysItsTone()
    {
        var sound = Path.Combine(TestEnvironment.Root, "rtl-sound.f32");
        // Deleting the file first means HasTone only sees audio played during this test, since the
        // output appends.
        File.Delete(sound);
        SetNativeVariable("WINMM_STUB_OUTPUT", sound, 1);
        MemoryChannel quiet = Memory("Quiet", Quiet), busy = Memory("Busy", Busy);
        _scanner.SetChannels([quiet, busy]);
        // With the carrier on Busy only, the scan must pass Quiet and stop on Busy, which gives
        // the event order checked below.
        Signal(Busy);

        await _scanner.StartAsync();
        Assert.Equal(quiet.Id, Take("channel").Id);
        Assert.Equal(busy.Id, Take("channel").Id);
        Assert.Equal(busy.Id, Take("detected").Id);
        // Leaves the tone playing long enough to fill many 10 ms blocks in the sound file.
        await Task.Delay(800);
        Signal(0);
        Assert.Equal(busy.Id, Take("lost").Id);
        await _scanner.StopAsync();
        SetNativeVariable("WINMM_STUB_OUTPUT", "", 1);

        // The file holds raw 32-bit floats, so its bytes are reinterpreted as float samples.
        Assert.True(HasTone(MemoryMarshal.Cast<byte, float>(File.ReadAllBytes(sound)).ToArray()));
    }

    [Fact]
    public async Task ScanGoesOnWhileTheCurrentChannelIsRead()
    {
        _scanner.SetChannels([Memory("A", 144_000_000), Memory("B", 145_000_000)]);
        // A 1 ms dwell makes the scanner retune almost constantly while the reader thread keeps
        // reading CurrentChannel.
        _scanner.Options.ChannelDwellMilliseconds = 1;
        using var reading = new CancellationTokenSource();
        var reader = new Thread(() => { while (!reading.IsCancellationRequested) _ = _scanner.CurrentChannel; }) { IsBackground = true };
        reader.Start();

        await _scanner.StartAsync();
        // A hundred channel events, each within Take's five seconds, show that reading the current
        // channel does not hold up the scan.
        for (var i = 0; i < 100; i++)
            Take("channel");
        reading.Cancel();
        // Join returns false if the reader has not ended within 5 s, which fails the test.
        Assert.True(reader.Join(5000));
    }

    [Fact]
    public async Task NextPreviousHoldAndResumeMoveOneMemoryAtATime()
    {
        _scanner.SetChannels([Memory("A", 144_000_000), Memory("B", 145_000_000), Memory("C", 146_000_000)]);
        // A one-minute dwell keeps the scan from advancing on its own, so every channel event
        // below comes from Next or Previous.
        _scanner.Options.ChannelDwellMilliseconds = 60_000;

        await _scanner.StartAsync();
        Assert.Equal("A", Take("channel").Name);
        _scanner.Next();
        Assert.Equal("B", Take("channel").Name);
        _scanner.Previous();
        Assert.Equal("A", Take("channel").Name);

        _scanner.Hold();
        // The dwell is cut to 50 ms while holding; no event in the next 500 ms shows that Hold
        // stops automatic advancing.
        _scanner.Options.ChannelDwellMilliseconds = 50;
        Assert.False(_events.TryTake(out _, 500));
        Assert.True(_scanner.NextMemoryWhilePaused());
        Assert.Equal("B", Take("channel").Name);
        Assert.True(_scanner.PreviousMemoryWhilePaused());
        Assert.Equal("A", Take("channel").Name);
        // Stepping while paused moves the memory but leaves the state at Hold.
        Assert.Equal(ScannerState.Hold, _scanner.State);

        _scanner.Resume();
        // Resume continues from A, so the next memory tuned is B.
        Assert.Equal("B", Take("channel").Name);
    }

    [Fact]
    public async Task MemoryListSavesAndLoadsBackAndABadListIsRefused()
    {
        var path = Path.Combine(TestEnvironment.Root, "rtl-memories.json");
        var repeater = Memory("SR6 repeater", 145_600_000, DemodulationMode.DStar);
        repeater.SquelchDb = -40;
        repeater.ScanPauseSeconds = 4;
        repeater.Priority = true;
        _scanner.SetChannels([repeater, Memory("Tower", 118_800_000, DemodulationMode.Am)]);
        await _scanner.SaveChannelsAsync(path);

        using var loaded = new RtlSdrMemoryScanner();
        await loaded.LoadChannelsAsync(path);
        Assert.Equivalent(_scanner.Channels, loaded.Channels, strict: true);

        // A frequency of 0 makes the load fail; the check after it shows the two channels loaded
        // earlier are kept.
        File.WriteAllText(path, """[{ "Name": "Nowhere", "FrequencyHz": 0 }]""");
        await Assert.ThrowsAsync<InvalidOperationException>(() => loaded.LoadChannelsAsync(path));
        Assert.Equal(2, loaded.Channels.Count);
    }

    [Fact]
    public async Task TransmissionIsRecordedToMp3TooShortOneDeletedAndOneCutByStopFinished()
    {
        var recorder = new RtlSdrTransmissionRecorder
        {
            FfmpegPath = "/usr/bin/ffmpeg",
            RecordingsDirectory = Path.Combine(TestEnvironment.Root, "rtl-recordings")
        };
        var stopped = new BlockingCollection<TransmissionRecordingStoppedEventArgs>();
        recorder.RecordingStopped += (_, e) => stopped.Add(e);
        // Links the scanner's events to the recorder for the length of the test; disposing it ends
        // the link.
        using var recording = new RtlScannerRecording(_scanner, recorder);
        var busy = Memory("Busy", Busy);
        _scanner.SetChannels([busy]);
        Signal(Busy);

        await _scanner.StartAsync();
        Take("detected");
        // One second of signal is longer than the 700 ms minimum, so this recording is kept.
        await Task.Delay(1000);
        Signal(0);
        Take("lost");
        Assert.True(stopped.TryTake(out var kept, 10_000));
        Assert.True(kept.FileWasSaved);
        // The folder is named from the frequency in MHz with six decimals: 145500000 Hz gives
        // "145.500000 MHz".
        Assert.Equal(Path.Combine(recorder.RecordingsDirectory, "145.500000 MHz"), Path.GetDirectoryName(kept.FilePath));
        // The MP3 is decoded back to 48 kHz samples so the same tone check as for live audio can
        // be used.
        Assert.True(HasTone(DecodeMp3(kept.FilePath)));

        // The next transmission ends before the 700 ms a recording must last.
        Signal(Busy);
        Take("detected");
        // The carrier is dropped right after detection, so this recording falls short of the
        // minimum.
        Signal(0);
        Take("lost");
        Assert.True(stopped.TryTake(out var tooShort, 10_000));
        Assert.True(tooShort.FileWasDeletedAsTooShort);
        Assert.False(File.Exists(tooShort.FilePath));

        // A transmission still on when the scanner stops is finished and kept.
        Signal(Busy);
        Take("detected");
        await Task.Delay(1000);
        await _scanner.StopAsync();
        // Stopping the scanner raises a loss for the transmission still heard, and that ends its
        // recording.
        Assert.Equal(busy.Id, Take("lost").Id);
        Assert.True(stopped.TryTake(out var finished, 10_000));
        Assert.True(finished.FileWasSaved);
        // No partial "*.recording" file is left in any frequency folder once every recording has
        // stopped.
        Assert.Empty(Directory.GetFiles(recorder.RecordingsDirectory, "*.recording", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task PauseAfterAPeakRetuneMovesOnToTheNextMemory()
    {
        var busy = Memory("Busy", Busy);
        // A 2 s pause on Busy makes the scan move on after the peak retune, not stay on the
        // signal.
        busy.ScanPauseSeconds = 2;
        _scanner.SetChannels([Memory("A", 144_800_000), busy, Memory("C", 146_520_000)]);
        Signal(Busy);

        await _scanner.StartAsync();
        Take("detected");
        var tuned = new List<string>();
        // Take("detected") has already consumed the channel events before detection, so this loop
        // collects the AUTO PEAK retunes and stops at the first channel event with another name.
        do tuned.Add(Take("channel").Name); while (tuned[^1].StartsWith("AUTO PEAK"));

        Assert.Contains(tuned, name => name.StartsWith("AUTO PEAK"));
        // The memory after Busy in the list is C, so the scan goes forward and does not return to
        // Busy.
        Assert.Equal("C", tuned[^1]);
    }

    [Fact]
    public async Task DStarMemoryIsDecodedThroughDsdNeo()
    {
        var tools = Directory.CreateDirectory(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LandaLia", "Tools", "DSDNeo"));
        // Copies the test decoder build into the per-user tools folder under an .exe name.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "dsd-neo"), Path.Combine(tools.FullName, "dsd-neo.exe"), true);
        var audio = new BlockingCollection<float[]>();
        _scanner.AudioSamplesAvailable += (_, e) => audio.Add(e.Samples);
        var repeater = Memory("Repeater", Busy, DemodulationMode.DStar);
        _scanner.SetChannels([repeater]);
        Signal(Busy);

        await _scanner.StartAsync();
        Assert.Equal(repeater.Id, Take("detected").Id);
        var decoded = new List<float>();
        // Gathers at most about 24000 samples, half a second at 48 kHz, and stops early if no
        // block arrives for 3 s.
        while (decoded.Count < 24_000 && audio.TryTake(out var block, 3000))
            decoded.AddRange(block);

        Assert.True(HasTone(decoded.ToArray()));
    }

    [Fact]
    public void BankScanTimerLeavesOnDwellPauseOrResumeButNotOnBothHold()
    {
        var start = DateTime.UtcNow;
        // The timer keeps state from one call to the next, so each scenario below uses a fresh
        // instance and calls it in time order.
        var timer = new BankScanTimer();
        // Before any signal the dwell alone decides; a pause of 4 s then ends a signal still heard.
        Assert.False(timer.ShouldAdvance(start, false, false, 4, 2));
        Assert.True(timer.ShouldAdvance(start, false, true, 4, 2));
        Assert.False(timer.ShouldAdvance(start, true, true, 4, 2));
        Assert.True(timer.ShouldAdvance(start.AddSeconds(4), true, true, 4, 2));

        // A pause of 7 s is no choice and counts as HOLD: the resume wait after the loss decides,
        // and a signal that comes back starts it again.
        timer = new BankScanTimer();
        Assert.False(timer.ShouldAdvance(start, true, true, 7, 2));
        Assert.False(timer.ShouldAdvance(start.AddSeconds(30), false, true, 7, 2));
        Assert.False(timer.ShouldAdvance(start.AddSeconds(31), true, true, 7, 2));
        Assert.False(timer.ShouldAdvance(start.AddSeconds(32), false, true, 7, 2));
        Assert.False(timer.ShouldAdvance(start.AddSeconds(33), false, true, 7, 2));
        // The loss is seen at 32 s and the 2 s resume wait ends at 34 s; the call at 33 s is still
        // inside that wait.
        Assert.True(timer.ShouldAdvance(start.AddSeconds(34), false, true, 7, 2));

        timer = new BankScanTimer();
        // With -1 for both the pause and the resume wait, the timer does not advance even an hour
        // after the signal is lost.
        Assert.False(timer.ShouldAdvance(start, true, true, -1, -1));
        Assert.False(timer.ShouldAdvance(start.AddHours(1), false, true, -1, -1));
    }

    [Fact]
    public void PeakMemoryJumpsOnlyToAConfirmedStrongPeakOnAnotherMemory()
    {
        var start = DateTime.UtcNow;
        var current = new RadioPeakMemory.Memory(Guid.NewGuid(), Busy, "Nfm");
        // The two memories lie 40 kHz apart, so a peak near +40 kHz falls on the other memory.
        var other = new RadioPeakMemory.Memory(Guid.NewGuid(), Busy + 40_000, "Nfm");
        var peakMemory = new RadioPeakMemory { Enabled = true, ReceiveFrequencyHz = Busy };
        Guid? Select(double peakDb, int milliseconds, Guid currentId)
        {
            // 240 kHz in 2048 bins: bin 1365 lies 39961 Hz above the centre, on the other memory.
            var levels = Enumerable.Repeat(-90.0, 2048).ToArray();
            levels[1365] = peakDb;
            return peakMemory.Select(levels, -120_000, 240_000 / 2048.0, Busy, currentId, [current, other],
                start.AddMilliseconds(milliseconds));
        }

        // A first sighting only starts the confirmation; the same peak 100 ms later selects the
        // other memory, and the call right after selects nothing.
        Assert.Null(Select(-30, 0, current.Id));
        Assert.Equal(other.Id, Select(-30, 100, current.Id));
        Assert.Null(Select(-30, 200, current.Id));
        // After the two seconds' pause: a peak 32 dB under the reference level, or one on the
        // current memory, is no reason to jump.
        Assert.Null(Select(-60, 3000, current.Id));
        Assert.Null(Select(-60, 3100, current.Id));
        // With other as the current memory, the peak lies on the current memory, so there is
        // nothing to jump to.
        Assert.Null(Select(-30, 3200, other.Id));
        Assert.Null(Select(-30, 3300, other.Id));
    }

    [Fact]
    public void NoiseReductionLimitsItsSettingsNotchesItsToneAndLearnsForASecond()
    {
        var control = new RadioNoiseReduction();
        control.Update(new RadioNoiseSettings(true, double.NaN, 3, 100, 9000, -1));
        // Out-of-range values are brought into bounds: NaN becomes 0, 3 becomes 1, 100 becomes
        // 1800, 9000 becomes 6000 and -1 becomes 0.
        Assert.Equal(new RadioNoiseSettings(true, 0, 1, 1800, 6000, 0), control.Settings);

        // Strength and impulses at zero leave the 937.5 Hz notch as the only filter acting on the
        // tones.
        control.Update(new RadioNoiseSettings(true, Strength: 0, Impulses: 0, NotchHz: 937.5));
        control.LearnNoise();
        var denoiser = new RadioAudioDenoiser { Control = control };
        float[] Tone(double hz) => Enumerable.Range(0, 48_000).Select(n => (float)(0.5 * Math.Sin(2 * Math.PI * hz * n / 48_000))).ToArray();
        // Skipping the first 24000 samples leaves out the time the filter needs to settle.
        double TailRms(float[] samples) => Math.Sqrt(samples.Skip(24_000).Average(x => x * x));
        var notched = Tone(937.5);
        var passed = Tone(2000);
        Assert.True(control.Learning);
        denoiser.Process(notched);
        // Learning has ended after one call with 48000 samples.
        Assert.False(control.Learning);
        denoiser.Process(passed);

        // A sine of amplitude 0.5 has an RMS of about 0.354, so staying above 0.3 means the 2 kHz
        // tone passed nearly intact, while below 0.05 means the notch removed most of the 937.5 Hz
        // tone.
        Assert.True(TailRms(notched) < 0.05, $"notched {TailRms(notched)}");
        Assert.True(TailRms(passed) > 0.3, $"passed {TailRms(passed)}");
    }

    // The stand-ins read the process environment, which Environment.SetEnvironmentVariable leaves
    // alone on Linux. A variable set once more is replaced in place.
    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetNativeVariable(string name, string value, int overwrite);

    /// <summary>
    /// Tests pass 0 to take the carrier away.
    /// </summary>
    private static void Signal(uint frequencyHz) => SetNativeVariable("RTLSDR_STUB_SIGNAL_HZ", frequencyHz.ToString(), 1);

    private static MemoryChannel Memory(string name, uint frequencyHz, DemodulationMode mode = DemodulationMode.Nfm) =>
        new() { Name = name, FrequencyHz = frequencyHz, Modulation = mode };

    /// <summary>
    /// The channel of the next scanner event of that kind within five seconds, other kinds passed
    /// over.
    /// </summary>
    private MemoryChannel Take(string kind)
    {
        // The five seconds cover the whole search, not each event; on timeout Take throws
        // OperationCanceledException, which fails the test.
        using var timeout = new CancellationTokenSource(5000);
        while (true)
        {
            var item = _events.Take(timeout.Token);
            if (item.Kind == kind)
                return item.Channel;
        }
    }

    /// <summary>
    /// Whether 48 kHz audio carries the stand-in's 1 kHz tone: its power, summed over 10 ms blocks
    /// so that gaps do not matter, stands well above the power at 1.5 kHz.
    /// </summary>
    private static bool HasTone(float[] samples)
    {
        // Single-frequency DFT over 480-sample blocks, 10 ms at 48 kHz, with the phase restarted
        // in each block; a last partial block is ignored.
        double Power(double hz)
        {
            double sum = 0;
            for (var start = 0; start + 480 <= samples.Length; start += 480)
            {
                double re = 0, im = 0;
                for (var n = 0; n < 480; n++)
                {
                    re += samples[start + n] * Math.Cos(2 * Math.PI * hz * n / 48_000);
                    im += samples[start + n] * Math.Sin(2 * Math.PI * hz * n / 48_000);
                }

                // Summing squared magnitudes, not complex values, keeps blocks with different
                // phases from cancelling.
                sum += re * re + im * im;
            }

            return sum;
        }

        // Power(1000) must exceed an absolute floor of 1 and be ten times the power at 1.5 kHz.
        return Power(1000) > 1 && Power(1000) > 10 * Power(1500);
    }

    private static float[] DecodeMp3(string path)
    {
        using var ffmpeg = Process.Start(new ProcessStartInfo("/usr/bin/ffmpeg",
            ["-v", "error", "-i", path, "-f", "f32le", "-ac", "1", "-ar", "48000", "-"]) { RedirectStandardOutput = true })!;
        using var pcm = new MemoryStream();
        // All output is read before WaitForExit, so a full pipe cannot leave ffmpeg blocked while
        // the test waits for it to exit.
        ffmpeg.StandardOutput.BaseStream.CopyTo(pcm);
        ffmpeg.WaitForExit();
        return MemoryMarshal.Cast<byte, float>(pcm.ToArray()).ToArray();
    }
}
