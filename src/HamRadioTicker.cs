/*
 * Downloads a solar space-weather XML feed, parses it into a HamRadioSnapshot and turns that
 * snapshot into a list of plain-English HF propagation messages, which are raised one at a time
 * through MessageChanged. StartAsync runs a first download and only then starts two dispatcher
 * timers: one shows the next message at each message interval, the other repeats the download at
 * each refresh interval. RefreshAsync is the single download path for StartAsync,
 * ForceRefreshAsync and the refresh timer. It skips the download when another one holds the
 * semaphore, and it replaces the shared message list only after a successful parse. Stop cancels
 * the linked token source shared by the start and the timer refreshes, and Dispose stops the
 * ticker before unhooking the timers and disposing the lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Xml.Linq;

namespace LandaLia
{
    /// <summary>
    /// Downloads HamQSL space-weather data and cycles selected ham radio propagation
    /// messages for the existing taskbar ticker.
    /// </summary>
    public sealed class HamRadioTicker : IDisposable
    {
        /// <summary>
        /// Feed address. ParseSnapshot requires a solardata element somewhere in the returned
        /// document.
        /// </summary>
        private const string SolarDataUrl = "https://www.hamqsl.com/solarxml.php";

        /// <summary>
        /// One static client is shared by every instance. Its 15-second timeout ends a request with
        /// an OperationCanceledException that does not carry the caller's token.
        /// </summary>
        private static readonly HttpClient HttpClient = CreateHttpClient();

        /// <summary>
        /// Advances the message rotation. Background priority lets its ticks run after the
        /// dispatcher's higher-priority work.
        /// </summary>
        private readonly DispatcherTimer _messageTimer;
        /// <summary>
        /// Repeats the download while the ticker is started.
        /// </summary>
        private readonly DispatcherTimer _refreshTimer;
        private readonly TimeSpan _messageInterval;
        private readonly TimeSpan _refreshInterval;
        /// <summary>
        /// Has a single slot and is taken with a zero timeout, so overlapping refreshes are skipped
        /// rather than queued.
        /// </summary>
        private readonly SemaphoreSlim _refreshLock = new(1, 1);
        /// <summary>
        /// Shared between RefreshAsync, which replaces its contents as a whole, and
        /// ShowNextMessage, which reads it in rotation.
        /// </summary>
        private readonly List<string> _messages = new();

        /// <summary>
        /// Created anew by each StartAsync and set to null by Stop, so a null value means the
        /// ticker is stopped.
        /// </summary>
        private CancellationTokenSource? _lifetimeCancellation;
        /// <summary>
        /// Set from each successfully parsed download.
        /// </summary>
        private HamRadioSnapshot? _lastSnapshot;
        /// <summary>
        /// Position of the next message to show, kept within zero and the list count minus one.
        /// </summary>
        private int _messageIndex;
        private bool _started;
        private bool _disposed;

        /// <summary>
        /// Raised when the currently displayed ticker message changes.
        /// </summary>
        public event EventHandler<string>? MessageChanged;

        /// <summary>
        /// Raised after downloaded data has been parsed and converted to messages.
        /// </summary>
        public event EventHandler<HamRadioSnapshot>? DataUpdated;

        /// <summary>
        /// Raised when a download or XML parsing error occurs.
        /// </summary>
        public event EventHandler<string>? ErrorOccurred;

        /// <summary>
        /// Null arguments fall back to 25 seconds and 30 minutes. The timers are created here but
        /// not started, so nothing downloads until StartAsync.
        /// </summary>
        public HamRadioTicker(TimeSpan? messageInterval = null, TimeSpan? refreshInterval = null)
        {
            _messageInterval = messageInterval ?? TimeSpan.FromSeconds(25);
            _refreshInterval = refreshInterval ?? TimeSpan.FromMinutes(30);

            _messageTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = _messageInterval
            };

            _refreshTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = _refreshInterval
            };

            // These handlers are removed again in Dispose.
            _messageTimer.Tick += MessageTimer_Tick;
            _refreshTimer.Tick += RefreshTimer_Tick;
        }

        /// <summary>
        /// Starts downloading data and cycling messages.
        /// </summary>
        public async Task StartAsync(CancellationToken cancellationToken = default)
        {
            ThrowIfDisposed();

            // A second call while started returns at once, without a download, and the first
            // call's token keeps governing the ticker.
            if (_started)
            {
                return;
            }

            _started = true;
            _messageIndex = 0;
            // Linked so that either the caller's token or Stop cancels the first download and
            // every later timer refresh.
            _lifetimeCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            // Gives the ticker text to show while the first request runs, which can take up to the
            // client's 15-second timeout.
            ShowMessage("Ham Radio: downloading current propagation data...");
            try
            {
                // Download and parse errors are handled inside RefreshAsync. A cancellation that
                // comes from Stop rather than the caller's token does not match the filter below
                // and propagates to the caller.
                await RefreshAsync(_lifetimeCancellation.Token);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // The caller cancelled the start: the ticker is left stopped, so a later
                // StartAsync starts it again.
                Stop();
                throw;
            }

            // Stop or Dispose can run while the download is awaited. In that case the timers stay
            // off and no message is shown.
            if (_disposed || !_started)
            {
                return;
            }

            // The timers start only after the first download attempt, so the first rotation uses
            // fresh data when it arrived.
            _messageTimer.Start();
            _refreshTimer.Start();
            // Index 0 was set above, so the first real message replaces the placeholder at once.
            ShowNextMessage();
        }

        /// <summary>
        /// Stops timers and cancels the current refresh in progress.
        /// </summary>
        public void Stop()
        {
            // Calling Stop again is harmless. The message list is kept, so after a restart whose
            // download fails, the older messages still rotate.
            if (!_started)
            {
                return;
            }

            _started = false;
            _messageTimer.Stop();
            _refreshTimer.Stop();

            // Cancel comes before Dispose so that a refresh in flight observes the cancellation.
            // The null value makes the refresh timer fall back to CancellationToken.None.
            _lifetimeCancellation?.Cancel();
            _lifetimeCancellation?.Dispose();
            _lifetimeCancellation = null;
        }

        /// <summary>
        /// Downloads fresh data on demand and shows one message immediately.
        /// </summary>
        public async Task ForceRefreshAsync(CancellationToken cancellationToken = default)
        {
            // Works whether or not the ticker is started. If another refresh holds the lock,
            // RefreshAsync returns at once and the next message comes from the existing list. The
            // timers are not reset, so a timer tick can follow shortly after.
            ThrowIfDisposed();

            await RefreshAsync(cancellationToken);
            ShowNextMessage();
        }

        /// <summary>
        /// An async void event handler, so every exception is caught here and none reaches the
        /// dispatcher.
        /// </summary>
        private async void RefreshTimer_Tick(object? sender, EventArgs e)
        {
            try
            {
                // The token is read when the tick fires. After Stop the source is null and the
                // refresh runs uncancellable.
                CancellationToken token = _lifetimeCancellation?.Token ?? CancellationToken.None;
                await RefreshAsync(token);
            }
            catch (OperationCanceledException)
            {
                // The ticker is stopping or being disposed.
            }
            catch (Exception ex)
            {
                ReportError("Ham Radio refresh failed.", ex);
            }
        }

        private void MessageTimer_Tick(object? sender, EventArgs e)
        {
            ShowNextMessage();
        }

        private async Task RefreshAsync(CancellationToken cancellationToken)
        {
            // With a zero timeout this returns false at once when the lock is held, and it throws
            // OperationCanceledException if the token is already cancelled.
            bool lockTaken = await _refreshLock.WaitAsync(0, cancellationToken);
            if (!lockTaken)
            {
                // A download is already in progress. The timer will try again later.
                return;
            }

            try
            {
                using HttpRequestMessage request = new(HttpMethod.Get, SolarDataUrl);
                // Added per request, because the shared client carries no default headers.
                request.Headers.UserAgent.ParseAdd("CustomMCTaskbar/1.0");

                using HttpResponseMessage response = await HttpClient.SendAsync(
                    request,
                    HttpCompletionOption.ResponseContentRead,
                    cancellationToken);

                // A non-success status throws HttpRequestException, which the general catch below
                // reports while keeping the old messages.
                response.EnsureSuccessStatusCode();

                string xml = await response.Content.ReadAsStringAsync(cancellationToken);
                // A malformed document throws XmlException, and a missing solardata element throws
                // InvalidOperationException. Both leave _messages untouched, because the list is
                // swapped only after parsing and building succeed.
                HamRadioSnapshot snapshot = ParseSnapshot(xml);
                List<string> messages = BuildMessages(snapshot);

                if (messages.Count == 0)
                {
                    messages.Add("Ham Radio: current propagation data is unavailable.");
                }

                // The clear and the refill happen together after all the work, so a failure never
                // leaves a half-filled list.
                _lastSnapshot = snapshot;
                _messages.Clear();
                _messages.AddRange(messages);

                // Keeps the rotation position across a refresh when the new list is long enough.
                // For example, index 9 with a new list of 7 messages restarts at 0.
                if (_messageIndex >= _messages.Count)
                {
                    _messageIndex = 0;
                }

                // Raised inside the try, so an exception from a handler is caught and reported as
                // a download error.
                DataUpdated?.Invoke(this, snapshot);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Rethrown so that a cancellation is not reported as a download error, and the
                // fallback message is not added for it. The client's timeout ends in the same
                // exception without the token, so it is reported below as a download error.
                throw;
            }
            catch (Exception ex)
            {
                // Subscribers receive only the short text. The full exception goes to Trace.
                ReportError("Could not download current Ham Radio data.", ex);

                // Keep previously downloaded messages. Provide a clear fallback
                // only if there is no current data available at all.
                if (_messages.Count == 0)
                {
                    _messages.Add("Ham Radio: no Internet data is currently available.");
                }
            }
            finally
            {
                // Dispose does not wait for this refresh and disposes the lock, which then needs
                // no release.
                if (!_disposed)
                {
                    _refreshLock.Release();
                }
            }
        }

        /// <summary>
        /// Shows the message at the current index and then advances the index with wrap-around. For
        /// example, with 3 messages and index 2, the third message is shown and the index becomes
        /// 0.
        /// </summary>
        private void ShowNextMessage()
        {
            if (_messages.Count == 0)
            {
                // Only reached before any download has filled the list.
                ShowMessage("Ham Radio: waiting for propagation data...");
                return;
            }

            // Brings the index back into range if it ends up outside the current list.
            if (_messageIndex < 0 || _messageIndex >= _messages.Count)
            {
                _messageIndex = 0;
            }

            string message = _messages[_messageIndex];
            _messageIndex++;

            if (_messageIndex >= _messages.Count)
            {
                _messageIndex = 0;
            }

            ShowMessage(message);
        }

        private void ShowMessage(string message)
        {
            // Raised synchronously on the calling thread. For timer ticks this is the dispatcher
            // thread that owns the timers.
            MessageChanged?.Invoke(this, message);
        }

        private void ReportError(string userMessage, Exception exception)
        {
            // Writes the full exception text, including the stack trace, to the trace listeners.
            System.Diagnostics.Trace.WriteLine($"HamRadioTicker: {userMessage} {exception}");
            ErrorOccurred?.Invoke(this, userMessage);
        }

        /// <summary>
        /// Finds solardata at any depth in the document. Missing or unparseable fields become null
        /// numbers or empty strings, so a partial feed still yields messages for the fields that
        /// are present.
        /// </summary>
        private static HamRadioSnapshot ParseSnapshot(string xml)
        {
            XDocument document = XDocument.Parse(xml, LoadOptions.None);

            XElement solarData = document.Descendants("solardata").FirstOrDefault()
                ?? throw new InvalidOperationException("The response does not contain the solardata element.");

            HamRadioSnapshot snapshot = new()
            {
                SolarFlux = ParseNullableDouble(GetElementValue(solarData, "solarflux")),
                AIndex = ParseNullableDouble(GetElementValue(solarData, "aindex")),
                KIndex = ParseNullableDouble(GetElementValue(solarData, "kindex")),
                Sunspots = ParseNullableInt(GetElementValue(solarData, "sunspots")),
                SolarWindKilometersPerSecond = ParseNullableDouble(GetElementValue(solarData, "solarwind")),
                XRayClass = GetElementValue(solarData, "xray"),
                GeomagneticField = GetElementValue(solarData, "geomagfield"),
                SignalNoise = GetElementValue(solarData, "signalnoise"),
                SourceUpdatedText = GetElementValue(solarData, "updated"),
                DownloadedAt = DateTimeOffset.Now
            };

            // Read only as a direct child of solardata. When it is absent, the band list stays
            // empty and no band messages are built.
            XElement calculatedConditions = solarData.Element("calculatedconditions");
            if (calculatedConditions is not null)
            {
                foreach (XElement band in calculatedConditions.Elements("band"))
                {
                    // The band name and its period come from attributes, while the condition comes
                    // from the element's text.
                    string name = band.Attribute("name")?.Value.Trim() ?? string.Empty;
                    string time = band.Attribute("time")?.Value.Trim() ?? string.Empty;
                    string condition = band.Value.Trim();

                    // Entries without a name or a condition are dropped. An entry with an empty
                    // time is kept but never matches the day or night filters.
                    if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(condition))
                    {
                        snapshot.BandConditions.Add(new HamBandCondition
                        {
                            Band = name,
                            Time = time,
                            Condition = condition
                        });
                    }
                }
            }

            return snapshot;
        }

        /// <summary>
        /// Messages are added in a fixed order, with alerts first and the update time last.
        /// Duplicates, compared ignoring case, are then removed, so an alert and a normal message
        /// can both appear only when their texts differ.
        /// </summary>
        private static List<string> BuildMessages(HamRadioSnapshot data)
        {
            List<string> messages = new();

            AddPriorityAlertMessages(messages, data);
            AddSolarFluxMessage(messages, data.SolarFlux);
            AddKIndexMessage(messages, data.KIndex);
            AddAIndexMessage(messages, data.AIndex);
            AddSunspotMessage(messages, data.Sunspots);
            AddBestCurrentBandMessage(messages, data);
            AddIndividualBandMessages(messages, data);
            AddSolarWindMessage(messages, data.SolarWindKilometersPerSecond);
            AddGeomagneticFieldMessage(messages, data.GeomagneticField);
            AddSignalNoiseMessage(messages, data.SignalNoise);
            AddXRayMessage(messages, data.XRayClass);
            AddSummaryMessage(messages, data);
            AddUpdateMessage(messages, data);

            return messages
                .Where(message => !string.IsNullOrWhiteSpace(message))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Lifted comparisons on a null value yield false, so missing data adds no warning. A
        /// K-index of 6 adds the severe warning, and 5.5 adds the milder one.
        /// </summary>
        private static void AddPriorityAlertMessages(ICollection<string> messages, HamRadioSnapshot data)
        {
            if (data.KIndex >= 6)
            {
                messages.Add("Warning: the K-index is " +
                    FormatNumber(data.KIndex) +
                    ". A strong geomagnetic storm may severely disturb HF communication.");
            }
            else if (data.KIndex >= 5)
            {
                messages.Add("Warning: the K-index is " +
                    FormatNumber(data.KIndex) +
                    ". A geomagnetic storm may reduce HF propagation.");
            }

            // Any speed of at least 700 km/s gets a warning here in addition to the normal solar
            // wind message.
            if (data.SolarWindKilometersPerSecond >= 700)
            {
                messages.Add("Warning: solar wind speed is " +
                    FormatNumber(data.SolarWindKilometersPerSecond) +
                    " km/s. Radio conditions may become unstable.");
            }

            // Matches classes that start with M or X after trimming, ignoring case.
            if (IsStrongXRayClass(data.XRayClass))
            {
                messages.Add("Solar flare alert: X-ray activity is " +
                    data.XRayClass +
                    ". Short-term HF radio blackouts are possible.");
            }
        }

        private static void AddSolarFluxMessage(ICollection<string> messages, double? solarFlux)
        {
            if (!solarFlux.HasValue)
            {
                return;
            }

            string interpretation;
            // The first threshold met wins. For example, a flux of 135 fails the checks against
            // 180 and 150, meets 120, and is described as good.
            if (solarFlux >= 180)
            {
                interpretation = "Solar activity is very high, supporting excellent higher-band propagation.";
            }
            else if (solarFlux >= 150)
            {
                interpretation = "Solar activity is high, with very good potential on 10 and 15 meters.";
            }
            else if (solarFlux >= 120)
            {
                interpretation = "Solar activity is good and may open the higher HF bands.";
            }
            else if (solarFlux >= 90)
            {
                interpretation = "Solar activity is moderate, with generally useful HF conditions.";
            }
            else
            {
                interpretation = "Solar activity is low, so higher HF bands may remain closed.";
            }

            messages.Add("Solar Flux is " + FormatNumber(solarFlux) + ". " + interpretation);
        }

        private static void AddKIndexMessage(ICollection<string> messages, double? kIndex)
        {
            if (!kIndex.HasValue)
            {
                return;
            }

            string interpretation;
            // Ranges are upper-bounded in order. For example, 3.5 and 4.9 both count as active,
            // while 5 falls through to the storm text.
            if (kIndex <= 1)
            {
                interpretation = "The geomagnetic field is very quiet, which is favorable for stable HF propagation.";
            }
            else if (kIndex <= 2)
            {
                interpretation = "Geomagnetic conditions are quiet and should support normal HF communication.";
            }
            else if (kIndex <= 3)
            {
                interpretation = "Geomagnetic activity is slightly elevated, but most HF bands should remain usable.";
            }
            else if (kIndex < 5)
            {
                interpretation = "The geomagnetic field is active and HF signals may be weaker or less stable.";
            }
            else
            {
                interpretation = "A geomagnetic storm is in progress and HF propagation may be degraded.";
            }

            messages.Add("The K-index is " + FormatNumber(kIndex) + ". " + interpretation);
        }

        private static void AddAIndexMessage(ICollection<string> messages, double? aIndex)
        {
            if (!aIndex.HasValue)
            {
                return;
            }

            string interpretation;
            // For example, an A-index of 12 is moderate and 30 reaches the strong-disturbance
            // text.
            if (aIndex <= 7)
            {
                interpretation = "Long-term geomagnetic conditions are quiet and stable.";
            }
            else if (aIndex <= 15)
            {
                interpretation = "Long-term geomagnetic activity is moderate.";
            }
            else if (aIndex <= 29)
            {
                interpretation = "HF propagation may be unsettled or degraded.";
            }
            else
            {
                interpretation = "Strong geomagnetic disturbance may significantly reduce HF performance.";
            }

            messages.Add("The A-index is " + FormatNumber(aIndex) + ". " + interpretation);
        }

        private static void AddSunspotMessage(ICollection<string> messages, int? sunspots)
        {
            if (!sunspots.HasValue)
            {
                return;
            }

            string interpretation;
            // For example, a count of exactly 80 is described as high.
            if (sunspots >= 150)
            {
                interpretation = "Sunspot activity is very high and favors long-distance contacts on higher bands.";
            }
            else if (sunspots >= 80)
            {
                interpretation = "Sunspot activity is high and supports good HF propagation.";
            }
            else if (sunspots >= 30)
            {
                interpretation = "Sunspot activity is moderate.";
            }
            else
            {
                interpretation = "Sunspot activity is low, limiting higher-band propagation.";
            }

            // Printed as the raw integer, without the one-decimal formatting used for the other
            // numbers.
            messages.Add($"The current sunspot count is {sunspots.Value}. {interpretation}");
        }

        private static void AddBestCurrentBandMessage(ICollection<string> messages, HamRadioSnapshot data)
        {
            // The period comes from the local clock when the messages are built, so it stays fixed
            // until the next refresh, up to 30 minutes by default.
            string currentPeriod = IsDaytime() ? "day" : "night";

            // Among the entries for the current period, the highest rank wins, and ties go to the
            // alphabetically first band name. Unrecognized conditions rank 0 but can still be
            // chosen when they are the only entries.
            HamBandCondition? best = data.BandConditions
                .Where(band => string.Equals(band.Time, currentPeriod, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(band => GetConditionRank(band.Condition))
                .ThenBy(band => band.Band)
                .FirstOrDefault();

            if (best is null)
            {
                return;
            }

            string periodText = currentPeriod == "day" ? "during daytime" : "during nighttime";

            // For example, band "12m-10m" reported as "good" produces "the 12-to-10-meter bands,
            // with good propagation."
            messages.Add($"The best reported HF range {periodText} is {ExpandBandRange(best.Band)}, " +
                $"with {NormalizeCondition(best.Condition).ToLowerInvariant()} propagation.");
        }

        private static void AddIndividualBandMessages(ICollection<string> messages, HamRadioSnapshot data)
        {
            string currentPeriod = IsDaytime() ? "day" : "night";

            // The ordering is stable, so bands without a known order share the value 10 and keep
            // their feed order.
            foreach (HamBandCondition band in data.BandConditions
                .Where(item => string.Equals(item.Time, currentPeriod, StringComparison.OrdinalIgnoreCase))
                .OrderBy(item => GetBandOrder(item.Band)))
            {
                string condition = NormalizeCondition(band.Condition);
                // Switches on the canonical capitalization returned by NormalizeCondition. Any
                // other condition gets the generic sentence.
                string interpretation = condition switch
                {
                    "Good" => "Long-distance contacts should be easier than usual.",
                    "Fair" => "Contacts are possible, although signals may vary.",
                    "Poor" => "Long-distance contacts may be difficult.",
                    _ => "Current propagation has been reported."
                };

                messages.Add(ExpandBandRange(band.Band) +
                    " propagation is " +
                    condition.ToLowerInvariant() +
                    ". " +
                    interpretation);
            }
        }

        private static void AddSolarWindMessage(ICollection<string> messages, double? solarWind)
        {
            if (!solarWind.HasValue)
            {
                return;
            }

            string interpretation;
            // For example, 450 km/s is already elevated, and 600 or more is high.
            if (solarWind < 450)
            {
                interpretation = "Solar wind is relatively calm and should not strongly disturb HF signals.";
            }
            else if (solarWind < 600)
            {
                interpretation = "Solar wind is elevated and may cause some propagation instability.";
            }
            else
            {
                interpretation = "Solar wind is high and may disturb the Earth's magnetic field.";
            }

            messages.Add("Solar wind speed is " +
                FormatNumber(solarWind) +
                " kilometers per second. " +
                interpretation);
        }

        private static void AddGeomagneticFieldMessage(ICollection<string> messages, string geomagneticField)
        {
            if (string.IsNullOrWhiteSpace(geomagneticField))
            {
                return;
            }

            // For example, a field reported as "VERY_QUIET" reads "Very quiet".
            messages.Add("The geomagnetic field is reported as " +
                ToReadableText(geomagneticField) +
                ".");
        }

        private static void AddSignalNoiseMessage(ICollection<string> messages, string signalNoise)
        {
            if (string.IsNullOrWhiteSpace(signalNoise))
            {
                return;
            }

            // The feed's value is inserted exactly as received.
            messages.Add("The current space-weather radio noise level is " +
                signalNoise +
                ". Lower noise generally makes weak stations easier to hear.");
        }

        private static void AddXRayMessage(ICollection<string> messages, string xRayClass)
        {
            if (string.IsNullOrWhiteSpace(xRayClass))
            {
                return;
            }

            string interpretation = GetXRayExplanation(xRayClass);

            messages.Add("Solar X-ray activity is " +
                xRayClass +
                ". " +
                interpretation);
        }

        private static void AddSummaryMessage(ICollection<string> messages, HamRadioSnapshot data)
        {
            string summary;

            // The order of the checks matters, because null comparisons are false and a missing
            // K-index or flux falls through to the final case. For example, K=2 with flux 160 is
            // very promising, K=3 with flux 160 is favorable, and K=4 with flux 200 is unsettled.
            if (data.KIndex >= 5)
            {
                summary = "Overall HF conditions are disturbed because of geomagnetic storm activity.";
            }
            else if (data.KIndex <= 2 && data.SolarFlux >= 150)
            {
                summary = "Overall HF conditions are very promising, especially on the higher bands.";
            }
            else if (data.KIndex <= 3 && data.SolarFlux >= 110)
            {
                summary = "Overall HF propagation is favorable for normal and long-distance contacts.";
            }
            else if (data.KIndex >= 4)
            {
                summary = "Overall HF propagation is unsettled and signals may fade more than usual.";
            }
            else
            {
                summary = "Overall HF propagation is moderate, with the best results expected on the lower and middle bands.";
            }

            messages.Add(summary);
        }

        private static void AddUpdateMessage(ICollection<string> messages, HamRadioSnapshot data)
        {
            // Formatted with the 24-hour clock of the download moment, for example 14:05.
            string refreshedAt = data.DownloadedAt.ToLocalTime()
                .ToString("HH:mm", CultureInfo.CurrentCulture);

            // The source's own update text is quoted verbatim when present.
            if (!string.IsNullOrWhiteSpace(data.SourceUpdatedText))
            {
                messages.Add($"Ham Radio propagation data was refreshed at {refreshedAt}. " +
                    $"The source reports: {data.SourceUpdatedText}.");
            }
            else
            {
                messages.Add("Ham Radio propagation data was refreshed at " +
                    refreshedAt +
                    ".");
            }
        }

        /// <summary>
        /// The first letter after trimming and upper-casing decides the text, so "m5.2" counts as
        /// an M-class flare.
        /// </summary>
        private static string GetXRayExplanation(string xRayClass)
        {
            string normalized = xRayClass.Trim().ToUpperInvariant();

            if (normalized.StartsWith("X"))
            {
                return "A major solar flare may cause strong HF radio blackouts.";
            }

            if (normalized.StartsWith("M"))
            {
                return "Elevated flare activity may temporarily disturb HF communication.";
            }

            if (normalized.StartsWith("C"))
            {
                return "Minor flare activity is present, usually with limited HF impact.";
            }

            return "No major flare-related HF disruption is indicated.";
        }

        private static bool IsStrongXRayClass(string xRayClass)
        {
            if (string.IsNullOrWhiteSpace(xRayClass))
            {
                return false;
            }

            string normalized = xRayClass.Trim().ToUpperInvariant();
            return normalized.StartsWith("M") || normalized.StartsWith("X");
        }

        /// <summary>
        /// Local hours from 07:00 through 18:59 count as daytime.
        /// </summary>
        private static bool IsDaytime()
        {
            int hour = DateTime.Now.Hour;
            return hour >= 7 && hour < 19;
        }

        /// <summary>
        /// Used only to order the candidates for the best band, with unrecognized conditions ranked
        /// lowest.
        /// </summary>
        private static int GetConditionRank(string condition)
        {
            return NormalizeCondition(condition) switch
            {
                "Good" => 3,
                "Fair" => 2,
                "Poor" => 1,
                _ => 0
            };
        }

        /// <summary>
        /// Returns the exact capitalization that the switch expressions compare against. Any other
        /// text is passed through ToReadableText.
        /// </summary>
        private static string NormalizeCondition(string condition)
        {
            if (string.Equals(condition, "Good", StringComparison.OrdinalIgnoreCase))
            {
                return "Good";
            }

            if (string.Equals(condition, "Fair", StringComparison.OrdinalIgnoreCase))
            {
                return "Fair";
            }

            if (string.Equals(condition, "Poor", StringComparison.OrdinalIgnoreCase))
            {
                return "Poor";
            }

            return ToReadableText(condition);
        }

        /// <summary>
        /// Matches by substring, so "80m-40m" gets 1 and "12m-10m" gets 4.
        /// </summary>
        private static int GetBandOrder(string band)
        {
            if (band.Contains("80m", StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }

            if (band.Contains("30m", StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }

            if (band.Contains("17m", StringComparison.OrdinalIgnoreCase))
            {
                return 3;
            }

            if (band.Contains("12m", StringComparison.OrdinalIgnoreCase))
            {
                return 4;
            }

            return 10;
        }

        /// <summary>
        /// Known ranges get phrases first, then any digit followed by "m" at a word boundary is
        /// spelled out, so "160m" becomes "160 meters". The phrases already inserted contain
        /// "meter" after a hyphen, not after a digit, so the regex leaves them alone.
        /// </summary>
        private static string ExpandBandRange(string band)
        {
            string expanded = band
                .Replace("80m-40m", "the 80-to-40-meter bands", StringComparison.OrdinalIgnoreCase)
                .Replace("30m-20m", "the 30-to-20-meter bands", StringComparison.OrdinalIgnoreCase)
                .Replace("17m-15m", "the 17-to-15-meter bands", StringComparison.OrdinalIgnoreCase)
                .Replace("12m-10m", "the 12-to-10-meter bands", StringComparison.OrdinalIgnoreCase);

            return Regex.Replace(expanded, @"(?<=\d)m\b", " meters", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Trims, turns underscores into spaces and lower-cases everything except the first letter,
        /// for example "SOME_VALUE" becomes "Some value". Empty or whitespace input returns an
        /// empty string.
        /// </summary>
        private static string ToReadableText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            string text = value.Trim().Replace('_', ' ').ToLowerInvariant();
            return char.ToUpperInvariant(text[0]) + text[1..];
        }

        /// <summary>
        /// A missing element gives an empty string, never null.
        /// </summary>
        private static string GetElementValue(XElement parent, string elementName)
        {
            return parent.Element(elementName)?.Value.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Uses invariant culture. A decimal such as "12.5" fails to parse and yields null.
        /// </summary>
        private static int? ParseNullableInt(string value)
        {
            return int.TryParse(
                value.Trim(),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out int number)
                ? number
                : null;
        }

        private static double? ParseNullableDouble(string value)
        {
            // A comma is read as the decimal point, so "7,5" parses as 7.5.
            string normalized = value.Trim().Replace(',', '.');

            return double.TryParse(
                normalized,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double number)
                ? number
                : null;
        }

        private static string FormatNumber(double? number)
        {
            // Rounds to at most one decimal and drops a trailing zero, so 4.33 becomes "4.3" and
            // 5.0 becomes "5". A null value gives "unknown".
            return number?.ToString("0.#", CultureInfo.InvariantCulture) ?? "unknown";
        }

        private static HttpClient CreateHttpClient()
        {
            return new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(15)
            };
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(HamRadioTicker));
            }
        }

        /// <summary>
        /// Setting the flag before Stop lets the refresh's finally block skip releasing the lock
        /// that is disposed below.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            Stop();

            _messageTimer.Tick -= MessageTimer_Tick;
            _refreshTimer.Tick -= RefreshTimer_Tick;

            // Dispose does not wait for a refresh in progress. It only cancels it through Stop,
            // and that refresh leaves the disposed lock alone.
            _refreshLock.Dispose();
        }
    }

    /// <summary>
    /// Numeric fields are null when the feed lacks a value or it fails to parse, and text fields
    /// are empty strings in that case.
    /// </summary>
    public sealed class HamRadioSnapshot
    {
        public double? SolarFlux { get; set; }

        public double? AIndex { get; set; }

        public double? KIndex { get; set; }

        public int? Sunspots { get; set; }

        public double? SolarWindKilometersPerSecond { get; set; }

        public string XRayClass { get; set; } = string.Empty;

        public string GeomagneticField { get; set; } = string.Empty;

        public string SignalNoise { get; set; } = string.Empty;

        public string SourceUpdatedText { get; set; } = string.Empty;

        /// <summary>
        /// Get-only and filled by ParseSnapshot with each accepted band entry.
        /// </summary>
        public List<HamBandCondition> BandConditions { get; } = new();

        public DateTimeOffset DownloadedAt { get; set; }
    }

    /// <summary>
    /// One entry per band and period. Time must equal "day" or "night", ignoring case, for the
    /// entry to appear in messages.
    /// </summary>
    public sealed class HamBandCondition
    {
        public string Band { get; set; } = string.Empty;

        public string Time { get; set; } = string.Empty;

        public string Condition { get; set; } = string.Empty;
    }
}
