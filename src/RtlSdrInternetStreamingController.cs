/*
 * Connects an RTL-SDR memory scanner to an internet audio streamer. The controller subscribes to
 * the scanner's events and forwards its 48 kHz audio, channel details, signal details and receiver
 * settings to a running streamer. It also re-raises the streamer's diagnostics, status and remote
 * commands as its own events. AttachScanner must run before StartAsync, which builds and starts
 * the streamer and can open a quick tunnel; when a scanner user name is set, it then registers the
 * tunnel URL with a scanner directory and starts a heartbeat that refreshes the entry. StopAsync
 * stops the heartbeat, unregisters and then stops the streamer. Scanner and streamer references
 * are swapped under one lock, and readers use a copy after releasing it.
 */
using System;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.IO;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace LandaLia
{
    public sealed class RtlSdrInternetStreamingController : IDisposable
    {
        /// <summary>
        /// Shape of the JSON file that holds the web password encrypted for the current user; only
        /// LoadOrCreateWebAccessPassword reads and writes it, and Version is written as 1 but not
        /// checked on read.
        /// </summary>
        private sealed class WebAccessSettings
        {
            public int Version { get; set; } = 1;
            public string EncryptedPassword { get; set; } = "";
            public DateTime CreatedUtc { get; set; }
        }

        /// <summary>
        /// Rate the scanner's audio is treated as having; it is given both as the streamer's input
        /// rate and with every pushed block, so the two uses must change together.
        /// </summary>
        private const int ScannerAudioSampleRate = 48000;

        /// <summary>
        /// Taken whenever _scanner or _streamer is swapped; handlers copy the reference under it
        /// and call the streamer or scanner after releasing it.
        /// </summary>
        private readonly object _syncRoot = new object();

        private RtlSdrMemoryScanner _scanner;
        private RtlSdrInternetAudioStreamer _streamer;

        /// <summary>
        /// True only while the seven scanner handlers are subscribed, so DetachScannerInternal
        /// knows whether there is anything to unsubscribe.
        /// </summary>
        private bool _eventsAttached;
        private bool _disposed;
        /// <summary>
        /// Latest level from SignalLevelChanged, shown in status and in the dBFS text; starting at
        /// -120 gives a value to show before the first update.
        /// </summary>
        private double _lastSignalLevelDb = -120.0;
        /// <summary>
        /// Channel count cached on attach and on channel change; the signal handlers use the larger
        /// of this and the live count.
        /// </summary>
        private int _channelCount;
        /// <summary>
        /// The heartbeat pair is replaced in StartDirectoryHeartbeat and is cancelled, awaited and
        /// disposed in StopDirectoryHeartbeatAndUnregisterAsync.
        /// </summary>
        private CancellationTokenSource _directoryHeartbeatCancellation;
        private Task _directoryHeartbeatTask;
        /// <summary>
        /// Set only after a successful directory registration; while set, InternetPlayerUrl points
        /// at the directory page, and stop uses it to unregister.
        /// </summary>
        private string _registeredScannerName;
        /// <summary>
        /// Owner token persisted in local app data; it is sent with directory requests and becomes
        /// the streamer's remote control token.
        /// </summary>
        private string _scannerOwnerToken;
        /// <summary>
        /// Cache behind WebAccessPassword; it is filled on first read or on first registration.
        /// </summary>
        private string _webAccessPassword;
        /// <summary>
        /// One client for every directory request; Dispose releases it after stopping.
        /// </summary>
        private readonly HttpClient _directoryHttpClient = new HttpClient();

        /// <summary>
        /// Trailing slashes are trimmed before "/api/..." or "/radio/" is appended, so a base with
        /// or without a final slash gives the same URLs.
        /// </summary>
        public string ScannerDirectoryBaseUrl { get; set; } = "https://scanner-directory.example";

        public event EventHandler<RtlSdrInternetStreamingStatusEventArgs> StatusChanged;

        public event EventHandler<string> DiagnosticMessage;

        /// <summary>
        /// Defaults are HTTP port 8787, 48 kbps audio, 1-second HLS segments with 8 in the
        /// playlist, and silence written when no audio arrives. They are copied into a new streamer
        /// at start, so changes apply from the next start.
        /// </summary>
        public RtlSdrInternetStreamingController()
        {
            HttpPort = 8787;
            AudioBitrateKbps = 48;
            HlsSegmentSeconds = 1;
            HlsPlaylistSegments = 8;
            WriteSilenceWhenNoAudio = true;
        }

        public int HttpPort { get; set; }

        public int AudioBitrateKbps { get; set; }

        public int HlsSegmentSeconds { get; set; }

        public int HlsPlaylistSegments { get; set; }

        public bool WriteSilenceWhenNoAudio { get; set; }

        /// <summary>
        /// Used only when not blank; otherwise the streamer keeps its own path.
        /// </summary>
        public string FfmpegPath { get; set; }

        public string CloudflaredPath { get; set; }

        /// <summary>
        /// Used only when a tunnel is started. It is trimmed and lower-cased, must then match 3–32
        /// of a–z, 0–9, '-' or '_', or the start fails and everything is stopped.
        /// </summary>
        public string ScannerUserName { get; set; }

        /// <summary>
        /// Loaded or generated on first read and then cached; the first read may create the
        /// password file, and a failed save throws out of the getter.
        /// </summary>
        public string WebAccessPassword
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_webAccessPassword))
                {
                    _webAccessPassword = LoadOrCreateWebAccessPassword();
                }

                return _webAccessPassword;
            }
        }

        /// <summary>
        /// Optional source for the scan rate in the progress text; an exception from it is shown as
        /// 0.0 ch/s.
        /// </summary>
        public Func<double> ChannelsPerSecondProvider { get; set; }

        /// <summary>
        /// True only when a streamer exists and reports running; StopAsync clears the reference
        /// first, so this turns false before the streamer finishes stopping.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                lock (_syncRoot)
                {
                    return _streamer != null && _streamer.IsRunning;
                }
            }
        }

        public string LocalPlayerUrl
        {
            get
            {
                lock (_syncRoot)
                {
                    return _streamer != null ? _streamer.LocalPlayerUrl : null;
                }
            }
        }

        /// <summary>
        /// Ignored unless a streamer is running; the call runs on the copied reference without
        /// holding the lock.
        /// </summary>
        public void SetPeakFrequency(double peakFrequencyHz)
        {
            RtlSdrInternetAudioStreamer streamer;
            lock (_syncRoot)
            {
                streamer = _streamer;
            }

            if (streamer == null || !streamer.IsRunning)
            {
                return;
            }

            streamer.SetPeakFrequency(peakFrequencyHz);
        }

        /// <summary>
        /// After registration this is the directory page, e.g. name "my-scanner" gives the base URL
        /// + "/radio/my-scanner"; otherwise it is the streamer's own internet URL, and it is null
        /// with no streamer.
        /// </summary>
        public string InternetPlayerUrl
        {
            get
            {
                lock (_syncRoot)
                {
                    if (_streamer == null)
                    {
                        return null;
                    }

                    if (!string.IsNullOrWhiteSpace(_registeredScannerName))
                    {
                        return ScannerDirectoryBaseUrl.TrimEnd('/') + "/radio/" + Uri.EscapeDataString(_registeredScannerName);
                    }

                    return _streamer.InternetPlayerUrl;
                }
            }
        }

        /// <summary>
        /// Attaching the same scanner again only refreshes the channel count, so handlers are never
        /// added twice; a different scanner first has the old one's handlers removed.
        /// </summary>
        public void AttachScanner(RtlSdrMemoryScanner scanner)
        {
            ThrowIfDisposed();

            if (scanner == null)
            {
                throw new ArgumentNullException(nameof(scanner));
            }

            lock (_syncRoot)
            {
                if (ReferenceEquals(_scanner, scanner) && _eventsAttached)
                {
                    _channelCount = scanner.Channels.Count;
                    return;
                }

                // Unsubscribes any previous scanner so two scanners never feed the same stream.
                DetachScannerInternal();

                _scanner = scanner;
                _channelCount = scanner.Channels.Count;

                _scanner.AudioSamplesAvailable += Scanner_AudioSamplesAvailable;
                _scanner.ChannelChanged += Scanner_ChannelChanged;
                _scanner.SignalDetected += Scanner_SignalDetected;
                _scanner.SignalLost += Scanner_SignalLost;
                _scanner.SignalLevelChanged += Scanner_SignalLevelChanged;
                _scanner.StatusChanged += Scanner_StatusChanged;
                _scanner.ErrorOccurred += Scanner_ErrorOccurred;

                _eventsAttached = true;
            }

            RaiseDiagnostic("Internet streaming controller attached to RTL-SDR scanner.");
        }

        public void DetachScanner()
        {
            lock (_syncRoot)
            {
                DetachScannerInternal();
            }

            RaiseDiagnostic("Internet streaming controller detached from RTL-SDR scanner.");
        }

        /// <summary>
        /// Returns the URL to share: the directory page when registration ran, the tunnel URL when
        /// only a tunnel was opened, or the local player URL. A call while already running returns
        /// the current URL and builds nothing new.
        /// </summary>
        public async Task<string> StartAsync(bool startCloudflareTunnel)
        {
            ThrowIfDisposed();

            RtlSdrInternetAudioStreamer streamer;

            lock (_syncRoot)
            {
                if (_scanner == null)
                {
                    throw new InvalidOperationException("RTL-SDR scanner is not attached. Call AttachScanner(_rtl) first.");
                }

                // The token is needed before the streamer is built, because it is passed to the
                // streamer as its remote control token.
                if (string.IsNullOrWhiteSpace(_scannerOwnerToken))
                {
                    _scannerOwnerToken = LoadOrCreateScannerOwnerToken();
                }

                if (_streamer != null && _streamer.IsRunning)
                {
                    // InternetPlayerUrl takes _syncRoot again; Monitor locks are reentrant on the
                    // same thread, so this nested lock does not block.
                    return InternetPlayerUrl ?? _streamer.LocalPlayerUrl;
                }

                // All settings are copied at this moment; later property changes do not reach a
                // running streamer.
                _streamer = new RtlSdrInternetAudioStreamer
                {
                    HttpPort = HttpPort,
                    InputSampleRate = ScannerAudioSampleRate,
                    AudioBitrateKbps = AudioBitrateKbps,
                    HlsSegmentSeconds = HlsSegmentSeconds,
                    HlsPlaylistSegments = HlsPlaylistSegments,
                    BindOnlyToLocalComputer = true,
                    WriteSilenceWhenNoAudio = WriteSilenceWhenNoAudio,
                    RemoteControlToken = _scannerOwnerToken
                };

                if (!string.IsNullOrWhiteSpace(FfmpegPath))
                {
                    _streamer.FfmpegPath = FfmpegPath;
                }

                if (!string.IsNullOrWhiteSpace(CloudflaredPath))
                {
                    _streamer.CloudflaredPath = CloudflaredPath;
                }

                // Handlers are attached before the streamer starts so its startup messages and
                // status reach listeners; StopAsync removes these same four.
                _streamer.DiagnosticMessage += Streamer_DiagnosticMessage;
                _streamer.StatusChanged += Streamer_StatusChanged;
                _streamer.RemoteCommandReceived += Streamer_RemoteCommandReceived;
                _streamer.RemoteReceiverSettingsReceived += Streamer_RemoteReceiverSettingsReceived;

                streamer = _streamer;
            }

            // Runs outside the lock because starting, the tunnel and registration all await.
            try
            {
                await streamer.StartAsync();
                // Sends the current channel to the new streamer as "Scanning", so listeners see
                // channel text before the first scanner event arrives.
                UpdateStreamerFromCurrentChannel(false);

                string result = streamer.LocalPlayerUrl;

                if (startCloudflareTunnel)
                {
                    result = await streamer.StartQuickCloudflareTunnelAsync();

                    // Registration needs the streamer's internet URL, so it only happens with a
                    // tunnel, and the heartbeat starts only after registration succeeds.
                    if (!string.IsNullOrWhiteSpace(ScannerUserName))
                    {
                        result = await RegisterScannerDirectoryAsync(ScannerUserName, streamer.InternetPlayerUrl);
                        StartDirectoryHeartbeat();
                    }
                }

                RaiseDiagnostic("Internet audio streaming started: " + result);
                RaiseCombinedStatus();
                return result;
            }
            catch
            {
                await StopAsync();
                throw;
            }
        }

        /// <summary>
        /// Logs the command and passes it on unchanged, with the controller as sender.
        /// </summary>
        private void Streamer_RemoteCommandReceived(object sender, string command)
        {
            RaiseDiagnostic("Remote scanner command: " + command);
            RemoteCommandReceived?.Invoke(this, command);
        }


        public event EventHandler<string> RemoteCommandReceived;

        public event EventHandler<RemoteReceiverSettingsEventArgs> RemoteReceiverSettingsReceived;

        /// <summary>
        /// Passes the streamer's settings object on unchanged, with the controller as sender.
        /// </summary>
        private void Streamer_RemoteReceiverSettingsReceived(object sender, RemoteReceiverSettingsEventArgs e)
        {
            RaiseDiagnostic("Remote receiver settings received.");
            RemoteReceiverSettingsReceived?.Invoke(this, e);
        }

        /// <summary>
        /// Starts with a tunnel, so with a user name set this also registers with the directory.
        /// </summary>
        public Task<string> StartAsync()
        {
            return StartAsync(true);
        }

        /// <summary>
        /// Unregisters from the directory before touching the streamer, then removes the four
        /// handlers, stops the streamer and disposes it. With nothing running it only raises
        /// status.
        /// </summary>
        public async Task StopAsync()
        {
            await StopDirectoryHeartbeatAndUnregisterAsync();

            RtlSdrInternetAudioStreamer streamer;

            // Clearing _streamer first makes IsRunning false and makes the audio, signal and
            // status handlers skip the streamer being stopped.
            lock (_syncRoot)
            {
                streamer = _streamer;
                _streamer = null;
            }

            if (streamer == null)
            {
                RaiseCombinedStatus();
                return;
            }

            try
            {
                streamer.DiagnosticMessage -= Streamer_DiagnosticMessage;
                streamer.StatusChanged -= Streamer_StatusChanged;
                streamer.RemoteCommandReceived -= Streamer_RemoteCommandReceived;
                streamer.RemoteReceiverSettingsReceived -= Streamer_RemoteReceiverSettingsReceived;
                // Handlers are already removed, so events raised while stopping no longer reach
                // listeners; a stop error is only logged, and the finally block still disposes the
                // streamer.
                await streamer.StopAsync();
            }
            catch (Exception ex)
            {
                RaiseDiagnostic("Cannot stop Internet audio streamer: " + ex);
            }
            finally
            {
                streamer.Dispose();
            }

            RaiseCombinedStatus();
        }


        /// <summary>
        /// Normalizes the name first, e.g. " My-Scanner " becomes "my-scanner" and passes, while
        /// "ab" (too short) or "radio.one" (contains '.') throw. Returns the directory page URL for
        /// the name.
        /// </summary>
        private async Task<string> RegisterScannerDirectoryAsync(string scannerUserName, string playerUrl)
        {
            string normalizedName = (scannerUserName ?? "").Trim().ToLowerInvariant();

            if (!Regex.IsMatch(normalizedName, "^[a-z0-9_-]{3,32}$"))
            {
                throw new InvalidOperationException("Internet scanner username must contain 3-32 characters: a-z, 0-9, - or _.");
            }

            if (string.IsNullOrWhiteSpace(playerUrl))
            {
                throw new InvalidOperationException("Cloudflare player URL was not created.");
            }

            // Read again on every registration, including each heartbeat refresh.
            _scannerOwnerToken = LoadOrCreateScannerOwnerToken();

            if (string.IsNullOrWhiteSpace(_webAccessPassword))
            {
                _webAccessPassword = LoadOrCreateWebAccessPassword();
            }

            // Sent as JSON with the name, the player URL, the owner token and the web password.
            var payload = new
            {
                name = normalizedName,
                playerUrl = playerUrl,
                ownerToken = _scannerOwnerToken,
                webPassword = _webAccessPassword
            };

            string json = JsonSerializer.Serialize(payload);

            using (StringContent content = new StringContent(json, Encoding.UTF8, "application/json"))
            using (HttpResponseMessage response = await _directoryHttpClient.PostAsync(ScannerDirectoryBaseUrl.TrimEnd('/') + "/api/scanners/register", content))
            {
                string responseText = await response.Content.ReadAsStringAsync();

                // A failed status throws with the code and response body; during start this aborts
                // the start, and in the heartbeat it is logged and retried on the next cycle.
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException("Cannot register the scanner address. HTTP " + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) + ": " + responseText);
                }

                // Set only after success; InternetPlayerUrl, the heartbeat and unregistering all
                // depend on it.
                _registeredScannerName = normalizedName;
                RaiseDiagnostic("Scanner directory registered: " + normalizedName);

                return ScannerDirectoryBaseUrl.TrimEnd('/') + "/radio/" + Uri.EscapeDataString(normalizedName);
            }
        }

        /// <summary>
        /// Cancels and disposes any earlier loop's token source before starting a new loop; the
        /// task is not awaited here, only at stop.
        /// </summary>
        private void StartDirectoryHeartbeat()
        {
            _directoryHeartbeatCancellation?.Cancel();
            _directoryHeartbeatCancellation?.Dispose();

            _directoryHeartbeatCancellation = new CancellationTokenSource();
            _directoryHeartbeatTask = RunDirectoryHeartbeatAsync(_directoryHeartbeatCancellation.Token);
        }

        /// <summary>
        /// Re-registers every 10 minutes with the streamer's current internet URL. A cycle with no
        /// streamer, no URL or no registered name is skipped, but the loop keeps running. Other
        /// errors are logged and the loop continues.
        /// </summary>
        private async Task RunDirectoryHeartbeatAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // The delay comes first, so the first refresh happens 10 minutes after the
                    // initial registration, not right away. Cancelling during the wait throws
                    // OperationCanceledException, which ends the loop. The loop goes on off the
                    // starting thread, so a stop that blocks that thread can still wait for it.
                    await Task.Delay(TimeSpan.FromMinutes(10), cancellationToken).ConfigureAwait(false);

                    RtlSdrInternetAudioStreamer streamer;

                    lock (_syncRoot)
                    {
                        streamer = _streamer;
                    }

                    // StopAsync clears _registeredScannerName, so a cycle that wakes after a stop
                    // skips the call.
                    if (streamer == null || string.IsNullOrWhiteSpace(streamer.InternetPlayerUrl) || string.IsNullOrWhiteSpace(_registeredScannerName))
                    {
                        continue;
                    }

                    await RegisterScannerDirectoryAsync(_registeredScannerName, streamer.InternetPlayerUrl);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    RaiseDiagnostic("Scanner directory heartbeat failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Cancels the heartbeat, waits for it to end, then asks the directory to drop the name.
        /// The fields are cleared before the await, so a second call finds nothing to cancel or
        /// unregister.
        /// </summary>
        private async Task StopDirectoryHeartbeatAndUnregisterAsync()
        {
            CancellationTokenSource cancellation = _directoryHeartbeatCancellation;
            Task heartbeatTask = _directoryHeartbeatTask;

            _directoryHeartbeatCancellation = null;
            _directoryHeartbeatTask = null;

            if (cancellation != null)
            {
                cancellation.Cancel();

                try
                {
                    if (heartbeatTask != null)
                    {
                        await heartbeatTask;
                    }
                }
                catch (OperationCanceledException)
                {
                }

                // Disposed only after the loop has ended, so the loop never uses a disposed token.
                cancellation.Dispose();
            }

            string scannerName = _registeredScannerName;
            _registeredScannerName = null;

            // Nothing to unregister when no registration succeeded.
            if (string.IsNullOrWhiteSpace(scannerName) || string.IsNullOrWhiteSpace(_scannerOwnerToken))
            {
                return;
            }

            try
            {
                var payload = new
                {
                    name = scannerName,
                    ownerToken = _scannerOwnerToken
                };

                string json = JsonSerializer.Serialize(payload);

                using (StringContent content = new StringContent(json, Encoding.UTF8, "application/json"))
                {
                    // Failures here are only logged, so StopAsync goes on to stop the streamer
                    // either way.
                    await _directoryHttpClient.PostAsync(ScannerDirectoryBaseUrl.TrimEnd('/') + "/api/scanners/unregister", content);
                }
            }
            catch (Exception ex)
            {
                RaiseDiagnostic("Scanner directory unregister failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Creates the roaming app-data folder if needed and returns the password file path inside
        /// it; the owner token is kept under local app data instead.
        /// </summary>
        private static string GetWebAccessPasswordFile()
        {
            string directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "LandaLia");

            Directory.CreateDirectory(directory);

            return Path.Combine(directory, "scanner_web_access.json");
        }

        /// <summary>
        /// Returns the stored password when the file exists, decrypts for the current user and
        /// holds a non-blank value. Otherwise it generates a new password, encrypts it with DPAPI
        /// for the current user, base64-encodes it and overwrites the file. A failed save is
        /// rethrown, so a password that was not stored is never returned.
        /// </summary>
        private static string LoadOrCreateWebAccessPassword()
        {
            string passwordFile = GetWebAccessPasswordFile();

            try
            {
                if (File.Exists(passwordFile))
                {
                    string json = File.ReadAllText(passwordFile);
                    WebAccessSettings settings = JsonSerializer.Deserialize<WebAccessSettings>(json);

                    if (settings != null && !string.IsNullOrWhiteSpace(settings.EncryptedPassword))
                    {
                        byte[] encrypted = Convert.FromBase64String(settings.EncryptedPassword);
                        byte[] raw = ProtectedData.Unprotect(
                            encrypted,
                            null,
                            DataProtectionScope.CurrentUser);

                        string value = Encoding.UTF8.GetString(raw);

                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            return value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Cannot read scanner web password: " + ex.Message);
            }

            // Reached when the file is missing, holds a blank value, or any read, parse or decrypt
            // step failed.
            string password = GenerateWebAccessPassword();

            try
            {
                byte[] raw = Encoding.UTF8.GetBytes(password);
                byte[] encrypted = ProtectedData.Protect(
                    raw,
                    null,
                    DataProtectionScope.CurrentUser);

                WebAccessSettings settings = new WebAccessSettings
                {
                    Version = 1,
                    EncryptedPassword = Convert.ToBase64String(encrypted),
                    CreatedUtc = DateTime.UtcNow
                };

                string json = JsonSerializer.Serialize(
                    settings,
                    new JsonSerializerOptions { WriteIndented = true });

                File.WriteAllText(passwordFile, json);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Cannot save scanner web password: " + ex.Message);
                throw;
            }

            return password;
        }

        /// <summary>
        /// Builds 12 characters as three groups of four joined by hyphens (XXXX-XXXX-XXXX, 14
        /// characters in all). The alphabet has 32 symbols and leaves out I, O, 0 and 1, so each
        /// character carries 5 bits and the password carries 60 bits.
        /// </summary>
        private static string GenerateWebAccessPassword()
        {
            const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

            StringBuilder result = new StringBuilder();

            for (int i = 0; i < 12; i++)
            {
                // The hyphen goes in before the 5th and 9th characters, never at the ends.
                if (i == 4 || i == 8)
                {
                    result.Append("-");
                }

                // GetInt32 draws uniformly from 0 to 31 using a cryptographic generator.
                int index = RandomNumberGenerator.GetInt32(alphabet.Length);
                result.Append(alphabet[index]);
            }

            return result.ToString();
        }

        /// <summary>
        /// Returns the trimmed token from local app data, or writes and returns a new one made of
        /// two GUIDs in "N" format, 64 hex characters. If the folder or file cannot be used, a
        /// fresh token is returned without being saved, so it differs on each such call.
        /// </summary>
        private static string LoadOrCreateScannerOwnerToken()
        {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LandaLia");
            string filePath = Path.Combine(directory, "scanner_owner_token.txt");

            try
            {
                Directory.CreateDirectory(directory);

                if (File.Exists(filePath))
                {
                    string existing = File.ReadAllText(filePath).Trim();

                    if (!string.IsNullOrWhiteSpace(existing))
                    {
                        return existing;
                    }
                }

                string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
                File.WriteAllText(filePath, token);
                return token;
            }
            catch
            {
                return Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            }
        }

        /// <summary>
        /// Audio is dropped unless a streamer is running and the block has samples; each block is
        /// pushed at the fixed scanner rate.
        /// </summary>
        private void Scanner_AudioSamplesAvailable(object sender, RtlSdrMemoryScanner.AudioSamplesEventArgs e)
        {
            RtlSdrInternetAudioStreamer streamer;

            lock (_syncRoot)
            {
                streamer = _streamer;
            }

            if (streamer == null || !streamer.IsRunning || e == null || e.Samples == null || e.Samples.Length == 0)
            {
                return;
            }

            streamer.PushAudioSamples(e.Samples, ScannerAudioSampleRate);
        }

        /// <summary>
        /// Refreshes the cached count, then sends the new channel; whether it shows as receiving
        /// comes from the scanner's current squelch state.
        /// </summary>
        private void Scanner_ChannelChanged(object sender, RtlSdrMemoryScanner.MemoryChannelEventArgs e)
        {
            if (e == null || e.Channel == null)
            {
                return;
            }

            RtlSdrMemoryScanner scanner = _scanner;

            if (scanner == null)
            {
                return;
            }

            _channelCount = scanner.Channels.Count;
            UpdateSignalInformation(scanner.IsSquelchOpen, e.Channel, scanner.CurrentChannelIndex, _channelCount);
        }

        /// <summary>
        /// Shows the channel as receiving; the larger of the cached and live counts is used as the
        /// total.
        /// </summary>
        private void Scanner_SignalDetected(object sender, RtlSdrMemoryScanner.MemoryChannelEventArgs e)
        {
            if (e == null || e.Channel == null)
            {
                return;
            }

            RtlSdrMemoryScanner scanner = _scanner;

            if (scanner == null)
            {
                return;
            }

            UpdateSignalInformation(true, e.Channel, scanner.CurrentChannelIndex, Math.Max(_channelCount, scanner.Channels.Count));
        }

        /// <summary>
        /// Shows the channel as scanning again once the signal drops.
        /// </summary>
        private void Scanner_SignalLost(object sender, RtlSdrMemoryScanner.MemoryChannelEventArgs e)
        {
            if (e == null || e.Channel == null)
            {
                return;
            }

            RtlSdrMemoryScanner scanner = _scanner;

            if (scanner == null)
            {
                return;
            }

            UpdateSignalInformation(false, e.Channel, scanner.CurrentChannelIndex, Math.Max(_channelCount, scanner.Channels.Count));
        }

        /// <summary>
        /// Only stores the level; it goes out with the next signal update or status event.
        /// </summary>
        private void Scanner_SignalLevelChanged(object sender, RtlSdrMemoryScanner.SignalLevelEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            _lastSignalLevelDb = e.LevelDb;
        }

        /// <summary>
        /// Keeps the streamer's paused flag in step with the scanner, then logs the state and
        /// message and raises combined status.
        /// </summary>
        private void Scanner_StatusChanged(object sender, RtlSdrMemoryScanner.ScannerStatusEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            RtlSdrInternetAudioStreamer streamer;
            RtlSdrMemoryScanner scanner;

            lock (_syncRoot)
            {
                streamer = _streamer;
                scanner = _scanner;
            }

            if (streamer != null && streamer.IsRunning && scanner != null)
            {
                streamer.SetScannerPaused(scanner.IsScanPaused);
            }

            RaiseDiagnostic("RTL-SDR: " + e.State.ToString() + " - " + e.Message);
            RaiseCombinedStatus();
        }

        /// <summary>
        /// Logs the message together with the full exception text when there is one; scanner errors
        /// change no state here.
        /// </summary>
        private void Scanner_ErrorOccurred(object sender, RtlSdrMemoryScanner.ScannerErrorEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            RaiseDiagnostic("RTL-SDR error: " + e.Message + Environment.NewLine + e.Exception?.ToString());
        }

        /// <summary>
        /// Copies the scanner's receiver options to a running streamer; it also runs after every
        /// signal update. Gain is held in tenths of a dB, e.g. 296 becomes 29.6 dB, and a missing
        /// gain reads as 0 dB.
        /// </summary>
        public void UpdateReceiverSettings()
        {
            RtlSdrInternetAudioStreamer streamer;
            RtlSdrMemoryScanner scanner;

            lock (_syncRoot)
            {
                streamer = _streamer;
                scanner = _scanner;
            }

            if (streamer == null || !streamer.IsRunning || scanner == null)
            {
                return;
            }

            double gainDb = scanner.Options.TunerGainTenthsDb.GetValueOrDefault() / 10.0;

            streamer.SetReceiverSettings(
                scanner.Options.GlobalSquelchDb,
                scanner.Options.SquelchAboveNoiseDb,
                gainDb,
                scanner.Options.SquelchHysteresisDb,
                scanner.Options.SquelchHangMilliseconds,
                scanner.Options.ChannelDwellMilliseconds,
                scanner.Options.SignalSmoothingFactor,
                scanner.Options.EnableRtlAgc);
        }

        /// <summary>
        /// Sends the current channel once at start; nothing is sent when the scanner has no current
        /// channel.
        /// </summary>
        private void UpdateStreamerFromCurrentChannel(bool signalDetected)
        {
            RtlSdrMemoryScanner scanner = _scanner;

            if (scanner == null)
            {
                return;
            }

            RtlSdrMemoryScanner.MemoryChannel current = scanner.CurrentChannel;

            if (current == null)
            {
                return;
            }

            UpdateSignalInformation(signalDetected, current, scanner.CurrentChannelIndex, scanner.Channels.Count);
        }

        /// <summary>
        /// Formats the channel for listeners and sends it with the pause state and receiver
        /// settings, then raises status. With index 4 of 20 while receiving at 2.5 ch/s the
        /// progress reads "Receiving channel 5/20 | 2.5 ch/s"; an index of -1 is shown as channel
        /// 0.
        /// </summary>
        private void UpdateSignalInformation(bool signalDetected, RtlSdrMemoryScanner.MemoryChannel channel, int channelIndex, int channelCount)
        {
            RtlSdrInternetAudioStreamer streamer;
            RtlSdrMemoryScanner scanner;

            lock (_syncRoot)
            {
                streamer = _streamer;
                scanner = _scanner;
            }

            if (streamer == null || !streamer.IsRunning || channel == null)
            {
                return;
            }

            // When the scanner has tuned to a peak, that peak replaces the channel's stored
            // frequency in the display.
            uint displayFrequencyHz = channel.FrequencyHz;

            if (scanner != null && scanner.IsAutomaticallyTunedToPeak && scanner.AutomaticPeakFrequencyHz > 0)
            {
                displayFrequencyHz = scanner.AutomaticPeakFrequencyHz;
            }

            // Hz to MHz with six decimals and invariant culture, e.g. 162550000 Hz gives
            // "162.550000 MHz" on any system locale.
            double frequencyMHz = displayFrequencyHz / 1000000.0;
            string frequency = frequencyMHz.ToString("0.000000", CultureInfo.InvariantCulture) + " MHz";
            string signalLevel = _lastSignalLevelDb.ToString("0.0", CultureInfo.InvariantCulture) + " dBFS";
            int oneBasedChannel = channelIndex >= 0 ? channelIndex + 1 : 0;
            double channelsPerSecond = 0.0;

            try
            {
                if (ChannelsPerSecondProvider != null)
                {
                    channelsPerSecond = ChannelsPerSecondProvider();
                }
            }
            catch
            {
                channelsPerSecond = 0.0;
            }

            string channelsPerSecondText = channelsPerSecond.ToString("0.0", CultureInfo.InvariantCulture) + " ch/s";

            string scannerProgress = signalDetected
                ? "Receiving channel " + oneBasedChannel.ToString() + "/" + channelCount.ToString() + " | " + channelsPerSecondText
                : "Scanning " + oneBasedChannel.ToString() + "/" + channelCount.ToString() + " | " + channelsPerSecondText;

            // The pause state is refreshed with every update, not only on scanner status events.
            streamer.SetScannerPaused(_scanner?.IsScanPaused ?? false);

            streamer.SetSignalInformation(
                signalDetected,
                frequency,
                channel.Name,
                channel.Modulation.ToString(),
                channel.Group,
                signalLevel,
                scannerProgress);

            UpdateReceiverSettings();

            RaiseCombinedStatus();
        }

        private void Streamer_DiagnosticMessage(object sender, string message)
        {
            RaiseDiagnostic(message);
        }

        private void Streamer_StatusChanged(object sender, RtlSdrStreamStatusEventArgs e)
        {
            RaiseCombinedStatus();
        }

        /// <summary>
        /// Builds a snapshot of the streamer and scanner for StatusChanged, and does nothing when
        /// there are no subscribers. Frequency here is a number in MHz that prefers the tuned peak,
        /// and the channel number is 1-based with 0 meaning none.
        /// </summary>
        private void RaiseCombinedStatus()
        {
            EventHandler<RtlSdrInternetStreamingStatusEventArgs> handler = StatusChanged;

            if (handler == null)
            {

                return;
            }

            RtlSdrInternetAudioStreamer streamer;
            RtlSdrMemoryScanner scanner;

            lock (_syncRoot)
            {
                streamer = _streamer;
                scanner = _scanner;
            }

            RtlSdrMemoryScanner.MemoryChannel current = scanner != null ? scanner.CurrentChannel : null;

            handler(this, new RtlSdrInternetStreamingStatusEventArgs
            {
                IsRunning = streamer != null && streamer.IsRunning,
                SignalDetected = scanner != null && scanner.IsSquelchOpen,
                ConnectedListeners = streamer != null ? streamer.ConnectedListeners : 0,
                LocalPlayerUrl = streamer != null ? streamer.LocalPlayerUrl : null,
                InternetPlayerUrl = streamer != null ? InternetPlayerUrl : null,
                Frequency = scanner != null && scanner.IsAutomaticallyTunedToPeak && scanner.AutomaticPeakFrequencyHz > 0
                    ? scanner.AutomaticPeakFrequencyHz / 1000000.0
                    : (current != null ? current.FrequencyHz / 1000000.0 : 0.0),
                ChannelName = current != null ? current.Name : "",
                CurrentChannelNumber = scanner != null && scanner.CurrentChannelIndex >= 0 ? scanner.CurrentChannelIndex + 1 : 0,
                TotalChannelCount = scanner != null ? scanner.Channels.Count : 0,
                SignalLevelDb = _lastSignalLevelDb
            });
        }

        /// <summary>
        /// Every message goes to Trace with a prefix, even when DiagnosticMessage has no
        /// subscribers.
        /// </summary>
        private void RaiseDiagnostic(string message)
        {
            Trace.WriteLine("[RTL-SDR Internet Audio] " + message);

            EventHandler<string> handler = DiagnosticMessage;

            if (handler != null)
            {
                handler(this, message);
            }
        }

        /// <summary>
        /// Every caller holds _syncRoot. It unsubscribes all seven handlers and clears the fields;
        /// when no handlers are attached it only clears the scanner and the flag.
        /// </summary>
        private void DetachScannerInternal()
        {
            if (_scanner == null || !_eventsAttached)
            {
                _scanner = null;
                _eventsAttached = false;
                return;
            }

            _scanner.AudioSamplesAvailable -= Scanner_AudioSamplesAvailable;
            _scanner.ChannelChanged -= Scanner_ChannelChanged;
            _scanner.SignalDetected -= Scanner_SignalDetected;
            _scanner.SignalLost -= Scanner_SignalLost;
            _scanner.SignalLevelChanged -= Scanner_SignalLevelChanged;
            _scanner.StatusChanged -= Scanner_StatusChanged;
            _scanner.ErrorOccurred -= Scanner_ErrorOccurred;

            _scanner = null;
            _eventsAttached = false;
            _channelCount = 0;
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(RtlSdrInternetStreamingController));
            }
        }

        /// <summary>
        /// Marks the object as disposed first, so a second call returns at once and later
        /// AttachScanner or StartAsync calls throw. It then stops streaming and detaches the
        /// scanner, and releases the HTTP client last because stopping may still post an unregister
        /// request.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            try
            {
                // Blocks on the async stop so Dispose can finish synchronously. The stop runs on
                // the thread pool, so its awaits never wait for a caller's thread that is blocked
                // here. Errors are swallowed because Dispose must not throw.
                Task.Run(StopAsync).GetAwaiter().GetResult();
            }
            catch
            {
            }

            lock (_syncRoot)
            {
                DetachScannerInternal();
            }

            _directoryHttpClient.Dispose();
        }
    }

    /// <summary>
    /// Status raised by the streamer; the controller only treats its arrival as a cue to raise its
    /// own combined status.
    /// </summary>
    public sealed class RtlSdrStreamStatusEventArgs : EventArgs
    {
        public bool IsRunning { get; set; }
        public bool SignalDetected { get; set; }
        public int ConnectedListeners { get; set; }
        public string LocalPlayerUrl { get; set; }
        public string InternetPlayerUrl { get; set; }
        public string Frequency { get; set; }
        public string ChannelName { get; set; }
        public string Mode { get; set; }
        public string Bank { get; set; }
        public string SignalLevel { get; set; }
        public string ScannerProgress { get; set; }
    }

    /// <summary>
    /// Controller status: Frequency is in MHz, channel numbers are 1-based with 0 meaning none, and
    /// SignalLevelDb is the last reported level.
    /// </summary>
    public sealed class RtlSdrInternetStreamingStatusEventArgs : EventArgs
    {
        public bool IsRunning { get; set; }
        public bool SignalDetected { get; set; }
        public int ConnectedListeners { get; set; }
        public string LocalPlayerUrl { get; set; }
        public string InternetPlayerUrl { get; set; }
        public double Frequency { get; set; }
        public string ChannelName { get; set; }
        public int CurrentChannelNumber { get; set; }
        public int TotalChannelCount { get; set; }
        public double SignalLevelDb { get; set; }
    }

    /// <summary>
    /// Receiver settings received by the streamer from a remote user; the controller passes them on
    /// unchanged in RemoteReceiverSettingsReceived.
    /// </summary>
    public sealed class RemoteReceiverSettingsEventArgs : EventArgs
    {
        public double SquelchDb { get; set; }
        public double SensitivityDb { get; set; }
        public double GainDb { get; set; }
        public double HysteresisDb { get; set; }
        public int HangMilliseconds { get; set; }
        public int DwellMilliseconds { get; set; }
        public double SmoothingFactor { get; set; }
        public bool RtlAgc { get; set; }
    }
}
