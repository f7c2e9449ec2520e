/*
 * Runs a minimal HTTP/1.1 server over a TcpListener and pipes pushed float audio into an ffmpeg
 * child process, which writes a rolling HLS playlist and segments into a fresh temporary folder
 * served back to clients. Two background loops share the started state: one accepts connections
 * and answers each in its own task, and the other pads silence to keep the stream in real time and
 * reports listener-count changes. _audioLock guards the ffmpeg input and sample counting, and
 * _syncRoot guards the listener map and the scanner details that status.json and StatusChanged
 * expose. StartAsync must run before StartQuickCloudflareTunnelAsync; StopAsync and Dispose kill
 * both child processes and delete the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace LandaLia
{
    /// <summary>
    /// Streams the scanner audio as HLS. A small HTTP server on HttpPort serves the player page,
    /// a JSON status and the playlist and segments that ffmpeg makes from the pushed samples.
    /// Remote commands and receiver settings are taken only with RemoteControlToken. A quick
    /// Cloudflare tunnel can publish the server on the internet.
    /// </summary>
    public sealed class RtlSdrInternetAudioStreamer : IDisposable
    {
        /// <summary>
        /// Used as ffmpeg's output name and as the relative address the player page loads.
        /// </summary>
        private const string PlaylistName = "stream.m3u8";
        private const string RemoteTokenHeader = "X-Remote-Token";
        /// <summary>
        /// The request line, headers and body must all fit in one buffer of this size.
        /// </summary>
        private const int MaximumRequestBytes = 16384;

        // cloudflared reports the quick tunnel's address framed in a box: "|  https://....  |".
        private static readonly Regex TunnelAddressPattern = new Regex(@"\|\s*(https?://[^\s|]+)\s*\|");

        /// <summary>
        /// Web defaults give camelCase names and case-insensitive reading, so the page's
        /// signalDetected or squelchDb map to the C# properties.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        /// <summary>
        /// Guards the listener map and the scanner and signal fields, which HTTP handler tasks read
        /// while other threads set them.
        /// </summary>
        private readonly object _syncRoot = new();
        /// <summary>
        /// Guards _ffmpegInput, _writtenSamples, _lastAudioUtc and _audioClock, which
        /// PushAudioSamples and the clock loop share.
        /// </summary>
        private readonly object _audioLock = new();
        /// <summary>
        /// One entry per client key, overwritten on each fetch; entries are only removed when
        /// StopAsync clears the map.
        /// </summary>
        private readonly Dictionary<string, DateTime> _listenersSeenUtc = new();
        /// <summary>
        /// Its elapsed time since start sets how many samples the stream should hold by now.
        /// </summary>
        private readonly Stopwatch _audioClock = new();

        private TcpListener? _listener;
        private Process? _ffmpegProcess;
        private Stream? _ffmpegInput;
        private Process? _cloudflaredProcess;
        private CancellationTokenSource? _cancellation;
        private string? _hlsDirectory;
        /// <summary>
        /// Counts samples, not bytes, written to ffmpeg since start.
        /// </summary>
        private long _writtenSamples;
        /// <summary>
        /// MinValue at start makes the clock loop treat audio as absent from the first tick.
        /// </summary>
        private DateTime _lastAudioUtc;
        /// <summary>
        /// The last count sent from the clock loop, so StatusChanged fires only when the count
        /// changes.
        /// </summary>
        private int _reportedListeners;
        private bool _disposed;

        private bool _signalDetected;
        private string _frequency = "";
        private string _channelName = "";
        private string _mode = "";
        private string _bank = "";
        private string _signalLevel = "";
        private string _scannerProgress = "";
        private bool _scannerPaused;
        private double _peakFrequencyHz;
        /// <summary>
        /// Null until SetReceiverSettings is called; status.json then carries receiver: null and
        /// the page leaves the form empty.
        /// </summary>
        private RemoteReceiverSettingsEventArgs? _receiverSettings;

        public RtlSdrInternetAudioStreamer()
        {
            string toolsDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LandaLia",
                "Tools");

            FfmpegPath = Path.Combine(toolsDirectory, "ffmpeg.exe");
            CloudflaredPath = Path.Combine(toolsDirectory, "cloudflared.exe");
        }

        public event EventHandler<string>? DiagnosticMessage;

        public event EventHandler<RtlSdrStreamStatusEventArgs>? StatusChanged;

        /// <summary>
        /// Raised on an HTTP handler thread with the trimmed body of a tokened POST to
        /// /api/command.
        /// </summary>
        public event EventHandler<string>? RemoteCommandReceived;

        /// <summary>
        /// Raised on an HTTP handler thread with the deserialized body of a tokened POST to
        /// /api/receiver.
        /// </summary>
        public event EventHandler<RemoteReceiverSettingsEventArgs>? RemoteReceiverSettingsReceived;

        public int HttpPort { get; set; } = 8787;

        /// <summary>Rate of the mono float samples given to PushAudioSamples.</summary>
        public int InputSampleRate { get; set; } = 48000;

        public int AudioBitrateKbps { get; set; } = 48;

        public int HlsSegmentSeconds { get; set; } = 1;

        public int HlsPlaylistSegments { get; set; } = 8;

        public bool BindOnlyToLocalComputer { get; set; } = true;

        public bool WriteSilenceWhenNoAudio { get; set; } = true;

        /// <summary>
        /// While this is empty, every POST is answered 403.
        /// </summary>
        public string RemoteControlToken { get; set; } = "";

        public string FfmpegPath { get; set; }

        public string CloudflaredPath { get; set; }

        public bool IsRunning { get; private set; }

        public string LocalPlayerUrl { get; private set; } = "";

        /// <summary>The tunnel's address; empty until a tunnel is started.</summary>
        public string InternetPlayerUrl { get; private set; } = "";

        /// <summary>
        /// Distinct clients (by X-Forwarded-For, else by address) that fetched the playlist or a
        /// segment within the last few segment lengths.
        /// </summary>
        public int ConnectedListeners
        {
            get
            {
                // The window is three segment lengths with a 10 s floor: 1 s segments give 10 s,
                // and 5 s segments give 15 s.
                DateTime since = DateTime.UtcNow - TimeSpan.FromSeconds(Math.Max(10, HlsSegmentSeconds * 3));

                lock (_syncRoot)
                {
                    return _listenersSeenUtc.Values.Count(seenUtc => seenUtc >= since);
                }
            }
        }

        public Task StartAsync()
        {
            ThrowIfDisposed();

            // A repeated start is a no-op, so the listener and ffmpeg are not started twice.
            if (IsRunning)
            {
                return Task.CompletedTask;
            }

            if (!File.Exists(FfmpegPath))
            {
                throw new FileNotFoundException("ffmpeg was not found.", FfmpegPath);
            }

            // A new GUID folder per start, so segments from an earlier run are never served.
            _hlsDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "LandaLia", "Hls-" + Guid.NewGuid().ToString("N"))).FullName;

            // Start throws if the port is taken, before any ffmpeg process exists.
            _listener = new TcpListener(BindOnlyToLocalComputer ? IPAddress.Loopback : IPAddress.Any, HttpPort);
            _listener.Start();

            // ffmpeg reads mono 32-bit float PCM from stdin and keeps a live playlist of the last
            // HlsPlaylistSegments AAC segments in the working directory.
            _ffmpegProcess = new Process
            {
                StartInfo = new ProcessStartInfo(FfmpegPath)
                {
                    ArgumentList =
                    {
                        "-hide_banner", "-loglevel", "warning",
                        "-f", "f32le", "-ar", InputSampleRate.ToString(), "-ac", "1", "-i", "pipe:0",
                        "-vn", "-c:a", "aac", "-b:a", AudioBitrateKbps + "k",
                        "-f", "hls", "-hls_time", HlsSegmentSeconds.ToString(), "-hls_list_size", HlsPlaylistSegments.ToString(),
                        "-hls_flags", "delete_segments", "-hls_segment_filename", "segment%d.ts", PlaylistName
                    },
                    WorkingDirectory = _hlsDirectory,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardError = true
                }
            };
            // The handler runs on a thread-pool thread, so DiagnosticMessage subscribers are not
            // called on the UI thread.
            _ffmpegProcess.ErrorDataReceived += (_, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Data))
                {
                    RaiseDiagnostic("ffmpeg: " + e.Data);
                }
            };
            _ffmpegProcess.Start();
            // Reading stderr asynchronously is what raises ErrorDataReceived, and it keeps the
            // pipe from filling.
            _ffmpegProcess.BeginErrorReadLine();

            lock (_audioLock)
            {
                // The reset happens under the lock, so the clock loop never sees the new stream
                // paired with old counts; restarting the clock aligns zero samples with zero
                // elapsed time.
                _ffmpegInput = _ffmpegProcess.StandardInput.BaseStream;
                _writtenSamples = 0;
                _lastAudioUtc = DateTime.MinValue;
                _audioClock.Restart();
            }

            _cancellation = new CancellationTokenSource();
            // Always the loopback address, even when bound to all interfaces.
            LocalPlayerUrl = "http://127.0.0.1:" + HttpPort + "/";
            IsRunning = true;

            // Both loops run unawaited and end when the token is cancelled in StopAsync.
            _ = AcceptClientsAsync(_listener, _cancellation.Token);
            _ = RunAudioClockAsync(_cancellation.Token);

            RaiseDiagnostic("HLS server listening at " + LocalPlayerUrl);
            RaiseStatusChanged();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Starts cloudflared for the local port and returns the public address it reports.
        /// </summary>
        public async Task<string> StartQuickCloudflareTunnelAsync()
        {
            ThrowIfDisposed();

            if (!IsRunning)
            {
                throw new InvalidOperationException("The HLS server is not running.");
            }

            if (!File.Exists(CloudflaredPath))
            {
                throw new FileNotFoundException("cloudflared was not found.", CloudflaredPath);
            }

            // Continuations run asynchronously, so the awaiting caller does not resume inside the
            // stderr handler.
            var address = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(CloudflaredPath)
                {
                    ArgumentList = { "tunnel", "--no-autoupdate", "--url", "http://127.0.0.1:" + HttpPort },
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true
                }
            };
            process.ErrorDataReceived += (_, e) =>
            {
                // Null data means stderr has closed, that is, the process ended; if an address was
                // already set, TrySetException changes nothing.
                if (e.Data == null)
                {
                    address.TrySetException(new InvalidOperationException("cloudflared ended without a tunnel address."));
                    return;
                }

                RaiseDiagnostic("cloudflared: " + e.Data);
                Match match = TunnelAddressPattern.Match(e.Data);

                if (match.Success)
                {
                    // Group 1 is the address between the box bars, without the surrounding spaces.
                    address.TrySetResult(match.Groups[1].Value);
                }
            };
            process.Start();
            process.BeginErrorReadLine();

            try
            {
                // Throws TimeoutException after 60 s, and the catch below then kills cloudflared.
                string url = await address.Task.WaitAsync(TimeSpan.FromSeconds(60));
                // Recorded only on success, so a failed start leaves no process for StopAsync to
                // kill.
                _cloudflaredProcess = process;
                // Ensures exactly one trailing slash, so the page's relative links resolve under
                // the tunnel address.
                InternetPlayerUrl = url.TrimEnd('/') + "/";
            }
            catch
            {
                await StopProcessAsync(process);
                throw;
            }

            RaiseDiagnostic("Cloudflare tunnel: " + InternetPlayerUrl);
            RaiseStatusChanged();
            return InternetPlayerUrl;
        }

        public async Task StopAsync()
        {
            // Cleared first, so the final status reports stopped; every step below tolerates a
            // server that never started.
            IsRunning = false;
            // Ends both loops; stopping the listener also makes a pending accept throw, which
            // AcceptClientsAsync treats as the end.
            _cancellation?.Cancel();
            _cancellation?.Dispose();
            _cancellation = null;
            _listener?.Stop();
            _listener = null;

            lock (_audioLock)
            {
                // Later pushes and silence writes become no-ops before ffmpeg is killed.
                _ffmpegInput = null;
            }

            // The tunnel is stopped before ffmpeg, then the folder is deleted once ffmpeg has
            // exited and closed its files.
            await StopProcessAsync(_cloudflaredProcess);
            _cloudflaredProcess = null;
            await StopProcessAsync(_ffmpegProcess);
            _ffmpegProcess = null;
            InternetPlayerUrl = "";

            lock (_syncRoot)
            {
                // Drops the listener count to zero for the final status.
                _listenersSeenUtc.Clear();
            }

            if (_hlsDirectory != null)
            {
                try
                {
                    Directory.Delete(_hlsDirectory, true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A failed delete is only reported; the folder reference is cleared anyway.
                    RaiseDiagnostic("Cannot delete the HLS folder: " + ex.Message);
                }

                _hlsDirectory = null;
            }

            RaiseStatusChanged();
        }

        /// <summary>Feeds mono float samples at InputSampleRate to ffmpeg.</summary>
        public void PushAudioSamples(float[] samples, int sampleRate)
        {
            // Holding the shared lock keeps clock-loop silence from being written in the middle of
            // a real block.
            lock (_audioLock)
            {
                // The timestamp holds off silence padding for 250 ms after each push.
                _lastAudioUtc = DateTime.UtcNow;
                WriteSamples(samples);
            }
        }

        public void SetScannerPaused(bool paused)
        {
            lock (_syncRoot)
            {
                _scannerPaused = paused;
            }
        }

        public void SetPeakFrequency(double peakFrequencyHz)
        {
            lock (_syncRoot)
            {
                _peakFrequencyHz = peakFrequencyHz;
            }
        }

        public void SetReceiverSettings(double squelchDb, double sensitivityDb, double gainDb, double hysteresisDb, int hangMilliseconds, int dwellMilliseconds, double smoothingFactor, bool rtlAgc)
        {
            lock (_syncRoot)
            {
                // Replaces the whole snapshot, which status.json returns and the page uses to fill
                // its form.
                _receiverSettings = new RemoteReceiverSettingsEventArgs
                {
                    SquelchDb = squelchDb,
                    SensitivityDb = sensitivityDb,
                    GainDb = gainDb,
                    HysteresisDb = hysteresisDb,
                    HangMilliseconds = hangMilliseconds,
                    DwellMilliseconds = dwellMilliseconds,
                    SmoothingFactor = smoothingFactor,
                    RtlAgc = rtlAgc
                };
            }
        }

        public void SetSignalInformation(bool signalDetected, string frequency, string channelName, string mode, string bank, string signalLevel, string scannerProgress)
        {
            lock (_syncRoot)
            {
                _signalDetected = signalDetected;
                _frequency = frequency;
                _channelName = channelName;
                _mode = mode;
                _bank = bank;
                _signalLevel = signalLevel;
                _scannerProgress = scannerProgress;
            }
        }

        private void WriteSamples(ReadOnlySpan<float> samples)
        {
            // Null before start, after stop or after a failed write; the samples are then dropped
            // without being counted.
            if (_ffmpegInput == null)
            {
                return;
            }

            try
            {
                // AsBytes reinterprets the floats in machine byte order, which matches ffmpeg's
                // f32le input on little-endian hosts.
                _ffmpegInput.Write(MemoryMarshal.AsBytes(samples));
                // Flushing each block hands it to ffmpeg at once instead of leaving it in the pipe
                // buffer.
                _ffmpegInput.Flush();
                // Counted only after a successful write, so the clock loop pads again for audio
                // that failed.
                _writtenSamples += samples.Length;
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                // ffmpeg has ended; its own messages tell why.
                RaiseDiagnostic("Cannot write audio to ffmpeg: " + ex.Message);
                // Cleared so later writes skip rather than throw again.
                _ffmpegInput = null;
            }
        }

        /// <summary>
        /// Keeps the stream going in real time: while no audio comes, silence fills up to the
        /// time since the start. Listener changes are reported from here too.
        /// </summary>
        private async Task RunAudioClockAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(100, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                if (WriteSilenceWhenNoAudio)
                {
                    lock (_audioLock)
                    {
                        // Worked example at 48000 Hz: after 2.5 s the stream should hold 120000
                        // samples; with 100000 written, 20000 zero samples (about 0.42 s) are
                        // added.
                        long missingSamples = (long)(_audioClock.Elapsed.TotalSeconds * InputSampleRate) - _writtenSamples;

                        // Pads only when behind the clock and no real audio arrived for over 250
                        // ms, so short gaps between pushes are left alone; when pushes run ahead,
                        // the count is negative and nothing is written.
                        if (missingSamples > 0 && DateTime.UtcNow - _lastAudioUtc > TimeSpan.FromMilliseconds(250))
                        {
                            WriteSamples(new float[missingSamples]);
                        }
                    }
                }

                // Polled every tick, so listeners that age out of the window are reported even
                // when no request arrives.
                int listeners = ConnectedListeners;

                if (listeners != _reportedListeners)
                {
                    _reportedListeners = listeners;
                    RaiseStatusChanged();
                }
            }
        }

        private async Task AcceptClientsAsync(TcpListener listener, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                TcpClient client;

                try
                {
                    client = await listener.AcceptTcpClientAsync(cancellationToken);
                }
                catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException)
                {
                    return;
                }

                // Each client is served unawaited, so a slow client does not hold up the next
                // accept.
                _ = ServeClientAsync(client);
            }
        }

        /// <summary>Answers one HTTP/1.1 request and closes the connection.</summary>
        private async Task ServeClientAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    byte[] buffer = new byte[MaximumRequestBytes];
                    int length = 0;
                    int headerEnd;

                    // Reads until the blank line that ends the headers; headerEnd is the index of
                    // the CR LF CR LF.
                    while ((headerEnd = buffer.AsSpan(0, length).IndexOf("\r\n\r\n"u8)) < 0)
                    {
                        int read = await stream.ReadAsync(buffer.AsMemory(length));

                        if (read == 0)
                        {
                            // The client closed before a full request arrived; the connection is
                            // dropped without a reply.
                            return;
                        }

                        length += read;
                    }

                    string[] lines = Encoding.ASCII.GetString(buffer, 0, headerEnd).Split("\r\n");
                    // For "GET /segment3.ts?x=1 HTTP/1.1" the method is GET and, after the query
                    // is dropped below, the path is /segment3.ts; a request line without spaces
                    // gets the path /.
                    string[] requestLine = lines[0].Split(' ');
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                    foreach (string line in lines.Skip(1))
                    {
                        int colon = line.IndexOf(':');

                        // Colon > 0 skips lines that have no header name.
                        if (colon > 0)
                        {
                            headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                        }
                    }

                    int bodyStart = headerEnd + 4;
                    // A non-numeric Content-Length throws FormatException, which closes the
                    // connection below without an answer.
                    int contentLength = headers.TryGetValue("Content-Length", out string? lengthText) ? int.Parse(lengthText) : 0;

                    // Keeps reading until Content-Length body bytes follow the header block.
                    while (length < bodyStart + contentLength)
                    {
                        int read = await stream.ReadAsync(buffer.AsMemory(length));

                        if (read == 0)
                        {
                            return;
                        }

                        length += read;
                    }

                    // With X-Forwarded-For, its first entry (the originating client) is the
                    // listener key; otherwise it is the socket peer's address.
                    string listener = headers.TryGetValue("X-Forwarded-For", out string? forwardedFor)
                        ? forwardedFor.Split(',')[0].Trim()
                        : ((IPEndPoint)client.Client.RemoteEndPoint!).Address.ToString();

                    (int status, string contentType, byte[] content) = Answer(
                        requestLine[0],
                        requestLine.Length > 1 ? requestLine[1].Split('?')[0] : "/",
                        headers,
                        Encoding.UTF8.GetString(buffer, bodyStart, contentLength),
                        listener);

                    // Status codes without a phrase here, such as 500, are sent as "Error".
                    string head = "HTTP/1.1 " + status + (status switch { 200 => " OK", 403 => " Forbidden", 404 => " Not Found", _ => " Error" }) + "\r\n" +
                        "Content-Type: " + contentType + "\r\n" +
                        "Content-Length: " + content.Length + "\r\n" +
                        "Cache-Control: no-cache\r\n" +
                        "Connection: close\r\n\r\n";

                    // With Content-Length and Connection: close, the client knows where the reply
                    // ends; disposing the client then closes the socket.
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
                    await stream.WriteAsync(content);
                }
                catch (Exception ex) when (ex is IOException or SocketException or FormatException or ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// POSTs pass through the token check; any other method is answered as a GET.
        /// </summary>
        private (int Status, string ContentType, byte[] Content) Answer(string method, string path, Dictionary<string, string> headers, string body, string listener)
        {
            const string Text = "text/plain; charset=utf-8";

            if (method == "POST")
            {
                // A POST needs a configured token, the header present, and an exact ordinal match.
                if (string.IsNullOrEmpty(RemoteControlToken) || !headers.TryGetValue(RemoteTokenHeader, out string? token) || token != RemoteControlToken)
                {
                    return (403, Text, "Forbidden"u8.ToArray());
                }

                try
                {
                    // A POST to /api/command with a blank body fails this test and falls through
                    // to the 404 below.
                    if (path == "/api/command" && !string.IsNullOrWhiteSpace(body))
                    {
                        RemoteCommandReceived?.Invoke(this, body.Trim());
                    }
                    else if (path == "/api/receiver")
                    {
                        // A body of JSON null deserializes to null, is turned into a
                        // JsonException, and is answered 500.
                        RemoteReceiverSettingsEventArgs settings = JsonSerializer.Deserialize<RemoteReceiverSettingsEventArgs>(body, JsonOptions)
                            ?? throw new JsonException("No receiver settings.");
                        RemoteReceiverSettingsReceived?.Invoke(this, settings);
                    }
                    else
                    {
                        return (404, Text, "Not found"u8.ToArray());
                    }
                }
                catch (Exception ex)
                {
                    RaiseDiagnostic("Remote request " + path + " failed: " + ex.Message);
                    // Any failure, including an exception thrown by an event subscriber, returns
                    // 500 with its message.
                    return (500, Text, Encoding.UTF8.GetBytes(ex.Message));
                }

                return (200, Text, "OK"u8.ToArray());
            }

            if (path == "/")
            {
                return (200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(PlayerPage));
            }

            if (path == "/status.json")
            {
                object scannerState;

                lock (_syncRoot)
                {
                    // A snapshot taken under the lock, so paused, peak and receiver come from one
                    // moment.
                    scannerState = new { paused = _scannerPaused, peakFrequencyHz = _peakFrequencyHz, receiver = _receiverSettings };
                }

                // CreateStatus takes _syncRoot itself, so it is called after the block above has
                // released it.
                return (200, "application/json", JsonSerializer.SerializeToUtf8Bytes(new { status = CreateStatus(), scanner = scannerState }, JsonOptions));
            }

            // GetFileName drops any directory part, so only files directly in the HLS folder can
            // be served.
            string name = Path.GetFileName(path);
            // A local copy, so a StopAsync that clears the field mid-request does not change the
            // path used here.
            string? directory = _hlsDirectory;

            if (directory != null && (name.EndsWith(".m3u8", StringComparison.Ordinal) || name.EndsWith(".ts", StringComparison.Ordinal)))
            {
                try
                {
                    // ffmpeg replaces the playlist and deletes old segments while they are read.
                    using var file = new FileStream(Path.Combine(directory, name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    byte[] content = new byte[file.Length];
                    file.ReadExactly(content);

                    lock (_syncRoot)
                    {
                        // Only playlist and segment fetches count as listening; status.json polls
                        // do not.
                        _listenersSeenUtc[listener] = DateTime.UtcNow;
                    }

                    return (200, name.EndsWith(".ts", StringComparison.Ordinal) ? "video/mp2t" : "application/vnd.apple.mpegurl", content);
                }
                catch (IOException)
                {
                }
            }

            return (404, Text, "Not found"u8.ToArray());
        }

        private RtlSdrStreamStatusEventArgs CreateStatus()
        {
            // Read before taking the lock because the property takes _syncRoot itself.
            int listeners = ConnectedListeners;

            lock (_syncRoot)
            {
                return new RtlSdrStreamStatusEventArgs
                {
                    IsRunning = IsRunning,
                    SignalDetected = _signalDetected,
                    ConnectedListeners = listeners,
                    LocalPlayerUrl = LocalPlayerUrl,
                    InternetPlayerUrl = InternetPlayerUrl,
                    Frequency = _frequency,
                    ChannelName = _channelName,
                    Mode = _mode,
                    Bank = _bank,
                    SignalLevel = _signalLevel,
                    ScannerProgress = _scannerProgress
                };
            }
        }

        private static async Task StopProcessAsync(Process? process)
        {
            if (process == null)
            {
                return;
            }

            try
            {
                // Kill(true) ends the whole process tree.
                process.Kill(true);
                await process.WaitForExitAsync();
            }
            catch (InvalidOperationException)
            {
                // It has already ended.
            }

            // Disposed on both paths, whether the kill worked or the process had already ended.
            process.Dispose();
        }

        private void RaiseStatusChanged()
        {
            // Runs on the caller's thread, which is a thread-pool thread when the clock loop calls
            // it.
            StatusChanged?.Invoke(this, CreateStatus());
        }

        private void RaiseDiagnostic(string message)
        {
            DiagnosticMessage?.Invoke(this, message);
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(RtlSdrInternetAudioStreamer));
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // Set before stopping, so a later StartAsync or tunnel start throws
            // ObjectDisposedException.
            _disposed = true;
            // Blocks the calling thread until both processes are gone and the folder is deleted.
            StopAsync().GetAwaiter().GetResult();
        }

        // The player page: plays the HLS stream (natively, else through hls.js), polls
        // status.json and, opened with ?token=..., sends commands and receiver settings.
        private const string PlayerPage = """
            <!DOCTYPE html>
            <html>
            <head>
            <meta charset="utf-8">
            <meta name="viewport" content="width=device-width, initial-scale=1">
            <title>LandaLia RTL-SDR scanner</title>
            <style>
            body { font-family: Segoe UI, sans-serif; background: #11182F; color: #E7EBF0; margin: 24px; }
            #frequency { font-size: 2em; color: #FF62E0; }
            input[type=number] { width: 6em; }
            </style>
            </head>
            <body>
            <h1>LandaLia RTL-SDR scanner</h1>
            <audio id="audio" controls autoplay></audio>
            <p><span id="frequency">-</span> <span id="channelName"></span></p>
            <p><b id="signal"></b> | <span id="mode"></span> | <span id="bank"></span> | <span id="signalLevel"></span> | peak <span id="peak">-</span></p>
            <p><span id="scannerProgress"></span> | <b id="paused"></b> | listeners <span id="listeners">0</span></p>
            <p id="receiver"></p>
            <div id="control" hidden>
            <button onclick="send('api/command', 'hold')">Hold</button>
            <button onclick="send('api/command', 'resume')">Resume</button>
            <button onclick="send('api/command', 'previous')">Previous</button>
            <button onclick="send('api/command', 'next')">Next</button>
            <form id="settings"></form>
            </div>
            <script src="https://cdn.jsdelivr.net/npm/hls.js@1"></script>
            <script>
            const token = new URLSearchParams(location.search).get('token');
            const names = ['squelchDb', 'sensitivityDb', 'gainDb', 'hysteresisDb', 'hangMilliseconds', 'dwellMilliseconds', 'smoothingFactor', 'rtlAgc'];
            const audio = document.getElementById('audio');
            const form = document.getElementById('settings');
            if (audio.canPlayType('application/vnd.apple.mpegurl') || !window.Hls) {
                audio.src = 'stream.m3u8';
            } else {
                const hls = new Hls();
                hls.loadSource('stream.m3u8');
                hls.attachMedia(audio);
            }
            form.innerHTML = names.map(n => `<label>${n} <input name="${n}" type="${n == 'rtlAgc' ? 'checkbox' : 'number'}" step="any"></label> `).join('') + '<button>Apply</button>';
            form.onsubmit = e => {
                e.preventDefault();
                send('api/receiver', JSON.stringify(Object.fromEntries(names.map(n => [n, n == 'rtlAgc' ? form[n].checked : Number(form[n].value)]))));
            };
            document.getElementById('control').hidden = !token;
            function send(path, body) {
                fetch(path, { method: 'POST', headers: { 'X-Remote-Token': token }, body: body });
            }
            function show(id, text) {
                document.getElementById(id).textContent = text;
            }
            async function poll() {
                try {
                    const s = await (await fetch('status.json', { cache: 'no-store' })).json();
                    for (const id of ['frequency', 'channelName', 'mode', 'bank', 'signalLevel', 'scannerProgress']) show(id, s.status[id] || '');
                    show('signal', s.status.signalDetected ? 'SIGNAL' : 'no signal');
                    show('listeners', s.status.connectedListeners);
                    show('paused', s.scanner.paused ? 'PAUSED' : 'scanning');
                    show('peak', s.scanner.peakFrequencyHz > 0 ? (s.scanner.peakFrequencyHz / 1e6).toFixed(6) + ' MHz' : '-');
                    const r = s.scanner.receiver;
                    if (r) {
                        show('receiver', names.map(n => n + ' ' + r[n]).join(' | '));
                        if (!form.contains(document.activeElement)) names.forEach(n => form[n][n == 'rtlAgc' ? 'checked' : 'value'] = r[n]);
                    }
                } catch (e) {
                }
                setTimeout(poll, 1000);
            }
            poll();
            </script>
            </body>
            </html>
            """;
    }
}
