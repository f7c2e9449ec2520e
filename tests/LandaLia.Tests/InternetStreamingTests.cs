using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace LandaLia.Tests;

public class InternetStreamingTests
{
    private const string Ffmpeg = "/usr/bin/ffmpeg";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    [Fact]
    public async Task StartWithoutTunnelServesThePagePlaylistAndSegmentsAndCountsListeners()
    {
        using var scanner = new RtlSdrMemoryScanner();
        using var controller = CreateController(scanner);
        var reportedListeners = 0;
        controller.StatusChanged += (_, e) => reportedListeners = e.ConnectedListeners;

        var url = await controller.StartAsync(false);

        Assert.True(controller.IsRunning);
        Assert.Equal(controller.LocalPlayerUrl, url);
        Assert.Contains("stream.m3u8", await Http.GetStringAsync(url));
        // No audio comes from the idle scanner: the stream carries silence.
        Assert.NotEmpty(await FetchSegmentAsync(url));
        using (var other = new HttpRequestMessage(HttpMethod.Get, url + "stream.m3u8"))
        {
            other.Headers.Add("X-Forwarded-For", "listener-b");
            (await Http.SendAsync(other)).EnsureSuccessStatusCode();
        }
        await WaitUntilAsync(() => reportedListeners == 2);
        Assert.Contains("\"connectedListeners\":2", await Http.GetStringAsync(url + "status.json"));

        await controller.StopAsync();

        Assert.False(controller.IsRunning);
        await Assert.ThrowsAsync<HttpRequestException>(() => Http.GetStringAsync(url));
    }

    [Fact]
    public async Task DisposeWhileStreamingReturnsOnAThreadThatWaitsForIt()
    {
        using var scanner = new RtlSdrMemoryScanner();
        var controller = CreateController(scanner);
        await controller.StartAsync(false);

        var ui = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new BlockedContext());
            controller.Dispose();
        }) { IsBackground = true };
        ui.Start();

        Assert.True(ui.Join(TimeSpan.FromSeconds(20)), "Dispose waits for its own thread.");
        Assert.False(controller.IsRunning);
    }

    [Fact]
    public async Task PushedAudioAndScannerDetailsReachTheStreamAndThePage()
    {
        using var streamer = new RtlSdrInternetAudioStreamer { HttpPort = FreePort(), FfmpegPath = Ffmpeg, WriteSilenceWhenNoAudio = false };
        await streamer.StartAsync();

        // Three seconds of a 1 kHz tone; without silence only this audio can make segments.
        streamer.PushAudioSamples(Enumerable.Range(0, 3 * 48000).Select(i => 0.5f * MathF.Sin(i * 2 * MathF.PI / 48)).ToArray(), 48000);
        streamer.SetSignalInformation(true, "145.500000 MHz", "Calling", "NFM", "2m", "-41.5 dBFS", "Receiving channel 3/9 | 12.0 ch/s");
        streamer.SetScannerPaused(true);
        streamer.SetPeakFrequency(145501000);
        streamer.SetReceiverSettings(-30, 8, 49.6, 3, 1500, 120, 0.35, true);

        Assert.NotEmpty(await FetchSegmentAsync(streamer.LocalPlayerUrl));
        var status = await Http.GetStringAsync(streamer.LocalPlayerUrl + "status.json");
        foreach (var shown in new[] { "\"signalDetected\":true", "145.500000 MHz", "Calling", "Receiving channel 3/9", "\"paused\":true", "\"peakFrequencyHz\":145501000", "\"gainDb\":49.6", "\"rtlAgc\":true" })
        {
            Assert.Contains(shown, status);
        }
    }

    [Fact]
    public async Task RemoteCommandsAndReceiverSettingsNeedTheOwnerToken()
    {
        using var scanner = new RtlSdrMemoryScanner();
        using var controller = CreateController(scanner);
        var commands = new List<string>();
        var settings = new List<RemoteReceiverSettingsEventArgs>();
        controller.RemoteCommandReceived += (_, command) => commands.Add(command);
        controller.RemoteReceiverSettingsReceived += (_, e) => settings.Add(e);
        var url = await controller.StartAsync(false);
        var token = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LandaLia", "scanner_owner_token.txt"));
        const string Settings = """{"squelchDb":-45,"sensitivityDb":6,"gainDb":33.8,"hysteresisDb":2,"hangMilliseconds":900,"dwellMilliseconds":250,"smoothingFactor":0.5,"rtlAgc":true}""";

        Assert.Equal(HttpStatusCode.Forbidden, await PostAsync(url + "api/command", "hold", null));
        Assert.Equal(HttpStatusCode.Forbidden, await PostAsync(url + "api/receiver", Settings, token + "x"));
        Assert.Empty(commands);
        Assert.Empty(settings);

        Assert.Equal(HttpStatusCode.OK, await PostAsync(url + "api/command", "hold", token));
        Assert.Equal(HttpStatusCode.OK, await PostAsync(url + "api/receiver", Settings, token));

        Assert.Equal("hold", Assert.Single(commands));
        var received = Assert.Single(settings);
        Assert.Equal(-45, received.SquelchDb);
        Assert.Equal(33.8, received.GainDb);
        Assert.Equal(250, received.DwellMilliseconds);
        Assert.True(received.RtlAgc);
    }

    [Fact]
    public async Task TunnelGivesTheAddressTheStandInReportsOrStopsEverythingWhenItCannotStart()
    {
        using var scanner = new RtlSdrMemoryScanner();
        using var failing = CreateController(scanner);
        failing.CloudflaredPath = Path.Combine(TestEnvironment.Root, "missing-cloudflared");

        await Assert.ThrowsAsync<FileNotFoundException>(() => failing.StartAsync(true));
        Assert.False(failing.IsRunning);

        using var controller = CreateController(scanner);
        controller.CloudflaredPath = FindStandIn("cloudflared");

        var url = await controller.StartAsync(true);

        Assert.Equal(controller.InternetPlayerUrl, url);
        Assert.NotEqual(controller.LocalPlayerUrl, url);
        Assert.Contains("stream.m3u8", await Http.GetStringAsync(url));
    }

    /// <summary>The context of a UI thread blocked in a call: nothing posted to it runs.</summary>
    private sealed class BlockedContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state)
        {
        }
    }

    private static RtlSdrInternetStreamingController CreateController(RtlSdrMemoryScanner scanner)
    {
        var controller = new RtlSdrInternetStreamingController { HttpPort = FreePort(), FfmpegPath = Ffmpeg, HlsSegmentSeconds = 1 };
        controller.AttachScanner(scanner);
        return controller;
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string FindStandIn(string name)
    {
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
        {
            var path = Path.Combine(directory.FullName, "stubs", name, name);
            if (File.Exists(path))
                return path;
        }

        throw new FileNotFoundException("The stand-in was not found.", name);
    }

    private static async Task<byte[]> FetchSegmentAsync(string playerUrl)
    {
        Match segment = Match.Empty;
        await WaitUntilAsync(async () =>
        {
            using var response = await Http.GetAsync(playerUrl + "stream.m3u8");
            segment = Regex.Match(await response.Content.ReadAsStringAsync(), @"^\S+\.ts$", RegexOptions.Multiline);
            return segment.Success;
        });
        return await Http.GetByteArrayAsync(playerUrl + segment.Value);
    }

    private static async Task<HttpStatusCode> PostAsync(string url, string body, string? token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body, Encoding.UTF8) };
        if (token != null)
            request.Headers.Add("X-Remote-Token", token);
        using var response = await Http.SendAsync(request);
        return response.StatusCode;
    }

    private static Task WaitUntilAsync(Func<bool> condition) => WaitUntilAsync(() => Task.FromResult(condition()));

    private static async Task WaitUntilAsync(Func<Task<bool>> condition)
    {
        for (var tries = 0; !await condition(); tries++)
        {
            Assert.True(tries < 100, "Timed out.");
            await Task.Delay(100);
        }
    }
}
