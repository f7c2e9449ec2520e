using System.Diagnostics;
using LandaLia.MediaTools;

namespace LandaLia.Tests;

/// <summary>
/// Short media made once with Debian's ffmpeg: a 2 s H.264/AAC video (160×120, 10 fps, mono
/// 44.1 kHz tone) and a 1 s WAV tone.
/// </summary>
public sealed class MediaFixture
{
    /// <summary>
    /// Every test writes its outputs into this one folder, so each output needs a name of its own.
    /// </summary>
    public string Folder { get; } = Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "media")).FullName;
    public string Video => Path.Combine(Folder, "video.mp4");
    public string Tone => Path.Combine(Folder, "tone.wav");

    public MediaFixture()
    {
        // One keyframe every 10 frames at 10 fps is one per second, so the copied cut that starts
        // at 1 s begins on a keyframe. lavfi's sine defaults to 44.1 kHz mono, which the probe
        // test expects.
        Ffmpeg("-f lavfi -i testsrc=size=160x120:rate=10:duration=2 -f lavfi -i sine=duration=2 " +
               $"-c:v libx264 -g 10 -pix_fmt yuv420p -c:a aac -shortest \"{Video}\"");
        Ffmpeg($"-f lavfi -i sine=duration=1 \"{Tone}\"");
    }

    private static void Ffmpeg(string arguments)
    {
        // -y overwrites files left by an earlier run.
        using var process = Process.Start("/usr/bin/ffmpeg", "-hide_banner -loglevel error -y " + arguments);
        process.WaitForExit();
        // A failure here fails every test in the class.
        Assert.Equal(0, process.ExitCode);
    }
}

public class MediaConverterServiceTests : IClassFixture<MediaFixture>
{
    private readonly MediaFixture _media;
    /// <summary>
    /// xUnit builds the class anew for each test, so handlers and path changes made by one test
    /// stay out of the others.
    /// </summary>
    private readonly MediaConverterService _service = new() { FfmpegPath = "/usr/bin/ffmpeg", FfprobePath = "/usr/bin/ffprobe" };

    public MediaConverterServiceTests(MediaFixture media) => _media = media;

    private string Output(string name) => Path.Combine(_media.Folder, name);

    private Task<MediaFileInfo> Probe(string path) => _service.GetMediaInfoAsync(path);

    /// <summary>
    /// The default accepts 1.9 to 2.1 s for a 2 s file.
    /// </summary>
    private static void AssertDuration(double seconds, MediaFileInfo info, double tolerance = 0.1) =>
        Assert.InRange(info.Duration.TotalSeconds, seconds - tolerance, seconds + tolerance);

    [Fact]
    public async Task ProbeReadsFormatDurationAndFirstStreams()
    {
        MediaFileInfo video = await Probe(_media.Video);

        Assert.Contains("mp4", video.FormatName);
        AssertDuration(2, video);
        Assert.Equal("h264", video.VideoStream!.Codec);
        Assert.Equal((160, 120, 10.0), (video.VideoStream.Width, video.VideoStream.Height, video.VideoStream.FrameRate));
        Assert.Equal(("aac", 44100, 1), (video.AudioStream!.Codec, video.AudioStream.SampleRate, video.AudioStream.Channels));

        Assert.Null((await Probe(_media.Tone)).VideoStream);
    }

    [Fact]
    public async Task ConvertVideoAppliesCodecsSizeFrameRateAndReportsProgress()
    {
        string output = Output("converted.webm");
        MediaProgressEventArgs? last = null;
        var log = new List<string>();
        _service.ProgressChanged += (_, e) => last = e;
        _service.LogReceived += (_, line) => log.Add(line);

        // 80×80 kept in proportion is 80×60; libopus gets 48 kHz whatever rate is asked.
        await _service.ConvertVideoAsync(_media.Video, output, new VideoConversionOptions
        {
            VideoCodec = VideoCodec.Vp9, AudioCodec = AudioCodec.Opus, Quality = 30, Preset = VideoPreset.Fast,
            AudioBitrateKbps = 64, AudioChannels = 2, AudioSampleRate = 44100,
            Width = 80, Height = 80, FrameRate = 5, KeepAspectRatio = true, FastStart = true, PixelFormat = "yuv420p"
        });

        MediaFileInfo info = await Probe(output);
        AssertDuration(2, info, 0.25);
        Assert.Equal(("vp9", 80, 60, 5.0), (info.VideoStream!.Codec, info.VideoStream.Width, info.VideoStream.Height, info.VideoStream.FrameRate));
        Assert.Equal(("opus", 48000, 2), (info.AudioStream!.Codec, info.AudioStream.SampleRate, info.AudioStream.Channels));

        Assert.Equal(TimeSpan.FromSeconds(2), last!.TotalDuration);
        // The last progress event need not say 100, but it must be past half way.
        Assert.InRange(last.Percent, 50, 100);
        // The log carries ffmpeg's own input header.
        Assert.Contains(log, line => line.Contains("Duration: 00:00:02.00"));
    }

    [Fact]
    public async Task ConvertVideoWritesOggAsTheora()
    {
        string output = Output("converted.ogv");

        // The window's options for .ogv: its video codec stays H.264, the audio becomes Vorbis.
        await _service.ConvertVideoAsync(_media.Video, output, new VideoConversionOptions
        {
            VideoCodec = VideoCodec.H264, AudioCodec = AudioCodec.Vorbis, Quality = 22, Preset = VideoPreset.Medium,
            AudioBitrateKbps = 192, AudioChannels = 2, AudioSampleRate = 44100,
            KeepAspectRatio = true, FastStart = true, PixelFormat = "yuv420p"
        });

        MediaFileInfo info = await Probe(output);
        Assert.Equal(("theora", "vorbis"), (info.VideoStream!.Codec, info.AudioStream!.Codec));
        AssertDuration(2, info);
    }

    [Fact]
    public async Task ConvertAudioExtractsOnlyTheAudio()
    {
        string output = Output("extracted.mp3");

        await _service.ConvertAudioAsync(_media.Video, output, new AudioConversionOptions
        {
            Codec = AudioCodec.Mp3, BitrateKbps = 64, Channels = 2, SampleRate = 22050, NormalizeVolume = true
        });

        MediaFileInfo info = await Probe(output);
        Assert.Null(info.VideoStream);
        Assert.Equal(("mp3", 22050, 2), (info.AudioStream!.Codec, info.AudioStream.SampleRate, info.AudioStream.Channels));
        AssertDuration(2, info);
    }

    [Fact]
    public async Task CutReencodesOrCopiesThePart()
    {
        await _service.CutMediaAsync(_media.Video, Output("cut.mkv"), TimeSpan.FromSeconds(0.5), TimeSpan.FromSeconds(1), false);
        await _service.CutMediaAsync(_media.Video, Output("cut-fast.mp4"), TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1), true);

        // Re-encoded with the Matroska defaults; the copy keeps the AAC priming, so it runs a little over.
        MediaFileInfo cut = await Probe(Output("cut.mkv"));
        AssertDuration(1, cut);
        Assert.Equal("vorbis", cut.AudioStream!.Codec);
        MediaFileInfo fast = await Probe(Output("cut-fast.mp4"));
        AssertDuration(1, fast, 0.25);
        Assert.Equal(("h264", "aac"), (fast.VideoStream!.Codec, fast.AudioStream!.Codec));
    }

    [Fact]
    public async Task MergeVideoJoinsFilesFastOrReencoded()
    {
        var inputs = new List<string> { _media.Video, _media.Video };

        await _service.MergeVideoFastAsync(inputs, Output("merged-fast.mp4"));
        await _service.MergeVideoReencodeAsync(inputs, Output("merged.mkv"));

        foreach (string output in new[] { Output("merged-fast.mp4"), Output("merged.mkv") })
        {
            MediaFileInfo info = await Probe(output);
            // Two 2 s inputs make 4 s.
            AssertDuration(4, info, 0.15);
            Assert.NotNull(info.VideoStream);
            Assert.NotNull(info.AudioStream);
        }
    }

    [Fact]
    public async Task MergeAudioJoinsFilesFastOrReencoded()
    {
        var inputs = new List<string> { _media.Tone, _media.Tone };

        await _service.MergeAudioFastAsync(inputs, Output("merged-fast.wav"));
        await _service.MergeAudioReencodeAsync(inputs, Output("merged.flac"), AudioCodec.Flac, 192);

        MediaFileInfo fast = await Probe(Output("merged-fast.wav"));
        // Two 1 s tones make 2 s.
        AssertDuration(2, fast);
        // The fast merge keeps the 16-bit PCM that ffmpeg writes to WAV by default.
        Assert.Equal("pcm_s16le", fast.AudioStream!.Codec);
        MediaFileInfo merged = await Probe(Output("merged.flac"));
        AssertDuration(2, merged);
        Assert.Equal("flac", merged.AudioStream!.Codec);
    }

    [Fact]
    public async Task RemoveAudioKeepsOnlyTheVideo()
    {
        await _service.RemoveAudioFromVideoAsync(_media.Video, Output("silent.mov"));

        MediaFileInfo info = await Probe(Output("silent.mov"));
        Assert.Null(info.AudioStream);
        Assert.Equal("h264", info.VideoStream!.Codec);
        AssertDuration(2, info);
    }

    [Fact]
    public async Task CancelKillsTheRunningFfmpeg()
    {
        // ffmpeg blocks opening a FIFO that nobody writes, so the job only ends when it is killed.
        string fifo = Output("never-written.fifo");
        using (var mkfifo = Process.Start("mkfifo", $"\"{fifo}\""))
        {
            mkfifo.WaitForExit();
        }

        // With nothing running, a cancel must not throw.
        _service.CancelCurrentOperation();
        Task job = _service.ConvertAudioAsync(fifo, Output("never.mp3"), new AudioConversionOptions { Codec = AudioCodec.Mp3, BitrateKbps = 64 });

        var watch = Stopwatch.StartNew();
        // The cancel is repeated because the first call may come before ffmpeg has started. The
        // loop gives up after 10 s.
        while (!job.IsCompleted && watch.Elapsed < TimeSpan.FromSeconds(10))
        {
            _service.CancelCurrentOperation();
            await Task.WhenAny(job, Task.Delay(50));
        }

        Assert.True(job.IsCompleted, "ffmpeg was not killed");
        // This also accepts TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => job);
    }

    [Fact]
    public async Task FailuresThrowReadableErrors()
    {
        string notMedia = Output("not-media.mp4");
        File.WriteAllText(notMedia, "not media");

        var failed = await Assert.ThrowsAsync<InvalidOperationException>(() => _service.RemoveAudioFromVideoAsync(notMedia, Output("x.mp4")));
        // The message carries ffmpeg's error output.
        Assert.Contains("Invalid data found when processing input", failed.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => Probe(notMedia));

        _service.FfmpegPath = Output("missing/ffmpeg.exe");
        var missing = Assert.Throws<FileNotFoundException>(_service.ValidateInstallation);
        Assert.Contains(_service.FfmpegPath, missing.Message);
        // Probing checks the ffmpeg path too, although FfprobePath still names a real binary.
        await Assert.ThrowsAsync<FileNotFoundException>(() => Probe(_media.Video));
    }
}
